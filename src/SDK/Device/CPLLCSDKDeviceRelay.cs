/*
 * Connects one relay device to a set of UI extension controls (screen, pin code, toggle and an
 * optional enable/disable switch) and to the owner that holds its settings and properties. The
 * constructor builds the controls from the owner's settings. The establish methods register their
 * properties, attributes, actions and events with the owner. Link then subscribes this class to
 * the controls' callbacks and pushes the first state. After that, update and the toggle's value
 * callback move state between the device and the owner's properties, while settings.hasPin and
 * owner.isInitialized are shared flags that several methods keep in sync.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceRelay : ICPLLCDevice, ICPLLCDeviceExtension
	{
		/// <summary>
		/// Backing value for onConsole. The controls receive this field directly in Link, so they
		/// log even when the onConsole getter hides it.
		/// </summary>
		private Action<string> onConsoleAction;
		/// <summary>
		/// Link adds this handler to each control at the time Link runs, so it must be assigned
		/// before Link or the controls will never report exceptions.
		/// </summary>
		public Action<string, Exception> onException;
		/// <summary>
		/// Invoked inside establishAttributes between beginExtension and endExtension, so any
		/// attributes it adds are part of the same extension as the controls' attributes.
		/// </summary>
		public Action addAttributes;
		private SOLNOTECRelayDevice _device;

		internal SOLNOTECRelayDevice device
		{
			get { return this._device; }
			set { this._device = value; }
		}

		private ICPLLCOwner _owner;

		internal ICPLLCOwner owner
		{
			get { return this._owner; }
			set { this._owner = value; }
		}

		private CPLLCSDKDeviceSettings _settings;

		internal CPLLCSDKDeviceSettings settings
		{
			get { return this._settings; }
			set { this._settings = value; }
		}

		private CPLLCSDKExtensionUIScreen _screenControlUI;

		private CPLLCSDKExtensionUIScreen screenControlUI
		{
			get { return this._screenControlUI; }
			set { this._screenControlUI = value; }
		}

		private CPLLCSDKExtensionUIEnableDisable _enableDisableControlUI;

		private CPLLCSDKExtensionUIEnableDisable enableDisableControlUI
		{
			get { return this._enableDisableControlUI; }
			set { this._enableDisableControlUI = value; }
		}

		private CPLLCSDKExtensionUIPinCode _pinCodeControlUI;

		private CPLLCSDKExtensionUIPinCode pinCodeControlUI
		{
			get { return this._pinCodeControlUI; }
			set { this._pinCodeControlUI = value; }
		}

		private CPLLCSDKExtensionUIToggle _toggleControlUI;

		private CPLLCSDKExtensionUIToggle toggleControlUI
		{
			get { return this._toggleControlUI; }
			set { this._toggleControlUI = value; }
		}

		private CPLLCSDKUIXButton _closeButton;

		private CPLLCSDKUIXButton closeButton
		{
			get { return this._closeButton; }
			set { this._closeButton = value; }
		}

		private CPLLCSDKUIXButton _openButton;

		private CPLLCSDKUIXButton openButton
		{
			get { return this._openButton; }
			set { this._openButton = value; }
		}

		private bool _isSetup;

		private bool isSetup
		{
			get { return this._isSetup; }
			set { this._isSetup = value; }
		}

		/// <summary>
		/// The close and open buttons are built first because the toggle control takes them. The
		/// enable/disable control exists only when settings.hasEnableDisable is set, and the later
		/// null checks on it depend on that. The screen, pin and toggle controls are always created
		/// here.
		/// </summary>
		public CPLLCSDKDeviceRelay(ICPLLCOwner owner, SOLNOTECRelayDevice device)
		{
			// onException can only be assigned after construction, so it is still null here and
			// any failure is rethrown to the caller.
			try
			{
				this.device = device;
				this.owner = owner;
				this.settings = owner.Settings;

				this.closeButton = CPLLCSDKUIX.closeButton(this.settings);
				this.openButton = CPLLCSDKUIX.openButton(this.settings);
				if (this.settings.hasEnableDisable)
				{
					this.enableDisableControlUI = new CPLLCSDKExtensionUIEnableDisable(this.owner, $"{device.Base.Name}.UI", 0);
				}
				this.screenControlUI = new CPLLCSDKExtensionUIScreen(this.owner, this.device, this.settings, 10);
				this.pinCodeControlUI = new CPLLCSDKExtensionUIPinCode(this.owner, this.device, this.settings, 20);
				this.toggleControlUI = new CPLLCSDKExtensionUIToggle(this.owner, this.device, this.settings, 100, this.closeButton, this.openButton, false);
			}
			catch (Exception e) { if (this.onException == null) throw; this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		public Action<string> onConsole
		{
			// With no owner, the ?? true makes the action visible. With an owner that is not
			// testing, null is returned, and every onConsole?.Invoke in this class is then
			// skipped.
			get { return (this.owner?.isTesting ?? true) ? this.onConsoleAction : null; }
			set { this.onConsoleAction = value; }
		}

		/// <summary>
		/// Disposes each control. The enable/disable control may be null when
		/// settings.hasEnableDisable was false.
		/// </summary>
		public void Dispose()
		{
			this.enableDisableControlUI?.Dispose();
			this.screenControlUI?.Dispose();
			this.pinCodeControlUI?.Dispose();
			this.toggleControlUI?.Dispose();
		}

		/// <summary>
		/// Copies onConsoleAction and onException into each control at call time, so replacing them
		/// later does not reach the controls. The toggle's handlers are attached before its Link
		/// and setValue, so any events those calls raise reach this class.
		/// </summary>
		public void Link()
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.Link: Called for Device {this.device.Name} Testing: {this.settings.isTesting}.");

				// Without an enable/disable control, the device UI is switched straight to its
				// enabled layout.
				if (this.enableDisableControlUI != null)
				{
					this.enableDisableControlUI.onConsole = this.onConsoleAction;
					this.enableDisableControlUI.onException += this.onException;
					this.enableDisableControlUI.onValueChanged += this.onEnableDisableChanged;
				}
				else this.enableDisableUI(true);

				this.screenControlUI.onConsole = this.onConsoleAction;
				this.screenControlUI.onException += this.onException;

				this.pinCodeControlUI.onConsole = this.onConsoleAction;
				this.pinCodeControlUI.onException += this.onException;
				this.pinCodeControlUI.Link(this.settings.isTesting);
				this.pinCodeControlUI.onPinLocked += this.OnPinLocked;
				this.pinCodeControlUI.onPinUnLocked += this.OnPinUnlocked;

				this.toggleControlUI.onConsole = this.onConsoleAction;
				this.toggleControlUI.onException += this.onException;
				this.toggleControlUI.onButtonPressed += this.OnButtonPressed;
				this.toggleControlUI.onStateChanged += this.OnStateChanged;
				this.toggleControlUI.onValueChanged += this.OnValueChanged;
				this.toggleControlUI.Link(this.settings.isTesting);
				// Seeds the toggle from the device's current isOn before the first UI refresh.
				this.toggleControlUI.setValue(this.device.isOn);

				// updateUIInitialize sets owner.isInitialized, so the following updateUI skips its
				// own initialization branch.
				this.updateUIInitialize();
				this.updateUI();
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		/// <summary>
		/// Relies on the "$License" property created in establishProperties, so it must not be
		/// called before that.
		/// </summary>
		public void licenseStateChanged(bool state)
		{
			((SOLNOTECProperty<bool>)this.owner.Properties["$License"]).Value = state;
		}

		/// <summary>
		/// beginExtension and endExtension bracket all attribute registration: each control,
		/// optional polling, then addAttributes. func is passed on only at the end.
		/// </summary>
		public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.establishAttributes: Called for Device: {this.device.Name}: Testing: {this.owner.isTesting}: hasUI: {this.settings.hasUi}.");

				this.owner.beginExtension(true, false);

				this.screenControlUI.establishAttributes();
				this.pinCodeControlUI.establishAttributes();
				this.toggleControlUI.establishAttributes();
				this.enableDisableControlUI?.establishAttributes();

				// Polling attributes are added only when settings.promptPolling is set.
				if (this.settings.promptPolling) this.owner.pollingExtension();

				this.addAttributes?.Invoke();

				this.owner.endExtension(func);
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		/// <summary>
		/// Reads the pin control first so settings.hasPin is current before the rest. Unlike most
		/// methods here, it has no try/catch, so exceptions reach the caller.
		/// </summary>
		public void RetrieveAttributes()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.Retrieve: Called for Device {this.device.Name}.");
			this.pinCodeControlUI?.retrieveAttributes();
			// With no pin control this evaluates to false.
			this.settings.hasPin = this.pinCodeControlUI?.hasPinCode ?? false;
			this.screenControlUI?.retrieveAttributes();
			this.toggleControlUI.retrieveAttributes();
			this.enableDisableControlUI?.retrieveAttributes();

			// Re-applies the stored enable/disable state to the screen after the values are read
			// back.
			if (this.enableDisableControlUI != null)
				this.enableDisableUI(this.enableDisableControlUI.State);
		}

		/// <summary>
		/// Base UI and main properties come first. Then "$License" is created with Value true. Then
		/// each control adds its own properties.
		/// </summary>
		public void establishProperties()
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.establishProperties: Called for Device {this.device.Name}.");

				this.owner.Base.establishPropertiesUI();
				this.owner.Base.establishPropertiesMain();

				this.owner.Properties["$License"] = (ICPLLCProperty) new SOLNOTECProperty<bool>(this.owner, "$License", null, null, null, null, false, true, false, null, null) { Value = true };

				this.enableDisableControlUI?.establishProperties();
				this.pinCodeControlUI?.establishProperties();
				this.toggleControlUI?.establishProperties();
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		public void establishActions()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.establishActions: Called for Device {this.device.Name}.");

			this.enableDisableControlUI?.establishActions();
			this.pinCodeControlUI?.establishActions();
			this.toggleControlUI?.establishActions();
		}

		/// <summary>
		/// The enable/disable and pin control events are always registered. The toggle's events are
		/// registered only when settings.hasEvents is set, because the early return skips them.
		/// </summary>
		public void establishEvents()
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.establishEvents: Called for Device {this.device.Name}.");

				this.enableDisableControlUI?.establishEvents();
				this.pinCodeControlUI?.establishEvents();
				if (!this.settings.hasEvents) return;

				this.toggleControlUI?.establishEvents();
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		/// <summary>
		/// Starting polling is the only initialization step for this device.
		/// </summary>
		public void handleInitialization()
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.handleInitialization: Called for Device {this.device.Name}.");

				this.owner.startPolling();
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		/// <summary>
		/// For true, it uses the setup screen, an empty ButtonVisibility and the toggle's feedback
		/// text as both labels. For false, it uses the disabled screen, "0" and "Disabled". All
		/// four property writes go in one batch.
		/// </summary>
		public void enableDisableUI(bool state)
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.enableDisableUI: Called for Device {this.device.Name}.");

			string screen = state ? this.setUISetup() : this.setUIDisabled();
			string button = state ? "" : "0";
			string label = state ? this.toggleControlUI.getFB() : "Disabled";

			using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
			{
				((SOLNOTECProperty<string>)this.owner.Properties["DeviceUI"]).Value = screen;
				((SOLNOTECProperty<string>)this.owner.Properties["ButtonVisibility"]).Value = button;
				((SOLNOTECProperty<string>)this.owner.Properties["ButtonLabel"]).Value = label;
				((SOLNOTECProperty<string>)this.owner.Properties["ButtonToggleLabel"]).Value = label;
			}

			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.enableDisableUI: Completed UI Change to {screen}.");
		}

		/// <summary>
		/// Builds the full screen markup: header, a Controls page holding the pin UI and a control
		/// group with the toggle UI, then the footer. If a control is null, its ?. call yields
		/// null, and string concatenation treats that as empty.
		/// </summary>
		private string setUISetup()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.setUISetup: Called for Device: {this.device.Name}: Home: {this.settings.hasHome}: Room: {this.settings.hasRoom}: Lights: {this.settings.hasClick}: Floors: {this.settings.hasTileOnly}: PinCode: {this.settings.hasPin}.");
			return
						CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom, this.settings.hasClick, this.settings.hasTileOnly, this.settings.hasPin) +
						CPLLCSDKUIX.uiPageBegin("Controls", true) +
						pinCodeControlUI?.createUI(15) +
						CPLLCSDKUIX.uiControlGroupBegin("", 12) +
						toggleControlUI?.createUI(15) +
						CPLLCSDKUIX.uiControlGroupEnd(12) +
						CPLLCSDKUIX.uiPageEnd() +
						CPLLCSDKUIX.uiFooter("");
		}
		/// <summary>
		/// Only the home and room flags go to the header, and the Controls page is left empty.
		/// </summary>
		private string setUIDisabled()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.setUIDisabled: Called for Device {this.device.Name}.");
			return
						CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom) +
						CPLLCSDKUIX.uiPageBegin("Controls", true) +
						CPLLCSDKUIX.uiPageEnd() +
						CPLLCSDKUIX.uiFooter("");
		}

		/// <summary>
		/// Pushes the device's isOn into the toggle, then refreshes the pin and toggle UI through
		/// updateUI.
		/// </summary>
		public void update()
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.Update: For Device {this.device.Name} Open {this.device.isOn}.");

				this.toggleControlUI?.setValue(this.device.isOn);

				this.updateUI();
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		/// <summary>
		/// Sets IconCover from settings.coverType and lets each control initialize in one batch. It
		/// then marks the owner initialized, which stops updateUI from calling this again.
		/// </summary>
		public void updateUIInitialize()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.updateUIInitialize: Called Device {this.device.Name} Icon Closed {this.settings.iconClose} With Text {this.settings.uiClose}.");
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.updateUIInitialize: Called Device {this.device.Name} Icon Open {this.settings.iconOpen} With Text {this.settings.uiOpen}.");

			using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
			{
				((SOLNOTECProperty<string>)this.owner.Properties["IconCover"]).Value = this.settings.coverType;
				this.enableDisableControlUI?.initializeUI();
				this.pinCodeControlUI?.initializeUI();
				this.toggleControlUI?.initializeUI();
			}

			this.owner.isInitialized = true;
		}

		public void updateUI()
		{
			try
			{
				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.updateUI: Called for Device: {this.device.Name}: Error: {this.owner.Base._hasError}: Initializing: {this.owner.initializing}: isLicensed: {this.owner.isLicensed}: isEnabled: {this.owner.isEnabled}: isOpen {this.device.isOn}.");

				// Nothing is refreshed while the owner has an error, is initializing or is
				// unlicensed. For example, after licenseStateChanged(false), updateUI returns here
				// until the license is set true again.
				if (this.owner.Base._hasError || this.owner.initializing || !this.owner.isLicensed)
					return;

				// Covers calls to updateUI that come before Link has run updateUIInitialize.
				if (!this.owner.isInitialized)
					this.updateUIInitialize();

				this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.updateUI: Called for Device {this.device.Name} update Closed FB {this.settings.uiCloseFeedback} Open FB {this.settings.uiOpenFeedback}.");

				using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
				{
					this.pinCodeControlUI?.updateUI(true, true);
					this.toggleControlUI?.updateUI(true, true);
				}
			}
			catch (Exception e) { this.onException?.Invoke($"Exception (Class: Device: {device.Name}: ", e); }
		}

		/// <summary>
		/// Raised by the enable/disable control, and it switches the whole screen layout to match.
		/// </summary>
		private void onEnableDisableChanged(bool b)
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.onEnableDisableChanged: Toggle switch state changed to {b} for Device {this.device.Name}.");
			this.enableDisableUI(b);
		}

		/// <summary>
		/// Refreshes settings.hasPin from the pin control. When neither hasClose nor hasOpen is
		/// set, it forces the toggle Value to true before redrawing the toggle.
		/// </summary>
		private void OnPinLocked()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.OnPinLocked: Device {this.device.Name} Pin Lock State Changed To Locked.");
			this.settings.hasPin = this.pinCodeControlUI.hasPinCode;
			if (!this.settings.hasClose && !this.settings.hasOpen)
				this.toggleControlUI.Value = true;
			this.toggleControlUI?.resetUi();
		}

		/// <summary>
		/// Restores ButtonToggleLabel from the toggle's label first. Then, under the same
		/// hasClose/hasOpen condition as OnPinLocked, it sets the toggle Value to false.
		/// </summary>
		private void OnPinUnlocked()
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.OnPinUnLocked: Device {this.device.Name} Pin Lock State Changed To Unlocked.");
			((SOLNOTECProperty<string>)this.owner.Properties["ButtonToggleLabel"]).Value = this.toggleControlUI.getLabel();
			this.settings.hasPin = this.pinCodeControlUI.hasPinCode;
			if (!this.settings.hasClose && !this.settings.hasOpen)
				this.toggleControlUI.Value = false;
			this.toggleControlUI.resetUi();
		}

		/// <summary>
		/// Each toggle button press extends the pin control's timer.
		/// </summary>
		private void OnButtonPressed()
		{
			this.pinCodeControlUI?.timerExtend();
		}

		/// <summary>
		/// Writes the toggle's state to ButtonState and its frameValue to both label properties in
		/// one batch.
		/// </summary>
		void OnStateChanged(string state, string frameValue)
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.OnStateChanged: Device {this.device.Name} Value Changed with Device {this.settings.isDevice}.");
			using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
			{
				((SOLNOTECProperty<string>)this.owner.Properties["ButtonState"]).Value = state;
				((SOLNOTECProperty<string>)this.owner.Properties["ButtonLabel"]).Value = frameValue;
				((SOLNOTECProperty<string>)this.owner.Properties["ButtonToggleLabel"]).Value = frameValue;
			}
		}

		/// <summary>
		/// The device is driven only when settings.isDevice is set. A true value calls setClose and
		/// a false value calls setOpen.
		/// </summary>
		private void OnValueChanged(bool b)
		{
			this.onConsole?.Invoke($"{DateTime.Now.ToString("HH:mm:ss.fff")} CPLLCSDKDeviceRelay.OnValueChanged: Toggle switch state changed to {b} for Device {this.device.Name} with Device {this.settings.isDevice}.");
			if (!this.settings.isDevice) return;
			if (b)
				this.device.setClose();
			else
				this.device.setOpen();
		}
	}
}
