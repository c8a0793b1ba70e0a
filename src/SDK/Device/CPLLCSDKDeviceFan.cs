/*
 * Connects a fan device model to a Crestron SDK driver owner by building one UI extension control
 * per feature the settings and the device report. The constructor decides which controls exist.
 * Link wires their console, error and value-change callbacks and seeds them from device state. The
 * establish methods register each present control with the owner, each inside the owner's
 * begin/end brackets where these are called. Device changes flow back through update and updateUI
 * into control values and owner properties. User changes flow through the ctrl handlers into the
 * device setters, but only when the settings mark this instance as a device.
 */
namespace SOLNOTEC.SDK.Device
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Crestron.DeviceDrivers.SDK.EntityModel;
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using SOLNOTEC.SDK.Extension;

    public class CPLLCSDKDeviceFan : ICPLLCDevice, ICPLLCDeviceExtension
    {
        /// <summary>
        /// Backing field for onConsole. Link hands this field, not the filtered property, to every
        /// control, so the controls receive the delegate whatever the owner's testing flag says.
        /// </summary>
        private Action<string> _onConsole;
        /// <summary>
        /// Error sink for each try/catch in this class and for every control wired in Link. Each
        /// catch passes a message built from this class name, the device name and the step that
        /// failed.
        /// </summary>
        public Action<string, Exception> onException;
        /// <summary>
        /// Optional hook invoked near the end of establishAttributes, after every control and the
        /// optional polling extension have registered and just before the owner closes the
        /// extension, so extra attributes join the same block.
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// Controls are created in the constructor only for features the settings or the device
        /// report, and otherwise stay null. Every later step reaches them through a
        /// null-conditional call or through the same capability flag that created them.
        /// </summary>
        private CPLLCSDKExtensionUIEnableDisable _ctrlEnableDisable;
        private CPLLCSDKExtensionUIScreen _ctrlScreen;
        private CPLLCSDKExtensionUIPinCode _ctrlPinCode;
        private CPLLCSDKExtensionUISlider<long> _ctrlSlider;

        private CPLLCSDKExtensionUIToggleSwitch _ctrlSwitch;
        private CPLLCSDKExtensionUIToggleSwitch _ctrlSwitchBreeze;
        private CPLLCSDKExtensionUISlider<long> _ctrlSliderBreeze;

        /// <summary>
        /// The open/close toggle is built unconditionally, as are the screen and pin code controls,
        /// so RetrieveAttributes, enableDisableUI and the pin handlers use it without a null check.
        /// </summary>
        private CPLLCSDKExtensionUIToggle _ctrlToggle;
        /// <summary>
        /// For each of the three lights the constructor fills either the level slider or the on/off
        /// switch, never both. Joining both createUI results in buildUi therefore yields at most
        /// one control per light.
        /// </summary>
        private CPLLCSDKExtensionUIToggleSlider<long> _ctrlToggleSlider;

        private CPLLCSDKExtensionUIToggleSwitch _ctrlToggleSwitch;
        private CPLLCSDKExtensionUIToggleSlider<long> _ctrlToggleSliderUp;
        private CPLLCSDKExtensionUIToggleSwitch _ctrlToggleSwitchUp;
        private CPLLCSDKExtensionUIToggleSlider<long> _ctrlToggleSliderDown;
        private CPLLCSDKExtensionUIToggleSwitch _ctrlToggleSwitchDown;
        private CPLLCSDKExtensionUIToggleSwitch _ctrlSwitchOscillate;
        private CPLLCSDKExtensionUIDropDown _ctrlDropDown;
        private CPLLCSDKExtensionUIDropDown _ctrlDropDownPreset;

        private SOLNOTECFanDevice _device;

        private ICPLLCOwner _owner;
        private CPLLCSDKDeviceSettings _settings;
        /// <summary>
        /// Maps each sleep timer label to seconds, for example "2h" to 120 * 60 = 7200. The keys
        /// become the dropdown choices in establishProperties, ctrlTimerValueChanged looks up the
        /// seconds for a label, and sleepTimerModeUISelect maps seconds back to a label.
        /// </summary>
        private static readonly Dictionary<string, long> _fanSleepTimerSeconds = new Dictionary<string, long>
        {
            {"Off", 0},
            { "15min", 15 * 60},
            { "30min", 30 * 60},
            { "1h", 60 * 60},
            { "2h", 120 * 60},
            { "4h", 240 * 60},
            { "8h", 480 * 60}
        };
        private long _fanSpeedUI;
        private long _fanBreezeSpeedUI;
        private SOLNOTECTimer _tmrSliderDebounce;

        /// <summary>
        /// Implements an I/O console function.
        /// </summary>
        public Action<string> onConsole
        {
            // Yields the console delegate when there is no owner or the owner is testing, and null
            // otherwise. Because ?? binds tighter than ?:, a null owner counts as testing, so
            // every onConsole?.Invoke call here logs only in that case.
            get
            {
                return _owner?.isTesting ?? true ? _onConsole : null;
            }

            set
            {
                _onConsole = value;
            }
        }

        /// <summary>
        /// Retrieves the EnableDisable object being overriden.
        /// </summary>
        private CPLLCSDKExtensionUIEnableDisable CtrlEnableDisable
        {
            get
            {
                return this._ctrlEnableDisable;
            }
            set
            {
                this._ctrlEnableDisable = value;
            }
        }

        /// <summary>
        /// Retrieves the Screen object being overriden.
        /// </summary>
        private CPLLCSDKExtensionUIScreen CtrlScreen
        {
            get
            {
                return this._ctrlScreen;
            }
            set
            {
                this._ctrlScreen = value;
            }
        }

        /// <summary>
        /// Retrieves the PinCode object being overriden.
        /// </summary>
        private CPLLCSDKExtensionUIPinCode CtrlPinCode
        {
            get
            {
                return this._ctrlPinCode;
            }
            set
            {
                this._ctrlPinCode = value;
            }
        }

        /// <summary>
        /// Retrieves the Slider object being overriden.
        /// </summary>
        private CPLLCSDKExtensionUISlider<long> CtrlSlider
        {
            get
            {
                return this._ctrlSlider;
            }
            set
            {
                this._ctrlSlider = value;
            }
        }

        /// <summary>
        /// These private properties pass reads and writes straight through to the fields above,
        /// with no checks or side effects.
        /// </summary>
        private CPLLCSDKExtensionUIToggleSwitch CtrlSwitch
        {
            get
            {
                return this._ctrlSwitch;
            }
            set
            {
                this._ctrlSwitch = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSwitch CtrlSwitchBreeze
        {
            get
            {
                return this._ctrlSwitchBreeze;
            }
            set
            {
                this._ctrlSwitchBreeze = value;
            }
        }

        private CPLLCSDKExtensionUISlider<long> CtrlSliderBreeze
        {
            get
            {
                return this._ctrlSliderBreeze;
            }
            set
            {
                this._ctrlSliderBreeze = value;
            }
        }

        private CPLLCSDKExtensionUIToggle CtrlToggle
        {
            get
            {
                return this._ctrlToggle;
            }
            set
            {
                this._ctrlToggle = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSlider<long> CtrlToggleSlider
        {
            get
            {
                return this._ctrlToggleSlider;
            }
            set
            {
                this._ctrlToggleSlider = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSwitch CtrlToggleSwitch
        {
            get
            {
                return this._ctrlToggleSwitch;
            }
            set
            {
                this._ctrlToggleSwitch = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSlider<long> CtrlToggleSliderUp
        {
            get
            {
                return this._ctrlToggleSliderUp;
            }
            set
            {
                this._ctrlToggleSliderUp = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSwitch CtrlToggleSwitchUp
        {
            get
            {
                return this._ctrlToggleSwitchUp;
            }
            set
            {
                this._ctrlToggleSwitchUp = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSlider<long> CtrlToggleSliderDown
        {
            get
            {
                return this._ctrlToggleSliderDown;
            }
            set
            {
                this._ctrlToggleSliderDown = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSwitch CtrlToggleSwitchDown
        {
            get
            {
                return this._ctrlToggleSwitchDown;
            }
            set
            {
                this._ctrlToggleSwitchDown = value;
            }
        }

        private CPLLCSDKExtensionUIToggleSwitch CtrlSwitchOscillate
        {
            get
            {
                return this._ctrlSwitchOscillate;
            }
            set
            {
                this._ctrlSwitchOscillate = value;
            }
        }

        private CPLLCSDKExtensionUIDropDown CtrlDropDown
        {
            get
            {
                return this._ctrlDropDown;
            }
            set
            {
                this._ctrlDropDown = value;
            }
        }

        private CPLLCSDKExtensionUIDropDown CtrlDropDownPreset
        {
            get
            {
                return this._ctrlDropDownPreset;
            }
            set
            {
                this._ctrlDropDownPreset = value;
            }
        }

        /// <summary>
        /// Fan model whose capability, show and light flags decide which controls exist and appear,
        /// and whose setters receive every forwarded UI change.
        /// </summary>
        private SOLNOTECFanDevice Device
        {
            get
            {
                return this._device;
            }
            set
            {
                this._device = value;
            }
        }

        private ICPLLCOwner Owner
        {
            get
            {
                return this._owner;
            }
            set
            {
                this._owner = value;
            }
        }

        /// <summary>
        /// Taken from the owner in the constructor. Read for layout flags and for isDevice, which
        /// every change handler checks before touching the device.
        /// </summary>
        private CPLLCSDKDeviceSettings DeviceSettings
        {
            get
            {
                return this._settings;
            }
            set
            {
                this._settings = value;
            }
        }

        private long FanSpeedUI
        {
            get
            {
                return this._fanSpeedUI;
            }
            set
            {
                this._fanSpeedUI = value;
            }
        }

        private long FanBreezeSpeedUI
        {
            get
            {
                return this._fanBreezeSpeedUI;
            }
            set
            {
                this._fanBreezeSpeedUI = value;
            }
        }

        private SOLNOTECTimer TmrSliderDebounce
        {
            get
            {
                return this._tmrSliderDebounce;
            }
            set
            {
                this._tmrSliderDebounce = value;
            }
        }

        /// <summary>
        /// Each control receives a distinct number, rising with the control's position in the list,
        /// that is passed through unchanged. Direction takes 45 between speed and breeze, and each
        /// light's slider and switch share a number because only one of them is built.
        /// </summary>
        public CPLLCSDKDeviceFan(ICPLLCOwner owner, SOLNOTECFanDevice device)
        {
            try
            {
                this.Device = device;
                this.Owner = owner;
                // Reads Settings from owner, so a null owner throws here before any control
                // exists.
                this.DeviceSettings = owner.Settings;

                if (DeviceSettings.hasEnableDisable)
                {
                    this.CtrlEnableDisable = new CPLLCSDKExtensionUIEnableDisable(this.Owner, "Enable/Disable", 0);
                }

                this.CtrlScreen = new CPLLCSDKExtensionUIScreen(this.Owner, this.Device, this.DeviceSettings, 10);
                this.CtrlPinCode = new CPLLCSDKExtensionUIPinCode(this.Owner, this.Device, this.DeviceSettings, 20);
                // Button texts come from CPLLCSDKUIX using the settings. The toggle is created
                // whatever the device reports, unlike every control below.
                CtrlToggle = new CPLLCSDKExtensionUIToggle(this.Owner, this.Device, this.DeviceSettings, 30, CPLLCSDKUIX.closeButton(this.DeviceSettings), CPLLCSDKUIX.openButton(this.DeviceSettings), false);

                if (Device.hasSetSpeed)
                {
                    // Starts segmented. establishProperties later replaces useSegmented based on
                    // the real number of speed steps.
                    this.CtrlSlider = new CPLLCSDKExtensionUISlider<long>(this.Owner, "Speed", 40, string.Empty) { useSegmented = true, useGroup = false };
                }

                if (Device.hasDirection)
                {
                    // "Reverse" is the first label. Link seeds the switch with Device.isReverse
                    // and ctrlSwitchValueChanged passes the bool straight to setFanDirection, so
                    // true stands for reverse on both paths.
                    CtrlSwitch = new CPLLCSDKExtensionUIToggleSwitch(this.Owner, "Direction", 45, "Reverse", "Forward") { hasSequence = true };
                }
                if (Device.hasBreeze)
                {
                    CtrlSwitchBreeze = new CPLLCSDKExtensionUIToggleSwitch(this.Owner, "Breeze", 50, "On", "Off");
                }
                if (Device.hasBreezeSpeed)
                {
                    CtrlSliderBreeze = new CPLLCSDKExtensionUISlider<long>(this.Owner, "Breeze speed", 60, string.Empty);
                }

                // Chooses between a level slider and an on/off switch for the main light from
                // light.hasLevel. The open and close lights below follow the same rule under their
                // own labels.
                if (Device.light.isPresent)
                {
                    if (Device.light.hasLevel)
                    {
                        this.CtrlToggleSlider = new CPLLCSDKExtensionUIToggleSlider<long>(this.Owner, "Light level", 70, "Level") { hasSequence = true };
                    }
                    else
                    {
                        CtrlToggleSwitch = new CPLLCSDKExtensionUIToggleSwitch(this.Owner, "Light level", 70, "On", "Off") { hasSequence = true };
                    }
                }

                if (Device.upLight.isPresent)
                {
                    if (Device.upLight.hasLevel)
                    {
                        CtrlToggleSliderUp = new CPLLCSDKExtensionUIToggleSlider<long>(this.Owner, "Open Light level", 80, "Level") { hasSequence = true };
                    }
                    else
                    {
                        CtrlToggleSwitchUp = new CPLLCSDKExtensionUIToggleSwitch(this.Owner, "Open Light level", 80, "On", "Off") { hasSequence = true };
                    }
                }

                if (Device.downLight.isPresent)
                {
                    if (Device.downLight.hasLevel)
                    {
                        CtrlToggleSliderDown = new CPLLCSDKExtensionUIToggleSlider<long>(this.Owner, "Close Light level", 90, "Level") { hasSequence = true };
                    }
                    else
                    {
                        CtrlToggleSwitchDown = new CPLLCSDKExtensionUIToggleSwitch(this.Owner, "Close Light level", 90, "On", "Off") { hasSequence = true };
                    }
                }
                if (Device.hasOscillate)
                {
                    CtrlSwitchOscillate = new CPLLCSDKExtensionUIToggleSwitch(this.Owner, "Oscillate", 100, "On", "Off") { hasSequence = true };
                }
                if (Device.hasSleepTimer)
                {
                    // The sleep timer list has no choices yet; establishProperties fills it with
                    // the keys of _fanSleepTimerSeconds. hasSave is false for this list only,
                    // while the presets list keeps its default.
                    this.CtrlDropDown = new CPLLCSDKExtensionUIDropDown(this.Owner, "Sleep timer", 110, this.DeviceSettings) { SequenceName = "SleepTimer", hasSave = false, };
                }
                if (Device.hasPresets)
                {
                    CtrlDropDownPreset = new CPLLCSDKExtensionUIDropDown(this.Owner, "Presets", 120, this.DeviceSettings) { SequenceName = "Preset" };
                }
            }
            catch (Exception e)
            {
                // Object initializers run only after the constructor returns, so onException is
                // still null at this point and any exception rethrows to the caller. The Invoke
                // line below runs only if a handler was somehow already set.
                if (onException == null) throw;
                onException?.Invoke("CPLLCSDKDeviceFan " + Device.Name + "-Constructor.", e);
            }
        }

        /// <summary>
        /// Implements partial IDisposable.Dispose().
        /// </summary>
        public void Dispose()
        {
            // Every control is released through ?. because most are optional. The toggle, screen
            // and pin code are always non-null once the constructor has finished without error.
            this.CtrlEnableDisable?.Dispose();
            this.CtrlScreen?.Dispose();
            this.CtrlPinCode?.Dispose();
            this.CtrlToggle?.Dispose();
            this.CtrlToggleSwitch?.Dispose();
            this.CtrlSwitch?.Dispose();
            this.CtrlSlider?.Dispose();
            this.CtrlSliderBreeze?.Dispose();
            this.CtrlToggleSlider?.Dispose();
            this.CtrlSwitchBreeze?.Dispose();
            this.CtrlToggleSliderUp?.Dispose();
            this.CtrlSwitchOscillate?.Dispose();
            this.CtrlToggleSliderDown?.Dispose();
            this.CtrlToggleSwitchUp?.Dispose();
            this.CtrlToggleSwitchDown?.Dispose();
            this.CtrlDropDown?.Dispose();
            this.CtrlDropDownPreset?.Dispose();
        }

        /// <summary>
        /// Implements ICPLLCDevice.Link().
        /// </summary>
        public void Link()
        {
            try
            {
                // Logs through the filtered property, but the controls below receive the raw
                // _onConsole field.
                this.onConsole?.Invoke(string.Format("{0}" + "-{1} testing:{2}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isTesting));
                if (this.CtrlEnableDisable != null)
                {
                    // Subscriptions use +=, so each further call to Link adds a second copy of
                    // these handlers and every change would then run its handler twice.
                    this.CtrlEnableDisable.onConsole = this._onConsole;
                    this.CtrlEnableDisable.onException += onException;
                    this.CtrlEnableDisable.onValueChanged += this.ctrlEnableDisableValueChanged;
                }
                else
                {
                    // With no enable/disable control, the full UI is shown at once. Otherwise
                    // enableDisableUI waits for the control's state, which RetrieveAttributes
                    // reads.
                    this.enableDisableUI(true);
                }

                this.CtrlScreen.onConsole = this._onConsole;
                this.CtrlScreen.onException += onException;

                this.CtrlPinCode.onConsole = this._onConsole;
                this.CtrlPinCode.onException += onException;
                // The pin code control is linked before its lock and unlock handlers are attached.
                this.CtrlPinCode.Link(DeviceSettings.isTesting);
                this.CtrlPinCode.onPinLocked += this.ctrlPinCodeLocked;
                this.CtrlPinCode.onPinUnLocked += this.ctrlPinCodeUnLocked;

                this.CtrlToggle.onConsole = this._onConsole;
                this.CtrlToggle.onException += onException;
                this.CtrlToggle.onButtonPressed += this.ctrlToggleButtonPressed;
                this.CtrlToggle.onStateChanged += this.ctrlToggleValueHandler;
                this.CtrlToggle.onValueChanged += this.ctrlToggleValueChanged;
                // The toggle is linked first and then seeded from Device.isOn, so its feedback
                // matches the device before updateUI runs below.
                this.CtrlToggle?.Link(DeviceSettings.isTesting);
                this.CtrlToggle?.setValue(Device.isOn);

                if (Device.hasSetSpeed)
                {
                    CtrlSlider.onConsole = this._onConsole;
                    CtrlSlider.onException += onException;
                    this.CtrlSlider.onValueChanged += this.ctrlSliderValueChanged;
                    // The cast drops any fraction of the speed value; for example 2.7 becomes 2.
                    this.CtrlSlider?.setValue((long)Device.speed.value);
                }

                if (Device.hasDirection)
                {
                    CtrlSwitch.onConsole = this._onConsole;
                    CtrlSwitch.onException += onException;
                    this.CtrlSwitch.onValueChanged += this.ctrlSwitchValueChanged;
                    this.CtrlSwitch?.setValue(Device.isReverse);
                }

                if (Device.hasBreeze)
                {
                    CtrlSwitchBreeze.onConsole = this._onConsole;
                    CtrlSwitchBreeze.onException += onException;
                    this.CtrlSwitchBreeze.onValueChanged += this.ctrlBreezeSwitchValueChanged;
                    this.CtrlSwitchBreeze?.setValue(Device.breeze);
                }

                if (Device.hasBreezeSpeed)
                {
                    CtrlSliderBreeze.onConsole = this._onConsole;
                    CtrlSliderBreeze.onException += onException;
                    this.CtrlSliderBreeze.onValueChanged += this.ctrlBreezeSliderValueChanged;
                    this.CtrlSliderBreeze?.setValue((long)Device.breezeSpeed.value);
                }
                if (Device.light.isPresent)
                {
                    if (Device.light.hasLevel)
                    {
                        this.CtrlToggleSlider.onConsole = this._onConsole;
                        this.CtrlToggleSlider.onException += onException;
                        this.CtrlToggleSlider.onValueChanged += this.ctrlLightSliderValueChanged;
                        // Device levels are scaled to the 0–100 slider range and rounded. For
                        // example, 0.456 becomes 45.6 and then 46, and the change handler divides
                        // by 100.0 on the way back.
                        this.CtrlToggleSlider.setValue((long)Math.Round(Device.light.level * 100));
                    }
                    else
                    {
                        CtrlToggleSwitch.onConsole = this._onConsole;
                        CtrlToggleSwitch.onException += onException;
                        this.CtrlToggleSwitch.onValueChanged += this.ctrlLightSwitchValueChanged;
                        this.CtrlToggleSwitch.setValue(Device.light.isOn);
                    }
                }
                if (Device.upLight.isPresent)
                {
                    if (Device.upLight.hasLevel)
                    {
                        this.CtrlToggleSliderUp.onConsole = this._onConsole;
                        this.CtrlToggleSliderUp.onException += onException;
                        CtrlToggleSliderUp.onValueChanged += this.ctrlLightSliderOpenValueChanged;
                        this.CtrlToggleSliderUp.setValue((long)Math.Round(Device.upLight.level * 100));
                    }
                    else
                    {
                        CtrlToggleSwitchUp.onConsole = this._onConsole;
                        CtrlToggleSwitchUp.onException += onException;
                        CtrlToggleSwitchUp.onValueChanged += this.ctrlLightSwitchOpenValueChanged;
                        CtrlToggleSwitchUp.setValue(Device.upLight.isOn);
                    }
                }
                if (Device.downLight.isPresent)
                {
                    if (Device.downLight.hasLevel)
                    {
                        this.CtrlToggleSliderDown.onConsole = this._onConsole;
                        this.CtrlToggleSliderDown.onException += onException;
                        CtrlToggleSliderDown.onValueChanged += this.ctrlLightSliderCloseValueChanged;
                        this.CtrlToggleSliderDown.setValue((long)Math.Round(Device.downLight.level * 100));
                    }
                    else
                    {
                        CtrlToggleSwitchDown.onConsole = this._onConsole;
                        CtrlToggleSwitchDown.onException += onException;
                        CtrlToggleSwitchDown.onValueChanged += this.ctrlLightSwitchCloseValueChanged;
                        CtrlToggleSwitchDown.setValue(Device.downLight.isOn);
                    }
                }
                // Tests the control rather than hasOscillate. The constructor ties the two
                // together, so both tests pick the same cases, and the dropdowns below are checked
                // the same way.
                if (CtrlSwitchOscillate != null)
                {
                    CtrlSwitchOscillate.onConsole = this._onConsole;
                    CtrlSwitchOscillate.onException += onException;
                    CtrlSwitchOscillate.onValueChanged += this.ctrlOscillateSwitchValueChanged;
                    CtrlSwitchOscillate.setValue(Device.oscillate);
                }
                if (CtrlDropDown != null)
                {
                    CtrlDropDown.onConsole = this._onConsole;
                    // The dropdowns assign their callbacks with = rather than +=, so the callbacks
                    // set here replace any set before.
                    CtrlDropDown.onException = onException;
                    CtrlDropDown.onValueChanged = ctrlTimerValueChanged;
                    // The dropdown is seeded with a label rather than seconds;
                    // sleepTimerModeUISelect does the mapping.
                    CtrlDropDown.setValue(sleepTimerModeUISelect(Device.sleepTimer));
                }
                if (CtrlDropDownPreset != null)
                {
                    CtrlDropDownPreset.onConsole = this._onConsole;
                    CtrlDropDownPreset.onException = onException;
                    CtrlDropDownPreset.onValueChanged = ctrlPresetValueChanged;
                    CtrlDropDownPreset.setValue(Device.preset);
                }
                // Pushes the initial labels and CoverType first, then runs the guarded refresh.
                // updateUI would otherwise call updateUIInitialize itself.
                updateUIInitialize();
                this.updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan " + Device.Name + "-Link.", e);
            }
        }
        /// <summary>
        /// A time of zero or less yields "Off". Any other time picks the first entry, in the order
        /// listed, whose seconds are at least the time, rounding up. For example, 1000 passes 0 and
        /// 900, then stops at 1800 and gives "30min". Above 28800 nothing matches, FirstOrDefault
        /// gives null and the last key is returned, which is "8h" in the order listed.
        /// </summary>
        private static string sleepTimerModeUISelect(long time)
        {
            if (time <= 0) { return "Off"; }
            return _fanSleepTimerSeconds
                    .Where(timeOut => timeOut.Value >= time)
                    .Select(timeOut => timeOut.Key)
                    .FirstOrDefault() ?? _fanSleepTimerSeconds.Keys.Last();
        }

        /// <summary>
        /// Implements ICPLLCDevice.licenseStateChanged().
        /// </summary>
        public void licenseStateChanged(bool state)
        {

        }

        /// <summary>
        /// Implements ICPLLCDevice.establishAttributes().
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                this.onConsole?.Invoke(string.Format("{0}" + "-{1} testing:{2} {3} {4} {5}", "CPLLCSDKDeviceFan", Device.Name, this.Owner.isTesting, Device.Model, Device.ID, this.Owner));
                // Opens an owner extension block. Every control registers its attributes between
                // this call and endExtension(func) at the end.
                this.Owner.beginExtension(useGroup: true);
                this.CtrlScreen?.establishAttributes();
                this.CtrlPinCode?.establishAttributes();
                this.CtrlToggle?.establishAttributes();
                this.CtrlSwitch?.establishAttributes();
                this.CtrlEnableDisable?.establishAttributes();
                this.CtrlSwitchBreeze?.establishAttributes();
                // The sliders receive the device minimum for speed and breeze speed. Unlike
                // establishProperties, nothing here checks hasSetSpeed, so Device.speed is read
                // even when no slider exists.
                this.CtrlSlider?.establishAttributes((long)Device.speed.min);
                this.CtrlSliderBreeze?.establishAttributes((long)Device.breezeSpeed.min);
                this.CtrlToggleSlider?.establishAttributes();
                this.CtrlToggleSwitch?.establishAttributes();
                this.CtrlToggleSliderUp?.establishAttributes();
                this.CtrlToggleSwitchUp?.establishAttributes();
                this.CtrlToggleSliderDown?.establishAttributes();
                this.CtrlToggleSwitchDown?.establishAttributes();
                this.CtrlSwitchOscillate?.establishAttributes();
                this.CtrlDropDown?.establishAttributes();
                this.CtrlDropDownPreset?.establishAttributes();
                // The polling extension is added only when the settings ask for it. It comes after
                // the controls and before the optional addAttributes hook.
                if (DeviceSettings.promptPolling) { Owner.pollingExtension(); }
                addAttributes?.Invoke();
                // Hands the collected attributes to the SDK callback supplied by the caller.
                this.Owner.endExtension(func);
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan " + Device.Name + "-establishAttributes.", e);
            }
        }

        /// <summary>
        /// Implements ICPLLCDevice.RetrieveAttributes().
        /// </summary>
        public void RetrieveAttributes()
        {
            this.onConsole?.Invoke("CPLLCSDKDeviceFan " + Device.Name + "-RetrieveAttributes.");
            // The pin code is read first so DeviceSettings.hasPin is current before
            // enableDisableUI builds a header that includes the pin flag.
            this.CtrlPinCode?.retrieveAttributes();
            DeviceSettings.hasPin = this.CtrlPinCode?.hasPinCode ?? false;
            this.CtrlScreen?.retrieveAttributes();
            CtrlToggle.retrieveAttributes();
            CtrlSwitch?.retrieveAttributes();
            CtrlSlider?.retrieveAttributes();
            CtrlSwitchBreeze?.retrieveAttributes();
            CtrlSliderBreeze?.retrieveAttributes();
            this.CtrlEnableDisable?.retrieveAttributes();
            // Applies the stored enable/disable state once it has been read. Without this control
            // the UI was already enabled in Link.
            if (this.CtrlEnableDisable != null)
            {
                this.enableDisableUI(this.CtrlEnableDisable.State);
            }
            CtrlToggleSlider?.retrieveAttributes();
            CtrlToggleSwitch?.retrieveAttributes();
            CtrlToggleSliderUp?.retrieveAttributes();
            CtrlToggleSwitchUp?.retrieveAttributes();
            CtrlToggleSliderDown?.retrieveAttributes();
            CtrlToggleSwitchDown?.retrieveAttributes();
            CtrlSwitchOscillate?.retrieveAttributes();
            // The dropdowns receive the device's current value, with the sleep timer mapped to a
            // label, alongside their stored attributes.
            CtrlDropDown?.retrieveAttributes(sleepTimerModeUISelect(Device.sleepTimer));
            CtrlDropDownPreset?.retrieveAttributes(Device.preset);
        }
        /// <summary>
        /// Lets buildUi drop a control's markup when its show flag is false, even when the control
        /// exists. For example, extensionShow(false, "x") gives "" and extensionShow(true, "x")
        /// gives "x".
        /// </summary>
        private static string extensionShow(bool showUI, string uitxt)
        {
            if (!showUI)
            {
                return string.Empty;
            }
            return uitxt;
        }
        /// <summary>
        /// Counts the positions the speed slider can take. For example, min 1, max 5, step 1 gives
        /// floor(4 / 1) + 1 = 5, while min 0, max 100, step 1 gives 101.
        /// </summary>
        private long _calcSliderNumEqualSegments()
        {
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "Speed.CalcStep.");
            // A step of zero or less is replaced by 1, so the division below never divides by zero
            // or by a negative step.
            var step = Device.speed.step > 0 ? Device.speed.step : 1; 
            return (long)Math.Floor((Device.speed.max - Device.speed.min) / step) + 1;
        }

        /// <summary>
        /// Implements ICPLLCDevice.establishProperties().
        /// </summary>
        public void establishProperties()
        {
            try
            {
                this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "establishProperties.");
                // The owner's base UI and main properties are set up before any control adds its
                // own properties.
                this.Owner.Base.establishPropertiesUI();
                this.Owner.Base.establishPropertiesMain();
                this.CtrlEnableDisable?.establishProperties();
                this.CtrlPinCode?.establishProperties();
                this.CtrlToggle?.establishProperties();
                this.CtrlSwitch?.establishProperties();
                this.CtrlSwitchBreeze?.establishProperties();
                if (this.CtrlSlider != null)
                {
                    // Five or fewer positions give a segmented speed control; more give a plain
                    // slider. This overrides the true set in the constructor and must come before
                    // establishProperties.
                    this.CtrlSlider.useSegmented = _calcSliderNumEqualSegments() <= 5;
                }
                this.CtrlSlider?.setRange((long)Device.speed.min, (long)Device.speed.max, (long)Device.speed.step);
                this.CtrlSlider?.establishProperties();
                this.CtrlSliderBreeze?.setRange((long)Device.breezeSpeed.min, (long)Device.breezeSpeed.max, (long)Device.breezeSpeed.step);
                this.CtrlSliderBreeze?.establishProperties();
                // Every light slider uses 0–100 in steps of 1, matching the ×100 scaling in Link
                // and update and the ÷100 in the light handlers.
                this.CtrlToggleSlider?.setRange(0, 100, 1);
                this.CtrlToggleSlider?.establishProperties();
                this.CtrlToggleSwitch?.establishProperties();
                this.CtrlToggleSliderUp?.setRange(0, 100, 1);
                this.CtrlToggleSliderUp?.establishProperties();
                this.CtrlToggleSwitchUp?.establishProperties();
                this.CtrlToggleSliderDown?.setRange(0, 100, 1);
                this.CtrlToggleSliderDown?.establishProperties();
                CtrlToggleSwitchDown?.establishProperties();
                CtrlSwitchOscillate?.establishProperties();
                // The sleep timer list shows the labels of _fanSleepTimerSeconds, so a choice
                // always names a key that ctrlTimerValueChanged can look up.
                CtrlDropDown?.setAvailable(_fanSleepTimerSeconds.Keys);
                CtrlDropDown?.establishProperties();
                // The presets list shows whatever preset names the device reports.
                CtrlDropDownPreset?.setAvailable(Device.presets);
                CtrlDropDownPreset?.establishProperties();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  +  "Handle_", e);
            }
        }

        /// <summary>
        /// Implements ICPLLCDevice.establishActions().
        /// </summary>
        public void establishActions()
        {
            try
            {
                this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "establishActions.");
                // Opens the owner's action block with an empty name before each control adds its
                // actions. establishEvents below follows the same pattern with beginEvents.
                this.Owner.beginActions(string.Empty);
                this.CtrlEnableDisable?.establishActions();
                this.CtrlPinCode?.establishActions();
                this.CtrlToggle?.establishActions();
                this.CtrlSlider?.establishActions();
                this.CtrlSwitch?.establishActions();
                this.CtrlSwitchBreeze?.establishActions();
                this.CtrlSliderBreeze?.establishActions();
                this.CtrlToggleSlider?.establishActions();
                this.CtrlToggleSwitch?.establishActions();
                this.CtrlToggleSliderUp?.establishActions();
                this.CtrlToggleSwitchUp?.establishActions();
                this.CtrlToggleSliderDown?.establishActions();
                this.CtrlToggleSwitchDown?.establishActions();
                this.CtrlSwitchOscillate?.establishActions();
                this.CtrlDropDown?.establishActions();
                this.CtrlDropDownPreset?.establishActions();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "Handle_", e);
            }
        }

        /// <summary>
        /// Implements ICPLLCDevice.establishEvents().
        /// </summary>
        public void establishEvents()
        {
            try
            {
                this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "establishEvents.");
                this.Owner.beginEvents(string.Empty);
                this.CtrlEnableDisable?.establishEvents();
                this.CtrlPinCode?.establishEvents();
                this.CtrlToggle?.establishEvents();
                this.CtrlSlider?.establishEvents();
                this.CtrlSwitch?.establishEvents();
                this.CtrlSwitchBreeze?.establishEvents();
                this.CtrlSliderBreeze?.establishEvents();
                this.CtrlToggleSlider?.establishEvents();
                this.CtrlToggleSwitch?.establishEvents();
                this.CtrlToggleSliderUp?.establishEvents();
                this.CtrlToggleSwitchUp?.establishEvents();
                this.CtrlToggleSliderDown?.establishEvents();
                this.CtrlToggleSwitchDown?.establishEvents();
                this.CtrlSwitchOscillate?.establishEvents();
                this.CtrlDropDown?.establishEvents();
                this.CtrlDropDownPreset?.establishEvents();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "Handle_", e);
            }
        }

        /// <summary>
        /// Refreshes the owner state, then pushes device values into the UI only when the settings
        /// mark this as a device, and finally starts the owner's polling.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "handleInitialization");
                this.Owner.updateState();
                if (DeviceSettings.isDevice) { this.update(); }
                this.Owner.startPolling();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "handleInitialization", e);
            }
        }

        /// <summary>
        /// Implements ICPLLCDevice.enableDisableUI().
        /// </summary>
        public void enableDisableUI(bool state)
        {
            // With state true this shows the full control page, clears the contact-close value and
            // mirrors the toggle feedback into Get and Set. With state false it shows an empty
            // page, sets the contact-close value from CPLLCSDKUIX and blanks Get and Set.
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "enableDisableUI.");
            string ui = state ? buildUi() : buildUiDisabled();
            var closeContact = state ? string.Empty : CPLLCSDKUIX.enableDisable();
            var value = state ? CtrlToggle.getFB() : "";
            // The four property writes are batched, so the page, the contact value and the Get/Set
            // values change together in one update.
            using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)Owner.Properties["UI"]).Value = ui;
                ((SOLNOTECProperty<string>)Owner.Properties["ContactClose"]).Value = closeContact;
                ((SOLNOTECProperty<string>)Owner.Properties["Get"]).Value = value;
                ((SOLNOTECProperty<string>)Owner.Properties["Set"]).Value = value;
            }
            this.onConsole?.Invoke("CPLLCSDKDeviceFan-enableDisableUI." + ui + "_");
        }

        /// <summary>
        /// Implements UI for each UI feature.
        /// </summary>
        private string buildUi()
        {
            // Builds the page by joining markup. A missing control's createUI gives null through
            // ?., and string concatenation treats null as empty, so absent features add nothing.
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} home:{2} room:{3} click:{4} tileonly:{5} pin:{6}", "CPLLCSDKDeviceFan",
                Device.Name, DeviceSettings.hasHome, DeviceSettings.hasRoom, DeviceSettings.hasClick, DeviceSettings.hasTileOnly, DeviceSettings.hasPin));
            // Order of the page: header with home, room, click, tile-only and pin flags, then the
            // pin code, then the Control group with the toggle, speed, direction, breeze, breeze
            // speed, oscillate, presets, sleep timer and the three lights, then the page end and
            // footer.
            return CPLLCSDKUIX.uiHeader(DeviceSettings.hasHome, DeviceSettings.hasRoom, DeviceSettings.hasClick, DeviceSettings.hasTileOnly, DeviceSettings.hasPin)
                    + CPLLCSDKUIX.uiPageBegin("Fan")
                    + this.CtrlPinCode?.createUI(15)
                    + CPLLCSDKUIX.uiControlGroupBegin("Control", 12)
                    + this.CtrlToggle?.createUI(15)
                    + extensionShow(Device.showSpeed, this.CtrlSlider?.createUI(12))
                    + extensionShow(Device.showDirection, this.CtrlSwitch?.createUI(12))
                    + extensionShow(Device.showBreeze, this.CtrlSwitchBreeze?.createUI(12))
                    + extensionShow(Device.showBreezeSpeed, this.CtrlSliderBreeze?.createUI(12))
                    + extensionShow(Device.showOscillate, CtrlSwitchOscillate?.createUI(12))
                    + extensionShow(Device.showPresets, CtrlDropDownPreset?.createUI(12))
                    + extensionShow(Device.showSleepTimer, CtrlDropDown?.createUI(12))
                    + extensionShow(Device.light.isShown, this.CtrlToggleSlider?.createUI(12) + this.CtrlToggleSwitch?.createUI(12))
                    + extensionShow(Device.upLight.isShown, this.CtrlToggleSliderUp?.createUI(12) + this.CtrlToggleSwitchUp?.createUI(12))
                    + extensionShow(Device.downLight.isShown, this.CtrlToggleSliderDown?.createUI(12) + this.CtrlToggleSwitchDown?.createUI(12))
                    + CPLLCSDKUIX.uiControlGroupEnd(12)
                    + CPLLCSDKUIX.uiPageEnd()
                    + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Implements disabled UI.
        /// </summary>
        private string buildUiDisabled()
        {
            // The disabled page keeps a header with only the home and room flags and an empty Fan
            // page, so no control can be used.
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "buildUiDisabled.");
            return CPLLCSDKUIX.uiHeader(DeviceSettings.hasHome, DeviceSettings.hasRoom)
                + CPLLCSDKUIX.uiPageBegin("Fan")
                + CPLLCSDKUIX.uiPageEnd()
                + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Implements ICPLLCDevice.update().
        /// </summary>
        public void update()
        {
            // Copies every device value into its control and then refreshes the UI. Unlike Link,
            // this reads every light's level and on state; only the control built for that light
            // receives them.
            try
            {

                this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "update.");
                CtrlToggle?.setValue(Device.isOn);
                CtrlSlider?.setValue((long)Device.speed.value);
                CtrlSwitch?.setValue(Device.isReverse);
                CtrlSwitchBreeze?.setValue(Device.breeze);
                CtrlSliderBreeze?.setValue((long)Device.breezeSpeed.value);
                CtrlSwitchOscillate?.setValue(Device.oscillate);
                CtrlDropDown?.setValue(sleepTimerModeUISelect(Device.sleepTimer));
                CtrlDropDownPreset?.setValue(Device.preset);
                // Uses the same ×100 rounding as Link, for example 0.2 becomes 20.
                CtrlToggleSlider?.setValue((long)Math.Round(Device.light.level * 100));
                CtrlToggleSwitch?.setValue(Device.light.isOn);
                CtrlToggleSliderUp?.setValue((long)Math.Round(Device.upLight.level * 100));
                CtrlToggleSwitchUp?.setValue(Device.upLight.isOn);
                CtrlToggleSliderDown?.setValue((long)Math.Round(Device.downLight.level * 100));
                CtrlToggleSwitchDown?.setValue(Device.downLight.isOn);
                // Control values are set before updateUI, so the refresh shows the new device
                // state.
                this.updateUI();
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "update.", e);
            }
        }

        /// <summary>
        /// Writes the cover type and lets each control initialize its own UI with the same label
        /// used in the constructor. All of this runs in one batch.
        /// </summary>
        public void updateUIInitialize()
        {
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "updateUIInitialize: " + DeviceSettings.iconClose + " " + DeviceSettings.uiClose);
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "updateUIInitialize: " + DeviceSettings.iconOpen + " " + DeviceSettings.uiOpen);
            using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)Owner.Properties["CoverType"]).Value = DeviceSettings.coverType;
                this.CtrlEnableDisable?.initializeUI();
                this.CtrlPinCode?.initializeUI();
                this.CtrlToggle?.initializeUI();
                this.CtrlSlider?.initializeUI("Speed");
                this.CtrlSwitch?.initializeUI("Direction");
                this.CtrlSwitchBreeze?.initializeUI("Breeze");
                this.CtrlSliderBreeze?.initializeUI("Breeze speed");
                this.CtrlToggleSlider?.initializeUI("Light level");
                this.CtrlToggleSwitch?.initializeUI("Light level");
                this.CtrlToggleSliderUp?.initializeUI("Open Light level");
                this.CtrlToggleSwitchUp?.initializeUI("Open Light level");
                this.CtrlToggleSliderDown?.initializeUI("Close Light level");
                this.CtrlToggleSwitchDown?.initializeUI("Close Light level");
                CtrlSwitchOscillate?.initializeUI("Oscillate");
                CtrlDropDown?.initializeUI("Sleep timer");
                CtrlDropDownPreset?.initializeUI("Presets");
            }
            // Set after the batch, so later updateUI calls skip the lazy initialization.
            this.Owner.isInitialized = true;
        }

        public void updateUI()
        {
            try
            {
                this.onConsole?.Invoke(string.Format("{0}" + "-{1} base:{2} init:{3} lic:{4} enable:{5} value:{6}", "CPLLCSDKDeviceFan",
                    Device.Name, Owner.Base._hasError, Owner.initializing, Owner.isLicensed, Owner.isEnabled, Device.isOn));
                // Does nothing while the base reports an error, while the owner is still
                // initializing or while the owner is unlicensed.
                if (Owner.Base._hasError || Owner.initializing || !Owner.isLicensed) { return; }
                // Initializes the UI on first use if Link's call did not already set
                // isInitialized.
                if (!Owner.isInitialized) { updateUIInitialize(); }
                this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "updateUI." + DeviceSettings.uiCloseFeedback + " " + DeviceSettings.uiOpenFeedback);
                // All present controls except enable/disable and screen refresh inside one batch,
                // so their property changes go out together.
                using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    this.CtrlPinCode?.updateUI(true, true);
                    this.CtrlToggle?.updateUI(true, true);
                    this.CtrlSlider?.updateUI(true, true);
                    this.CtrlSwitch?.updateUI(true, true);
                    this.CtrlSwitchBreeze?.updateUI(true, true);
                    this.CtrlSliderBreeze?.updateUI(true, true);
                    this.CtrlToggleSlider?.updateUI(true, true);
                    this.CtrlToggleSwitch?.updateUI(true, true);
                    this.CtrlToggleSliderUp?.updateUI(true, true);
                    this.CtrlToggleSwitchUp?.updateUI(true, true);
                    this.CtrlToggleSliderDown?.updateUI(true, true);
                    this.CtrlToggleSwitchDown?.updateUI(true, true);
                    CtrlSwitchOscillate?.updateUI(true, true);
                    this.CtrlDropDown?.updateUI(true, true);
                    this.CtrlDropDownPreset?.updateUI(true, true);
                }
            }
            catch (Exception e)
            {
                onException?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "updateUI.", e);
            }
        }

        /// <summary>
        /// Forwards the enable/disable control's state to enableDisableUI, which swaps between the
        /// full page and the empty page.
        /// </summary>
        private void ctrlEnableDisableValueChanged(bool state)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1}_ctrlEnableDisableValueChanged.{2}", "CPLLCSDKDeviceFan", Device.Name, state));
            this.enableDisableUI(state);
        }

        /// <summary>
        /// Refreshes hasPin from the pin control, then resets the toggle's UI.
        /// </summary>
        private void ctrlPinCodeLocked()
        {
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "ctrlPinCodeLocked.");
            DeviceSettings.hasPin = this.CtrlPinCode.hasPinCode;
            // When neither close nor open is configured, locking forces the toggle's Value to
            // true; unlocking below sets it to false.
            if (!DeviceSettings.hasClose && !DeviceSettings.hasOpen) { CtrlToggle.Value = true; }
            CtrlToggle?.resetUi();
        }

        private void ctrlPinCodeUnLocked()
        {
            // Writes the toggle's current label into Set before updating hasPin and the toggle's
            // Value, then resets the toggle's UI.
            this.onConsole?.Invoke("CPLLCSDKDeviceFan" + "-" + Device.Name + "_"  + "ctrlPinCodeUnLocked.");
            ((SOLNOTECProperty<string>)Owner.Properties["Set"]).Value = CtrlToggle.getLabel();
            DeviceSettings.hasPin = this.CtrlPinCode.hasPinCode;
            if (!DeviceSettings.hasClose && !DeviceSettings.hasOpen) { CtrlToggle.Value = false; }
            CtrlToggle.resetUi();
        }
        /// <summary>
        /// Each press of the toggle calls timerExtend on the pin code control, if there is one.
        /// </summary>
        private void ctrlToggleButtonPressed()
        {
            this.CtrlPinCode?.timerExtend();
        }

        /// <summary>
        /// Receives the toggle's state pair. The first value goes to Status and the second to both
        /// Get and Set, in one batch.
        /// </summary>
        private void ctrlToggleValueHandler(string valueClose, string valueOpen)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} isDevice:{2}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isDevice));
            using (Owner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)Owner.Properties["Status"]).Value = valueClose;
                ((SOLNOTECProperty<string>)Owner.Properties["Get"]).Value = valueOpen;
                ((SOLNOTECProperty<string>)Owner.Properties["Set"]).Value = valueOpen;
            }
        }

        /// <summary>
        /// This and each handler below logs the change, then forwards it to the device only when
        /// isDevice is set. Otherwise the UI change goes no further. Here true calls setOn and
        /// false calls setOff.
        /// </summary>
        private void ctrlToggleValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2} isDevice:{3}", "CPLLCSDKDeviceFan", Device.Name, value, DeviceSettings.isDevice));
            if (!DeviceSettings.isDevice) { return; }
            if (value)
            {
                Device.setOn();
            }
            else
            {
                Device.setOff();
            }
        }

        /// <summary>
        /// Passes the slider's long value, already limited by setRange in establishProperties,
        /// straight to setFanSpeed.
        /// </summary>
        private void ctrlSliderValueChanged(long value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2} isDevice:{3}", "CPLLCSDKDeviceFan", Device.Name, value, DeviceSettings.isDevice));
            if (!DeviceSettings.isDevice) { return; }
            Device.setFanSpeed(value);
        }

        /// <summary>
        /// Passes the switch state unchanged: true is the "Reverse" label from the constructor.
        /// </summary>
        private void ctrlSwitchValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} isDevice:{2} value:{3}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isDevice, value));
            if (!DeviceSettings.isDevice) { return; }
            Device.setFanDirection(value);
        }
        /// <summary>
        /// Passes the breeze switch state to setFanBreeze.
        /// </summary>
        private void ctrlBreezeSwitchValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} isDevice:{2} value:{3}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isDevice, value));
            if (!DeviceSettings.isDevice) { return; }
            Device.setFanBreeze(value);
        }


        /// <summary>
        /// Passes the breeze speed slider value, limited by its range, to setFanBreezeSpeed.
        /// </summary>
        private void ctrlBreezeSliderValueChanged(long value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2} isDevice:{3}", "CPLLCSDKDeviceFan", Device.Name, value, DeviceSettings.isDevice));
            if (!DeviceSettings.isDevice) { return; }
            Device.setFanBreezeSpeed(value);
        }
        /// <summary>
        /// Any non-zero level turns the main light on first, and zero turns it off. The level is
        /// then set in either case as value / 100.0; for example 30 turns the light on and sets
        /// 0.3, while 0 turns it off and sets 0.0.
        /// </summary>
        private void ctrlLightSliderValueChanged(long value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2}", "CPLLCSDKDeviceFan",
                Device.Name, value));
            if (!DeviceSettings.isDevice) { return; }
            if (value != 0)
            {
                Device.setLightOn(Device.light);
            }
            else
            {
                Device.setLightOff(Device.light);
            }
            Device.setLightLevel(Device.light, value / 100.0);
        }

        /// <summary>
        /// On/off only, for a main light without a level. No level is sent.
        /// </summary>
        private void ctrlLightSwitchValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2}", "CPLLCSDKDeviceFan",
                Device.Name, value));
            if (!DeviceSettings.isDevice) { return; }
            if (value)
            {
                Device.setLightOn(Device.light);
            }
            else
            {
                Device.setLightOff(Device.light);
            }
        }
        /// <summary>
        /// Same on/off-then-level sequence as the main light slider, applied to the open light. For
        /// example, 75 turns it on and sets 0.75.
        /// </summary>
        private void ctrlLightSliderOpenValueChanged(long value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2}", "CPLLCSDKDeviceFan", Device.Name, value));
            if (!DeviceSettings.isDevice) { return; }
            if (value != 0)
            {
                Device.setLightOn(Device.upLight);
            }
            else
            {
                Device.setLightOff(Device.upLight);
            }
            Device.setLightLevel(Device.upLight, value / 100.0);
        }

        /// <summary>
        /// On/off only, for an open light without a level.
        /// </summary>
        private void ctrlLightSwitchOpenValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2}", "CPLLCSDKDeviceFan", Device.Name, value));
            if (!DeviceSettings.isDevice) { return; }
            if (value)
            {
                Device.setLightOn(Device.upLight);
            }
            else
            {
                Device.setLightOff(Device.upLight);
            }
        }
        /// <summary>
        /// Same on/off-then-level sequence, applied to the close light. For example, 5 turns it on
        /// and sets 0.05.
        /// </summary>
        private void ctrlLightSliderCloseValueChanged(long value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2}", "CPLLCSDKDeviceFan", Device.Name, value));
            if (!DeviceSettings.isDevice) { return; }
            if (value != 0)
            {
                Device.setLightOn(Device.downLight);
            }
            else
            {
                Device.setLightOff(Device.downLight);
            }
            Device.setLightLevel(Device.downLight, value / 100.0);
        }

        /// <summary>
        /// On/off only, for a close light without a level.
        /// </summary>
        private void ctrlLightSwitchCloseValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} value:{2}", "CPLLCSDKDeviceFan", Device.Name, value));
            if (!DeviceSettings.isDevice) { return; }
            if (value)
            {
                Device.setLightOn(Device.downLight);
            }
            else
            {
                Device.setLightOff(Device.downLight);
            }
        }
        /// <summary>
        /// Passes the oscillate switch state to setFanOscillate.
        /// </summary>
        private void ctrlOscillateSwitchValueChanged(bool value)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} isDevice:{2} value:{3}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isDevice, value));
            if (!DeviceSettings.isDevice) { return; }
            Device.setFanOscillate(value);
        }

        /// <summary>
        /// Converts the chosen label back to seconds, for example "1h" gives 3600. An unknown label
        /// gives 0, and null is replaced by an empty string first because Dictionary.TryGetValue
        /// throws on a null key.
        /// </summary>
        private void ctrlTimerValueChanged(string timerMode)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} isDevice:{2} value:{3}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isDevice, timerMode));
            if (!DeviceSettings.isDevice) { return; }
            long timeOut;
            Device.setFanSleepTimer(_fanSleepTimerSeconds.TryGetValue(timerMode ?? string.Empty, out timeOut) ? timeOut : 0);
        }

        /// <summary>
        /// Passes the chosen preset name unchanged to setFanPreset. The names come from
        /// Device.presets, set in establishProperties.
        /// </summary>
        private void ctrlPresetValueChanged(string presetMode)
        {
            this.onConsole?.Invoke(string.Format("{0}" + "-{1} isDevice:{2} value:{3}", "CPLLCSDKDeviceFan", Device.Name, DeviceSettings.isDevice, presetMode));
            if (!DeviceSettings.isDevice) { return; }
            Device.setFanPreset(presetMode);
        }
    }
}
