using System;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// The trace id written in front of the light logs.
	/// </summary>
	public static class TraceGuid
	{
		/// <summary>
		/// Eight hex characters of a new GUID. The id is fixed for the life of the process and
		/// differs on each start.
		/// </summary>
		public static string id = Guid.NewGuid().ToString("N").Substring(0, 8);
	}

	/// <summary>
	/// The press phases (values of the CommandFunction parameter).
	/// </summary>
	public static class CPLLCSDKBase
	{
		/// <summary>
		/// These strings are the phase values themselves, so changing one changes what is matched,
		/// not just a label.
		/// </summary>
		public const string FB_START = "Start";
		public const string FB_HELD = "Held";
		public const string FB_FINISH = "Finish";
	}

	/// <summary>
	/// Action and event names of the enable/disable element.
	/// </summary>
	public static class CPLLCSDKDevice
	{
		public const string enabled = "Enabled";
		public const string disabled = "Disabled";
		public const string enable = "Enable";
		public const string disable = "Disable";
	}

	/// <summary>
	/// Saved value keys.
	/// </summary>
	public static class CPLLCSDKAttribute
	{
		public const string anyState = "SAVED_ANY_STATE";
	}

	/// <summary>
	/// The configuration step ids the host uses.
	/// </summary>
	public static class IOController
	{
		// 0 is alerts
		private const string alerts = "deviceMain";
		/// <summary>
		/// Reading the id through a method keeps it from being copied into callers at compile time,
		/// as a public const would be.
		/// </summary>
		public static string getAlerts()
		{
			return alerts;
		}
	}
}

namespace SOLNOTEC.SDK.JoinMap
{
	/// <summary>
	/// The common property names (created by CPLLCSDKExtensionBase.establishPropertiesUI / establishPropertiesMain).
	/// </summary>
	public static class SOLNOTECProperties
	{
		/// <summary>
		/// These are the property names the host sees; renaming a constant renames the property.
		/// </summary>
		public const string is_device_perspective = "isDevicePerspective";
		public const string ext_header_view = "ExtHeaderView";
		public const string ext_container_state = "ExtContainerState";
		public const string base_icon = "BaseIcon";
		public const string brand_icon = "BrandIcon";
		public const string close_primary = "ClosePrimary";
		public const string cover_type = "CoverType";
	}

	public static class SOLNOTECActions
	{
		public const string occurred = "Occurred";
	}

	public static class CPLLCUIX
	{
		public const string id_page_device = "Device";
	}
}

namespace SOLNOTEC.SDK.Resources
{
	/// <summary>
	/// Display strings.
	/// </summary>
	public static class CPLLCSDKStrings
	{
		public const string SHADE = "Shade";
		public const string SHADE_LOWER = "Lower";
		public const string SHADE_RAISE = "Raise";
		public const string STOP = "Stop";
		public const string POWER = "Power";
	}
}

namespace SOLNOTEC.SDK.UIX
{
	/// <summary>
	/// Element names for CPLLCSDKUIX.uiBeginOfLine.
	/// </summary>
	public static class UIXComponentType
	{
		public const string Slider = "slider";
		public const string Segmented = "segmented";
	}
}

namespace SOLNOTEC.SDK.Extension.Entities
{
	public static class EntitiesExtensionSwitch
	{
		public const string prIcon = "Icon";
		public const string prLabel = "Label";
		/// <summary>
		/// Format patterns: with "SW-" for {0}, atTrue yields "SW-On" and evOff yields "SW-IsOff".
		/// </summary>
		public const string atTrue = "{0}On";
		public const string atFalse = "{0}Off";
		public const string atToggle = "{0}Toggle";
		public const string atSetValue = "{0}SetValue";
		public const string evOn = "{0}IsOn";
		public const string evOff = "{0}IsOff";
	}

	public static class EntitiesExtensionAutoClose
	{
		public const string inMinutes = "Minutes";
		public const string inSeconds = "Seconds";
		public const string atStart = "{0}AutoClose";
		public const string atStartSeconds = "{0}AutoCloseSeconds";
		public const string prRange = "Range";
	}

	public static class EntitiesExtensionUIActionSelector
	{
		public const string prChoice0 = "Choice0";
		public const string atShow = "Show";
		/// <summary>
		/// Two placeholders: string.Format(atChoice, "AS-", 2) gives "AS-Choice2".
		/// </summary>
		public const string atChoice = "{0}Choice{1}";
	}

	public static class CPLLCMFPSwitch
	{
		public const string prefix = "SW-";
	}

	public static class CPLLCMFPAutoClose
	{
		public const string prefix = "AC-";
	}

	public static class CPLLCMFPUIActionSelector
	{
		public const string prefix = "AS-";
	}
}
