/*
 * Binds a fireplace device to a set of driver UI controls and keeps the two in step. The
 * constructor builds only the controls the device and settings call for, and leaves absent
 * features as null fields. The owning driver then calls RetrieveAttributes, establishProperties,
 * establishActions, establishEvents, establishAttributes, Link and handleInitialization, each of
 * which walks the same controls in turn. Control value changes come back through the on* handlers
 * and become device commands, while update pushes device state into the controls and refreshes the
 * published UI. The owner's property table and the settings object are shared with the owner and
 * written from several methods.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// single responsibility: manipulate the driver controls for the joiners and ui elements
	/// </summary>
	public class CPLLCSDKDeviceFirePlace : ICPLLCDevice, ICPLLCDeviceExtension
	{
        /// <summary>
        /// console messages called on the main driver
        /// </summary>
        public Action<string> onConsole { get => (owner?.isTesting ?? true) ? _console : null; set => _console = value; }
        /// <summary>
        /// Backing delegate for onConsole; the getter hands it out only while the owner is testing,
        /// or when there is no owner, so every onConsole?.Invoke call is skipped otherwise.
        /// </summary>
        Action<string> _console;

        /// <summary>
        /// exceptions called on the main driver
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// optional extension attributes added when established
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// driver ui shared by device controls
        /// </summary>
		CPLLCSDKExtensionUIEnableDisable uiEnableDisable;
		/// <summary>
		/// Screen, PIN code and close controls are created unconditionally; every control after
		/// them stays null unless its feature exists, which is why most calls below use ?. or a
		/// feature check.
		/// </summary>
		CPLLCSDKExtensionUIScreen uiScreen;
		CPLLCSDKExtensionUIPinCode uiPinCode;
		CPLLCSDKExtensionUIToggle uiClose;
		CPLLCSDKExtensionUISlider<long> uiFlame;
        CPLLCSDKExtensionUIRelay uiFan;
        CPLLCSDKExtensionUISlider<long> uiFanSpeed;
        CPLLCSDKExtensionUIToggleSlider<long> uiLight;
		CPLLCSDKExtensionUIToggleSwitch uiLightIsOn;
		CPLLCSDKExtensionUIToggleSlider<long> uiUpLight;
		CPLLCSDKExtensionUIToggleSwitch uiUpLightIsOn;
		CPLLCSDKExtensionUIToggleSlider<long> uiDownLight;
		CPLLCSDKExtensionUIToggleSwitch uiDownLightIsOn;

		/// <summary>
		/// mvc
		/// </summary>
        SOLNOTECFirePlaceDevice device;
        /// <summary>
        /// Shared owner: its property table holds the string properties written by enableDisableUI,
        /// onStateChanged and onPinUnlocked.
        /// </summary>
        ICPLLCOwner owner;
		/// <summary>
		/// Same object as owner.Settings, so setting hasPin here also changes what the owner sees.
		/// </summary>
		CPLLCSDKDeviceSettings settings;

        /// <summary>
		/// initialize the driver with the right profile
		/// </summary>
		public CPLLCSDKDeviceFirePlace(ICPLLCOwner owner, SOLNOTECFirePlaceDevice device)
		{
			// A failure part way through leaves the later controls null; the catch reports it
			// through onException if a handler is attached, or rethrows to the caller otherwise.
			try
			{
				this.device = device;
				this.owner = owner;
				this.settings = owner.Settings;
				
				// The enable/disable control exists only when settings.hasEnableDisable is set;
				// Link and RetrieveAttributes branch on whether it is null.
				if (this.settings.hasEnableDisable) this.uiEnableDisable = new CPLLCSDKExtensionUIEnableDisable(this.owner, "Fire Place Enable", 0);
				this.uiScreen = new CPLLCSDKExtensionUIScreen(this.owner, this.device, this.settings, 10);
				this.uiPinCode = new CPLLCSDKExtensionUIPinCode(this.owner, this.device, this.settings, 20);
				this.uiClose = new CPLLCSDKExtensionUIToggle(this.owner, this.device, this.settings, 30, CPLLCSDKUIX.closeButton(this.settings), CPLLCSDKUIX.openButton(this.settings));
				// A segmented slider for the flame is built only when the device can set its flame
				// level.
				if (this.device.hasSetFlame) this.uiFlame = new CPLLCSDKExtensionUISlider<long>(this.owner, "HasFlame", 35) { useSegmented = true, useGroup = false };
				// The fan is shown as an oscillate relay, with close/open button templates given
				// fan icons and oscillate labels.
				if (this.device.hasFan)
				{
					var fanClose = CPLLCSDKUIX.closeButton(this.settings);
					fanClose.icon = "fan-oscillate";
					fanClose.text = "Oscillate";
					fanClose.uiText = "Oscillate";
					fanClose.active = true;
					fanClose.hasAction = true;
					var fanOpen = CPLLCSDKUIX.openButton(this.settings);
					fanOpen.icon = "fan";
					fanOpen.text = "Oscillate Off";
					fanOpen.active = true;
					fanOpen.hasAction = true;
					fanOpen.uiText = "Oscillate Off";
					// The relay gets its own settings object and a new blank relay device rather
					// than the fireplace device, so its value changes reach the fireplace only
					// through onFan.
					var oscillateSettings = new CPLLCSDKDeviceSettings()
					{
						coverType = "Oscillate",
						uiTitle = "Oscillate",
						hasActions = true,
						promptFields = false
					};
					this.uiFan = new CPLLCSDKExtensionUIRelay(this.owner, new SOLNOTECRelayDevice(), oscillateSettings, 40, fanClose, fanOpen, false, false);
					// A fan speed slider is added only inside the fan branch, so it never exists
					// without uiFan.
					if (this.device.hasSetFan) this.uiFanSpeed = new CPLLCSDKExtensionUISlider<long>(this.owner, "HasFanSpeed", 45) { useGroup = false };
				}
				// Each light gets one of two controls: a toggle slider when it has a level, or a
				// plain on/off switch otherwise. Exactly one of each pair is non-null when the
				// light is present. The string key given here must match the key used again in
				// updateUIInitialize.
				if (this.device.light.isPresent) { if (this.device.light.hasLevel) this.uiLight = new CPLLCSDKExtensionUIToggleSlider<long>(this.owner, "HasLight", 70, "Light isOn") { hasSequence = true }; else this.uiLightIsOn = new CPLLCSDKExtensionUIToggleSwitch(this.owner, "HasLight", 75, "Light IsOn", "Light IsOff") { hasSequence = true }; };
				if (this.device.upLight.isPresent) { if (this.device.upLight.hasLevel) this.uiUpLight = new CPLLCSDKExtensionUIToggleSlider<long>(this.owner, "HasUpLigth", 80, "Light isOn") { hasSequence = true }; else this.uiUpLightIsOn = new CPLLCSDKExtensionUIToggleSwitch(this.owner, "HasUpLigth", 85, "Light IsOn", "Light IsOff") { hasSequence = true }; };
				if (this.device.downLight.isPresent) { if (this.device.downLight.hasLevel) this.uiDownLight = new CPLLCSDKExtensionUIToggleSlider<long>(this.owner, "HasDownLight", 90, "Light isOn") { hasSequence = true }; else this.uiDownLightIsOn = new CPLLCSDKExtensionUIToggleSwitch(this.owner, "HasDownLight", 95, "Light IsOn", "Light IsOff") { hasSequence = true }; };
			}
			catch (Exception e)
			{
				// With no handler attached the exception propagates out of the constructor.
				if (onException == null) throw;
				onException?.Invoke("CREATE FAILED DEVICE " + this.device.Name, e);
			}
		}

		/// <summary>
		/// call after end of constructor
		/// </summary>
		public void Link()
		{
            // Must run after construction, because it wires handlers onto the controls the
            // constructor created and seeds them with current device values.
            try
            {
                onConsole?.Invoke("Link UI " + this.device.Name);
                if (this.uiEnableDisable != null)
                {
                    // Child controls get the raw _console delegate, not the onConsole getter, so
                    // they do not pass through the isTesting check above.
                    this.uiEnableDisable.onConsole = _console;
                    this.uiEnableDisable.onException += onException;
                    this.uiEnableDisable.onValueChanged += onLockOut;
                }
                else this.enableDisableUI(true);

                this.uiScreen.onConsole = _console;
                this.uiScreen.onException += onException;

                this.uiPinCode.onConsole = _console;
                this.uiPinCode.onException += onException;
                // The PIN control is linked before its lock and unlock events are hooked.
                this.uiPinCode.Link(this.settings.isTesting);
                this.uiPinCode.onPinLocked += onPinLocked;
                this.uiPinCode.onPinUnLocked += onPinUnlocked;

                this.uiClose.onConsole = _console;
                this.uiClose.onException += onException;
                this.uiClose.onButtonPressed += onButtonPressed;
                this.uiClose.onStateChanged += onStateChanged;
                // The close control raises three events: button presses extend the PIN timer,
                // state changes update feedback properties, and value changes switch the fireplace
                // on or off.
                this.uiClose.onValueChanged += onClose;
                this.uiClose.Link(this.settings.isTesting);
                // Seeds the toggle with the device's current on state after linking.
                this.uiClose.setValue(this.device.isOn);

				if (this.device.hasSetFlame)
				{
					this.uiFlame.onConsole = _console;
					this.uiFlame.onException += onException;
					this.uiFlame.onValueChanged += onFlame;
					// The cast to long drops any fractional part, so a flame value of 2.7 seeds
					// the slider at 2.
					this.uiFlame.setValue((long)this.device.flame.value);
				}

				if (this.device.hasFan) {
					this.uiFan.onConsole = _console;
					this.uiFan.onException += onException;
					this.uiFan.onValueChanged += onFan;
					// This relay is linked with owner.isTesting, while the PIN and close controls
					// use settings.isTesting.
					this.uiFan.Link(this.owner.isTesting);
					this.uiFan.setValue(this.device.fanIsOn);

					if (this.device.hasSetFan)
					{
						this.uiFanSpeed.onConsole = _console;
						this.uiFanSpeed.onException += onException;
						this.uiFanSpeed.onValueChanged += onFanSpeed;
						this.uiFanSpeed.setValue((long)this.device.fanSpeed.value);
					}
				}

				if (this.device.light.isPresent) {
					if (this.device.light.hasLevel) 
                    {
                        this.uiLight.onConsole = _console;
                        this.uiLight.onException += onException;
                        this.uiLight.onValueChanged += onLight;
                        // Device levels run from 0 to 1 and the slider from 0 to 100. For example,
                        // 0.125 becomes 12.5, and Math.Round's default rounds half to even, giving
                        // 12. For the main light the level is pushed only while the light is on.
                        if (this.device.light.isOn) this.uiLight.setValue((long)Math.Round(this.device.light.level*100));
                    }
                    else
                    {
                        this.uiLightIsOn.onConsole = _console;
                        this.uiLightIsOn.onException += onException;
                        this.uiLightIsOn.onValueChanged += onLightSwitch;
                        this.uiLightIsOn.setValue(this.device.light.isOn);
                    }
				}

				if (this.device.upLight.isPresent) {
					if (this.device.upLight.hasLevel) 
                    {
                        this.uiUpLight.onConsole = _console;
                        this.uiUpLight.onException += onException;
                        this.uiUpLight.onValueChanged += onUpLight;
                        // The up light's level is pushed whether the light is on or off.
                        this.uiUpLight.setValue((long)Math.Round(this.device.upLight.level*100));

                    }
                    else
                    {
                        this.uiUpLightIsOn.onConsole = _console;
                        this.uiUpLightIsOn.onException += onException;
                        this.uiUpLightIsOn.onValueChanged += onUpLightSwitch;
                        this.uiUpLightIsOn.setValue(this.device.upLight.isOn);
                    }
				}

				if (this.device.downLight.isPresent) {
					if (this.device.downLight.hasLevel) 
					{
                        this.uiDownLight.onConsole = _console;
                        this.uiDownLight.onException += onException;
                        this.uiDownLight.onValueChanged += onDownLight;
                        if (this.device.downLight.isOn) this.uiDownLight.setValue((long)Math.Round(this.device.downLight.level*100));
                    }
                    else
					{
                        this.uiDownLightIsOn.onConsole = _console;
                        this.uiDownLightIsOn.onException += onException;
                        this.uiDownLightIsOn.onValueChanged += onDownLightSwitch;
                        this.uiDownLightIsOn.setValue(this.device.downLight.isOn);
                    }
				}

				// Initialization runs first and sets owner.isInitialized, so the following
				// updateUI call skips that step.
				this.updateUIInitialize();
                this.updateUI();
            }
            catch (Exception e)
            {
                // Link errors are only reported; no rethrow happens here, even when no handler is
                // attached.
                onException?.Invoke("LINK UI FAILED DEVICE " + this.device.Name, e);
            }
        }

        /// <summary>
        /// [DEVICE] main drivers tell the device when the license state changes
        /// </summary>
        public void licenseStateChanged(bool state)
		{
		}

		/// <summary>
		/// optional extension 'when established'
		/// </summary>
		public void establishAttributes(Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			try
			{
				// The log line goes out only while onConsole is active, that is, in testing.
				this.onConsole?.Invoke($@"SOLNOTEC {GetType().FullName}::establishAttributes() '{this.device.Name}': isTesting '{this.owner.isTesting}' - Model '{this.device.Model}' ID '{this.device.ID}' - owner '{this.owner}'");

				// Every attribute declared by the controls, and by the optional addAttributes
				// callback, is collected between beginExtension and endExtension. endExtension
				// then applies them through the supplied func.
				this.owner.beginExtension(true, false);
				this.uiScreen?.establishAttributes();
				this.uiPinCode?.establishAttributes();
				this.uiClose?.establishAttributes();
				if (this.uiEnableDisable != null) this.uiEnableDisable.establishAttributes();
				// Sliders receive their minimum as a long when declaring attributes.
				if (this.uiFlame != null) this.uiFlame.establishAttributes((long)this.device.flame.min);
				if (this.device.hasFan) {
					this.uiFan.establishAttributes();
					if (this.device.hasSetFan) this.uiFanSpeed.establishAttributes((long)this.device.fanSpeed.min);
				}
				if (this.device.light.isPresent) { this.uiLight?.establishAttributes(); this.uiLightIsOn?.establishAttributes(); }
				if (this.device.upLight.isPresent) { this.uiUpLight?.establishAttributes(); this.uiUpLightIsOn?.establishAttributes(); }
				if (this.device.downLight.isPresent) { this.uiDownLight?.establishAttributes(); this.uiDownLightIsOn?.establishAttributes(); }
				// The caller's extra attributes are added last, still inside the extension block.
				this.addAttributes?.Invoke();
				this.owner.endExtension(func);
			}
			catch (Exception e)
			{
				this.onException?.Invoke($"ESTABLISH ATTRIBUTES FAILED DEVICE '{this.device.Name}'", e);
			}
		}
		
		/// <summary>
		/// [DEVICE] main drivers ask the device to retrieve attributes
		/// before joins and properties are established
		/// </summary>
		public void RetrieveAttributes()
		{
            // Runs without a try block, so any exception here goes straight to the caller.
            onConsole?.Invoke("Retrieve Attributes " + this.device.Name);
			this.uiPinCode?.retrieveAttributes();
			// hasPin is read after the PIN control has retrieved its attributes, so the header
			// built by createDeviceUI reflects the stored PIN. With no PIN control it falls back
			// to false.
			this.settings.hasPin = this.uiPinCode?.hasPinCode ?? false;
			this.uiScreen?.retrieveAttributes();
            this.uiClose.retrieveAttributes();
			this.uiFlame?.retrieveAttributes();
			this.uiFan?.retrieveAttributes();
			this.uiFanSpeed?.retrieveAttributes();
			this.uiEnableDisable?.retrieveAttributes();
            // Republishes the full or lockout UI to match the enable state just retrieved.
            if (this.uiEnableDisable != null) this.enableDisableUI(this.uiEnableDisable.State);
			this.uiLight?.retrieveAttributes();
			this.uiLightIsOn?.retrieveAttributes();
			this.uiUpLight?.retrieveAttributes();
			this.uiUpLightIsOn?.retrieveAttributes();
			this.uiDownLight?.retrieveAttributes();
			this.uiDownLightIsOn?.retrieveAttributes();
        }

        /// <summary>
        /// [DEVICE] main drivers ask device to establish properties
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke("Establish Properties " + this.device.Name);
                // The base properties come first, then the five string properties that the rest of
                // this class writes by name.
                this.owner.Base.establishPropertiesUI();
                this.owner.Base.establishPropertiesMain();
                // Creates the string properties that enableDisableUI, onStateChanged and
                // onPinUnlocked cast and assign. Those methods depend on this having run first.
                foreach (var name in new[] { "client UI", "client UI Icon", "Open Feedback", "Roster Item Cue", "Current State" }) this.owner.Properties[name] = new SOLNOTECProperty<string>(this.owner, name);
                this.uiEnableDisable?.establishProperties();
                this.uiPinCode?.establishProperties();
                this.uiClose?.establishProperties();
                if (this.uiFlame != null) 
				{
					// Each slider's range must be set before its properties are established, taken
					// here from the device's flame min, max and step.
					this.uiFlame.setRange((long)this.device.flame.min, (long)this.device.flame.max, (long)this.device.flame.step);
					this.uiFlame?.establishProperties();
				}
				if (this.device.hasFan) {
					this.uiFan?.establishProperties();
					if (this.device.hasSetFan) {
						this.uiFanSpeed.setRange((long)this.device.fanSpeed.min, (long)this.device.fanSpeed.max, (long)this.device.fanSpeed.step);
						this.uiFanSpeed?.establishProperties();
					}
				}
				if (this.device.light.isPresent) {
					// Light sliders always use 0 to 100 in steps of 1, which matches the ×100
					// scaling in Link and update and the ÷100 in the level handlers.
					this.uiLight?.setRange(0,100,1); this.uiLight?.establishProperties();
					this.uiLightIsOn?.establishProperties();
				}
				if (this.device.upLight.isPresent) {
					this.uiUpLight?.setRange(0,100,1); this.uiUpLight?.establishProperties();
					this.uiUpLightIsOn?.establishProperties();
				}
				if (this.device.downLight.isPresent) {
					this.uiDownLight?.setRange(0,100,1); this.uiDownLight?.establishProperties();
					this.uiDownLightIsOn?.establishProperties();
				}
            }
            catch (Exception e)
            {
                onException?.Invoke("PROPERTIES FAILED DEVICE " + this.device.Name, e);
            }
        }

        /// <summary>
        /// [DEVICE] main drivers ask device to establish actions
        /// </summary>
        public void establishActions()
        {
            try
            {
                onConsole?.Invoke("Establish Actions " + this.device.Name);
                // Every control's actions are registered after beginActions opens the block.
                this.owner.beginActions("");
				this.uiEnableDisable?.establishActions();
                this.uiPinCode?.establishActions();
                this.uiClose?.establishActions();
               	this.uiFlame?.establishActions();
				this.uiFan?.establishActions();
				this.uiFanSpeed?.establishActions();
				this.uiLight?.establishActions();
				this.uiLightIsOn?.establishActions();
				this.uiUpLight?.establishActions();
				this.uiUpLightIsOn?.establishActions();
				this.uiDownLight?.establishActions();
				this.uiDownLightIsOn?.establishActions();
				this.uiLight?.establishActions();
				this.uiLightIsOn?.establishActions();
			}
			catch (Exception e)
            {
                onException?.Invoke("ACTIONS FAILED DEVICE " + this.device.Name, e);
            }
        }

        /// <summary>
        /// [DEVICE] main drivers ask device to establish events
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke("Establish Events " + this.device.Name);
                // Events follow the same pattern as actions: a begin call on the owner, then each
                // existing control in turn.
                this.owner.beginEvents("");
				this.uiEnableDisable?.establishEvents();
                this.uiPinCode?.establishEvents();
                this.uiClose.establishEvents();
                this.uiFlame?.establishEvents();
				this.uiFan?.establishEvents();
				this.uiFanSpeed?.establishEvents();
				this.uiLight?.establishEvents();
				this.uiLightIsOn?.establishEvents();
				this.uiUpLight?.establishEvents();
				this.uiUpLightIsOn?.establishEvents();
				this.uiDownLight?.establishEvents();
				this.uiDownLightIsOn?.establishEvents();
			}
            catch (Exception e)
            {
                onException?.Invoke("EVENTS FAILED DEVICE " + this.device.Name, e);
            }
        }

        /// <summary>
        /// handle initialization
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("Handle Initialization " + this.device.Name);
                // Refreshes device state first, then starts polling for later changes.
                this.owner.updateState();
				this.owner.startPolling();
        	}
			catch (Exception e)
			{
				onException?.Invoke($"HANDLE INITIALIZATION FAILED DEVICE '{this.device.Name}'", e);
			}
		}
       
        /// <summary>
        /// enable and disable the device ui and controls
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::enableDisableUI() '{this.device.Name}'");
			// true gives the full control page, an empty icon and the close control's current
			// feedback. false gives the lockout page, the "lockOutIcon" name and "No Access" for
			// both feedback properties.
			var clientUI = state ? createDeviceUI() : createDeviceLockoutUI();
			var clientUIIcon = state ? string.Empty : "lockOutIcon";
			var feedback = state ? this.uiClose.getFB() : "No Access";
            // The four property writes are made inside a batched update so they take effect as one
            // change.
            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)this.owner.Properties["client UI"]).Value = clientUI;
                ((SOLNOTECProperty<string>)this.owner.Properties["client UI Icon"]).Value = clientUIIcon;
                ((SOLNOTECProperty<string>)this.owner.Properties["Open Feedback"]).Value = feedback;
                ((SOLNOTECProperty<string>)this.owner.Properties["Roster Item Cue"]).Value = feedback;
			}
			onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::enableDisableUI() clientUI {clientUI} on {GetType().FullName}");
        }

        /// <summary>
        /// basic device ui to go online
        /// </summary>
        string createDeviceUI()
        {
			onConsole?.Invoke(string.Format("SOLNOTEC {0}::createDeviceUI() '{1}': hasHome '{2}' hasRoom '{3}' hasClick '{4}' hasTileOnly '{5}' hasPin '{6}'", new object[]{ this.GetType().FullName, this.device.Name, this.settings.hasHome, this.settings.hasRoom, this.settings.hasClick, this.settings.hasTileOnly, this.settings.hasPin }));
			// Absent controls give null through ?., and C# string concatenation treats null as
			// empty, so each missing feature simply drops out of the markup. The order here is the
			// order the controls appear on the page.
			return
            CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom, this.settings.hasClick, this.settings.hasTileOnly, this.settings.hasPin) + 
            CPLLCSDKUIX.uiPageBegin("MAIN", true) +
            this.uiPinCode?.createUI(15) +
			CPLLCSDKUIX.uiControlGroupBegin("FirePlace", 12) +
			this.uiClose?.createUI(15) +
            this.uiFlame?.createUI(12) +
			this.uiFan?.createUI(15) +
            this.uiFanSpeed?.createUI(12) +
            this.uiLight?.createUI(12) +
			this.uiLightIsOn?.createUI(12) +
            this.uiUpLight?.createUI(12) +
			this.uiUpLightIsOn?.createUI(12) +
            this.uiDownLight?.createUI(12) +
			this.uiDownLightIsOn?.createUI(12) +
            CPLLCSDKUIX.uiControlGroupEnd(12) +
			CPLLCSDKUIX.uiPageEnd() + 
			CPLLCSDKUIX.uiFooter();
        }

        /// <summary>
        /// offline lockout ui for clients
        /// </summary>
        string createDeviceLockoutUI()
        {
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::createDeviceLockoutUI() '{this.device.Name}'");
            // The lockout page keeps only the home and room header flags and has an empty body, so
            // no device controls are reachable.
            return
            CPLLCSDKUIX.uiHeader(this.settings.hasHome, this.settings.hasRoom) +
            CPLLCSDKUIX.uiPageBegin("MAIN", true) +
            CPLLCSDKUIX.uiPageEnd() +
            CPLLCSDKUIX.uiFooter();
        }

        /// <summary>
        /// [DEVICE] update properties and state on av device
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::update() '{this.device.Name}' device.isOn {this.device.isOn}");
                // Copies the current device values into every existing control, then refreshes the
                // published UI. Levels are scaled ×100 and rounded, as in Link.
                this.uiClose?.setValue(this.device.isOn);
				this.uiFlame?.setValue((long)this.device.flame.value);
				this.uiFan?.setValue(this.device.fanIsOn);
				this.uiFanSpeed?.setValue((long)this.device.fanSpeed.value);
				this.uiLight?.setValue((long)Math.Round(this.device.light.level*100));
				this.uiLightIsOn?.setValue(this.device.light.isOn);
				this.uiUpLight?.setValue((long)Math.Round(this.device.upLight.level*100));
				this.uiUpLightIsOn?.setValue(this.device.upLight.isOn);
				this.uiDownLight?.setValue((long)Math.Round(this.device.downLight.level*100));
				this.uiDownLightIsOn?.setValue(this.device.downLight.isOn);
                this.updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("UPDATE FAILED DEVICE " + this.device.Name, e);
            }
        }

        /// <summary>
        /// [DEVICE] after initialize block 
        /// </summary>
        public void updateUIInitialize()
        {
            // Logs the close and open icon-to-label mappings from settings before initializing.
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::updateUIInitialize() '{this.device.Name}' {this.settings.iconClose}->{this.settings.uiClose}");
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::updateUIInitialize() '{this.device.Name}' {this.settings.iconOpen}->{this.settings.uiOpen}");
            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)this.owner.Properties["CoverType"]).Value = this.settings.coverType;
				this.uiEnableDisable?.initializeUI();
                this.uiPinCode?.initializeUI();
                this.uiClose?.initializeUI();
                this.uiFlame?.initializeUI("HasFlame");
				this.uiFan?.initializeUI();
				this.uiFanSpeed?.initializeUI("HasFanSpeed");
                this.uiLight?.initializeUI("HasLight");
                this.uiLightIsOn?.initializeUI("HasLight");
                this.uiUpLight?.initializeUI("HasUpLigth");
                this.uiUpLightIsOn?.initializeUI("HasUpLigth");
                this.uiDownLight?.initializeUI("HasDownLight");
                this.uiDownLightIsOn?.initializeUI("HasDownLight");
			}
			this.owner.isInitialized = true;
        }

        /// <summary>
        /// [DEVICE] update main driver ui controls and feedbacks with device values when values change
        /// </summary>
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::updateUI() '{this.device.Name}' owner.Base._hasError '{this.owner.Base._hasError}' owner.initializing '{this.owner.initializing}' owner.licensed '{this.owner.isLicensed}' isEnabled '{this.owner.isEnabled}' device.isOn '{this.device.isOn}'");
                // Nothing is refreshed while the base reports an error, while the owner is
                // initializing, or while the owner is unlicensed. The first refresh after that
                // also runs initialization.
                if (this.owner.Base._hasError || this.owner.initializing || !this.owner.isLicensed) { return; }
                if (!this.owner.isInitialized) this.updateUIInitialize();
				onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::updateUI() '{this.device.Name}' uiCloseFeedback '{this.settings.uiCloseFeedback}' uiOpenFeedback '{this.settings.uiOpenFeedback}'");
                using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
					// The enable/disable and screen controls are not refreshed here;
					// enableDisableUI handles the lock state separately.
					this.uiPinCode?.updateUI();
					this.uiClose?.updateUI();
					this.uiFlame?.updateUI();
					this.uiFan?.updateUI();
					this.uiFanSpeed?.updateUI();
					this.uiLight?.updateUI();
					this.uiLightIsOn?.updateUI();
					this.uiUpLight?.updateUI();
					this.uiUpLightIsOn?.updateUI();
					this.uiDownLight?.updateUI();
					this.uiDownLightIsOn?.updateUI();
                }
            }
			catch (Exception e)
			{
				onException?.Invoke($"UI UPDATE FAILED DEVICE '{this.device.Name}'", e);
			}
		}

        /// <summary>
        /// [DEVICE] device event: handle lockout
        /// </summary>
        void onLockOut(bool b)
		{
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::onLockOut() '{this.device.Name}' control '{b}'");
            // The enable/disable control's boolean feeds straight into enableDisableUI, so false
            // swaps in the lockout page.
            this.enableDisableUI(b);
        }

        /// <summary>
        /// [DEVICE] device event: when PIN locks
        /// </summary>
        void onPinLocked()
        {
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::onPinLocked() intercept '{this.device.Name}'");
			// Re-reads whether a PIN is set.
			this.settings.hasPin = this.uiPinCode.hasPinCode;
            // When the settings have neither close nor open set, the toggle is forced to true
            // while locked and back to false on unlock; in both cases its UI is then reset.
            if (!this.settings.hasClose && !this.settings.hasOpen) {
                this.uiClose.Value = true;
                }
            this.uiClose?.resetUi();
        }

        /// <summary>
        /// [DEVICE] device event: when PIN unlocks
        /// </summary>
        void onPinUnlocked()
        {
            onConsole?.Invoke($"SOLNOTEC {GetType().FullName}::onPinUnlocked() intercept '{this.device.Name}'");
			((SOLNOTECProperty<string>)this.owner.Properties["Roster Item Cue"]).Value = this.uiClose.getLabel();
			this.settings.hasPin = this.uiPinCode.hasPinCode;
			if (!this.settings.hasClose && !this.settings.hasOpen) {
				this.uiClose.Value = false;
			}
			this.uiClose.resetUi();
		}

        /// <summary>
        /// [DEVICE] device event: when a button is pressed
        /// </summary>
        void onButtonPressed()
        {
            // Any press on the close control calls timerExtend on the PIN control, if one exists.
            this.uiPinCode?.timerExtend();
        }

        /// <summary>
        /// [DEVICE] main drivers tell the device when this type is selected...
        /// </summary>
        void onStateChanged(string label, string feedback)
		{
			onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onStateChanged() '{this.device.Name}' isDevice '{this.settings.isDevice}' uiClose {this.uiClose?.Value}");
            // Feedback text goes to both "Open Feedback" and "Roster Item Cue", and the label goes
            // to "Current State", in one batch.
            using (this.owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)this.owner.Properties["Current State"]).Value = label;
                ((SOLNOTECProperty<string>)this.owner.Properties["Open Feedback"]).Value = feedback;
                ((SOLNOTECProperty<string>)this.owner.Properties["Roster Item Cue"]).Value = feedback;
			}
		}

        /// <summary>
        /// [DEVICE] main drivers tell the variable when the value changes...
        /// </summary>
        void onClose(bool b)
		{
			onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onClose() '{this.device.Name}' isDevice '{this.settings.isDevice}' value '{b}'");
			// Commands reach the fireplace only when settings.isDevice is set; otherwise the
			// toggle changes the UI alone.
			if(!this.settings.isDevice) { return; }
			if(b) { this.device.setOn(); } else { this.device.setOff(); }
		}    
		
		/// <summary>
		/// The flame value is passed straight to the device, with no isDevice check.
		/// </summary>
		void onFlame(long v)
		{
			onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onFlame() '{this.device.Name}' v '{v}' isDevice '{this.settings.isDevice}'");
			this.device.setFlame(v);
		}

        /// <summary>
        /// [DEVICE] main drivers tell the variable when the value changes...
        /// </summary>
        void onFan(bool b)
		{
			onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onFan() '{this.device.Name}' value '{b}' isDevice '{this.settings.isDevice}'");
			if(!this.settings.isDevice) { return; }
			if(b) { this.device.setFanOn(); } else { this.device.setFanOff(); }
		}  	

		/// <summary>
		/// Sends the slider's speed to the device unchanged.
		/// </summary>
		void onFanSpeed(long v)
		{
			onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onFanSpeed() '{this.device.Name}' v '{v}' isDevice '{this.settings.isDevice}'");
			if(!this.settings.isDevice) { return; }
			this.device.setFanSpeed(v);
		} 		
		
		/// <summary>
		/// Any nonzero level turns the light on and 0 turns it off. The level is then always sent
		/// scaled back to 0–1, for example 45 becomes 0.45. The 100.0 keeps the division in
		/// floating point; integer division would turn 45 into 0.
		/// </summary>
		void onLight(long level)
        {
            onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onLight() '{this.device.Name}' Level '{level}'");
            if (!this.settings.isDevice) { return; }
            if (level != 0) this.device.setLightOn(this.device.light); else this.device.setLightOff(this.device.light);
            this.device.setLightLevel(this.device.light, level/100.0);

        }  	
		
		/// <summary>
		/// Switch-only lights get just an on or off command, with no level.
		/// </summary>
		void onLightSwitch(bool b)
        {
            onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onLightSwitch() '{this.device.Name}' value '{b}'");
            if (!this.settings.isDevice) { return; }
            if (b) this.device.setLightOn(this.device.light); else this.device.setLightOff(this.device.light);
        }  	
		
		/// <summary>
		/// Same on/off-then-level sequence as onLight, applied to the up light.
		/// </summary>
		void onUpLight(long level)
        {
            onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onUpLight() '{this.device.Name}' Level '{level}'");
            if (!this.settings.isDevice) { return; }
            if (level != 0) this.device.setLightOn(this.device.upLight); else this.device.setLightOff(this.device.upLight);
            this.device.setLightLevel(this.device.upLight, level/100.0);
        }  	
		
		/// <summary>
		/// On/off only, for an up light without a level.
		/// </summary>
		void onUpLightSwitch(bool b)
        {
            onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onUpLightSwitch() '{this.device.Name}' value '{b}'");
            if (!this.settings.isDevice) { return; }
            if (b) this.device.setLightOn(this.device.upLight); else this.device.setLightOff(this.device.upLight);
        }  
		
		/// <summary>
		/// Same on/off-then-level sequence as onLight, applied to the down light.
		/// </summary>
		void onDownLight(long level)
        {
            onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onDownLight() '{this.device.Name}' Level '{level}'");
            if (!this.settings.isDevice) { return; }
            if (level != 0) this.device.setLightOn(this.device.downLight); else this.device.setLightOff(this.device.downLight);
            this.device.setLightLevel(this.device.downLight, level/100.0);
        }  	
		
		/// <summary>
		/// On/off only, for a down light without a level.
		/// </summary>
		void onDownLightSwitch(bool b)
        {
            onConsole?.Invoke($"SOLNOTEC {this.GetType().FullName}::onDownLightSwitch() '{this.device.Name}' value '{b}'");
            if (!this.settings.isDevice) { return; }
            if (b) this.device.setLightOn(this.device.downLight); else this.device.setLightOff(this.device.downLight);
        }

        /// <summary>
        /// dispose the ui controls
        /// </summary>
        public void Dispose()
		{
			// Disposes every control that was created; null fields from absent features are
			// skipped by ?..
			this.uiEnableDisable?.Dispose();
			this.uiScreen?.Dispose();
			this.uiPinCode?.Dispose();
			this.uiClose?.Dispose();
			this.uiFlame?.Dispose();
			this.uiFan?.Dispose();
			this.uiFanSpeed?.Dispose();
			this.uiLight?.Dispose();
			this.uiLightIsOn?.Dispose();
			this.uiUpLight?.Dispose();
			this.uiUpLightIsOn?.Dispose();
			this.uiDownLight?.Dispose();
			this.uiDownLightIsOn?.Dispose();
		}
	}
}
