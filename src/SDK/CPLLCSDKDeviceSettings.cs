using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// The settings of a paired device: filled by the paired class, read by the device logic and its UI elements,
	/// and written back by the prompt UIs (the has* results).
	/// </summary>
	public class CPLLCSDKDeviceSettings
	{
		// element type / label prefix and the UI template
		public string coverType = string.Empty;
		public string ui = string.Empty;
		public string uiTitle = string.Empty;
		public string idevicesext = string.Empty;
		public string statusDetail = string.Empty;

		// buttons
		public string iconOpen = string.Empty;
		/// <summary>
		/// The button device writes this both to the primary close icon and to the container state
		/// while the device is disabled.
		/// </summary>
		public string iconClose = string.Empty;
		public string iconStop = string.Empty;
		public string textOpen = string.Empty;
		public string textClose = string.Empty;
		public string textStop = string.Empty;
		public string uiOpen = string.Empty;
		public string uiClose = string.Empty;
		public string uiStop = string.Empty;
		public string uiOpenFeedback = string.Empty;
		public string uiCloseFeedback = string.Empty;
		public string uiStopFeedback = string.Empty;
		public string uiOpening = string.Empty;
		public string uiClosing = string.Empty;
		public string uiAutoMinutes = string.Empty;
		public string uiAutoSeconds = string.Empty;

		// defaults: defAuto is "true" / "timer" / "close" / "0" / "None"
		public string defAuto = string.Empty;
		public string defPin = string.Empty;
		public string selectorLabel = string.Empty;
		/// <summary>
		/// Starts as an empty list, never null, so callers can enumerate it without a null check.
		/// </summary>
		public List<string> selectorChoices = new List<string>();
		public long max = 0;

		// flags set by the paired classes
		public bool isTesting = false;
		/// <summary>
		/// The button device ignores presses unless this is true, both from its own button and from
		/// the UI action.
		/// </summary>
		public bool isDevice = false;
		public bool isExtension = false;
		/// <summary>
		/// hasUi is the only flag here besides isSerial that starts true, so a paired class that
		/// sets nothing still gets a UI.
		/// </summary>
		public bool isSerial = true;	// default for light device is TRUE
		public bool hasUi = true;
		public bool hasActions = false;
		/// <summary>
		/// When false, the button device still sets up its enable/disable events but skips the
		/// button's own events.
		/// </summary>
		public bool hasEvents = false;
		public bool hasFeedbackActions = false;
		/// <summary>
		/// Only when true is the enable/disable extension created; otherwise the device is always
		/// shown enabled.
		/// </summary>
		public bool hasEnableDisable = false;
		public bool hasMultiState = false;
		public bool hasOpen = false;
		public bool hasClose = false;
		public bool eatClick = false;
		public bool useOnlyFeedback = false;
		public bool useSaveState = false;
		public bool forceFeedback = false;
		public bool forcePin = false;
		public bool forceStop = false;

		// prompt switches (what to ask in the configuration)
		public bool promptScreen = false;
		public bool promptClick = false;
		public bool promptFields = false;
		public bool promptPin = false;
		public bool promptAuto = false;
		public bool promptAutoSeconds = false;
		public bool promptFeedback = false;
		public bool promptTileOnly = false;
		public bool promptPolling = false;
		public bool promptIcons = false;
		public bool promptStop = false;
		public bool promptTransition = false;

		// defaults for those prompts
		public bool defClick = false;
		public bool defFeedback = false;
		public bool defHome = false;
		public bool defRoom = false;
		public bool defTileOnly = false;
		public bool defStop = false;

		// runtime results written back by the prompt UIs
		public bool hasHome = false;
		public bool hasRoom = false;
		public bool hasClick = false;
		public bool hasTileOnly = false;
		public bool hasPin = false;
		public bool hasAuto = false;
		public bool hasAutoSeconds = false;
	}
}
