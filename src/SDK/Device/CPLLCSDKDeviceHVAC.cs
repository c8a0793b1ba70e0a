/*
 * Drives an HVAC device by building a set of UI extensions (screen, pin code, HVAC and an optional
 * enable/disable switch) that share one owner, device and settings object. Each lifecycle call
 * (attributes, properties, actions, events, UI updates) is forwarded to those extensions, and the
 * enabled or disabled UI markup is written back into the owner's property dictionary. Relay
 * actions switch outputs from a relay list, and per-relay timers in HVACZoneTimer, guarded by a
 * lock, turn a relay off later. The handlers must be assigned before Link, properties must be
 * established before anything writes them, and setRelays must run before establishActions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceHVAC : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        ///     Console action for diagnostics.
        /// </summary>
        private Action<string> _onConsole;
        /// <summary>
        ///     Console action for diagnostics, only executed when in developer mode.
        /// </summary>
        public Action<string> onConsole
        {
            // Logging stays on while there is no owner yet (the null check falls back to true),
            // and after that only while the owner reports isTesting.
            get => (HVACOwner?.isTesting ?? true) ? _onConsole : null;
            set
            {
                _onConsole = value;
            }
        }

        /// <summary>
        /// Link adds this delegate's current value to each extension, so a handler assigned after
        /// Link does not reach them.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Lets the caller register extra attributes between beginExtension and endExtension in
        /// establishAttributes.
        /// </summary>
        public Action addAttributes;

        internal CPLLCHVACDevice HVACDevice { get; set; }
        internal ICPLLCOwner HVACOwner { get; set; }
        internal CPLLCSDKDeviceSettings HVACSettings { get; set; }

        private CPLLCSDKExtensionUIScreen HVACUIScreen { get; set; }
        private CPLLCSDKExtensionUIPrompts HVACUIPrompts { get; set; }
        private CPLLCSDKExtensionUIEnableDisable HVACUIEnableDisable { get; set; }
        private CPLLCSDKExtensionUIPinCode HVACUIPinCode { get; set; }
        private CPLLCSDKExtensionUIHVAC HVACUiExtensionHvac { get; set; }
        private List<SOLNOTECRelayDevice> HVACRelays { get; set; } = new List<SOLNOTECRelayDevice>();
        /// <summary>
        /// Keyed by a relay's position in HVACRelays, so each relay has at most one pending
        /// switch-off timer.
        /// </summary>
        private readonly Dictionary<int, SOLNOTECTimer> HVACZoneTimer = new Dictionary<int, SOLNOTECTimer>();

        /// <summary>
        /// HVAC Constructor
        /// </summary>
        public CPLLCSDKDeviceHVAC(ICPLLCOwner owner, CPLLCHVACDevice device)
        {
            // Every extension receives the same owner, device and settings. The enable/disable
            // extension is created only when the settings ask for it, so every later use of it is
            // null-conditional.
            try
            {
                HVACDevice = device;
                HVACOwner = owner;
                HVACSettings = owner.Settings;

                if (HVACSettings.hasEnableDisable)
                {
                    HVACUIEnableDisable = new CPLLCSDKExtensionUIEnableDisable(HVACOwner, device.Name, 0);
                }

                HVACUIScreen = new CPLLCSDKExtensionUIScreen(HVACOwner, HVACDevice, HVACSettings, 10);
                HVACUIPinCode = new CPLLCSDKExtensionUIPinCode(HVACOwner, HVACDevice, HVACSettings, 20);
                HVACUiExtensionHvac = new CPLLCSDKExtensionUIHVAC(HVACOwner, HVACDevice, HVACSettings, 100, false);
            }
            catch (Exception ec)
            {
                // No handler can be attached before construction finishes, so a failure here is
                // rethrown to the caller instead of being swallowed.
                if (onException == null) throw;
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - Ctor", ec);
            }
        }

        public void Dispose()
        {
            HVACUIEnableDisable?.Dispose();
            HVACUIScreen?.Dispose();
            HVACUIPrompts?.Dispose();
            HVACUIPinCode?.Dispose();
            HVACUiExtensionHvac?.Dispose();
            // Timers are disposed under the same lock setRelayOn uses, so a relay cannot be armed
            // while the dictionary is being cleared.
            lock (HVACZoneTimer)
            {
                foreach (var timer in HVACZoneTimer.Values)
                {
                    timer.Dispose();
                }
                HVACZoneTimer.Clear();
            }
        }

        public void Link()
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}HVAC>Link> ({1}/{2}/{3}", new object[]
                {
                    "\n",
                    this.HVACDevice.Name,
                    this.HVACSettings.isTesting,
                    this.HVACUIEnableDisable
                }));

                // The extensions get the raw _onConsole field, not the gated getter, so their
                // logging does not follow the owner's isTesting flag.
                if (HVACUIEnableDisable != null)
                {
                    HVACUIEnableDisable.onConsole = _onConsole;
                    HVACUIEnableDisable.onException += onException;

                    HVACUIEnableDisable.onValueChanged += onHVACUIEnableDisableValueChanged;
                }
                else
                {
                    // Without an enable/disable extension the UI is shown as enabled right away.
                    // The property entries written by enableDisableUI must therefore already exist
                    // in the owner's dictionary.
                    enableDisableUI(true);
                }

                HVACUIScreen.onConsole = _onConsole;
                HVACUIScreen.onException += onException;

                HVACUIPinCode.onConsole = _onConsole;
                HVACUIPinCode.onException += onException;
                // The pin-code extension is linked before its lock events are subscribed. The HVAC
                // extension gets its button and state handlers first and is linked last.
                HVACUIPinCode.Link(HVACSettings.isTesting);
                HVACUIPinCode.onPinLocked += onHVACUIPinCodePinLocked;
                HVACUIPinCode.onPinUnLocked += onHVACUIPinCodePinUnlocked;

                HVACUiExtensionHvac.onConsole = _onConsole;
                HVACUiExtensionHvac.onException += onException;
                HVACUiExtensionHvac.onButtonPressed += onHVACUIButtonPressed;
                HVACUiExtensionHvac.onStateChanged += onHVACUIStateChanged;
                HVACUiExtensionHvac.Link(HVACSettings.isTesting);
            }
            catch (Exception ec)
            {
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - Link", ec);
            }
        }

        /// <summary>
        /// Set the property for licensed.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            ((SOLNOTECProperty<bool>)this.HVACOwner.Properties[DevicePropIsLicensed]).Value = state;
        }
        #region Create Attributes

        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("{0}HVAC>establishAttributes> ({1}/{2}/{3}", "\n", this.HVACDevice.Name, this.HVACOwner.isTesting, this.HVACSettings.hasUi));

                // Begins an extension block with the default UI suppressed. Each extension then
                // adds its attributes, the addAttributes hook adds any extras, and endExtension
                // applies them through func.
                HVACOwner.beginExtension(suppressDefaultUi: true);

                this.HVACUIScreen.establishAttributes();
                this.HVACUIPinCode.establishAttributes();
                this.HVACUiExtensionHvac.establishAttributes();
                HVACUIEnableDisable?.establishAttributes();

                addAttributes?.Invoke();

                HVACOwner.endExtension(func);
            }
            catch (Exception ec)
            {
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - Establish Attributes", ec);
            }
        }

        #endregion
        #region Retrieve Attributes

        /// <summary>
        /// Called when required to get the current values from our device.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - Retrieve Attributes", this.HVACDevice.Name));

            // Pin-code values are read first so hasPin is current. Comparing with true turns a
            // missing extension into false.
            this.HVACUIPinCode?.retrieveAttributes();
            HVACSettings.hasPin = HVACUIPinCode?.hasPinCode == true;

            this.HVACUIScreen?.retrieveAttributes();
            this.HVACUiExtensionHvac.retrieveAttributes();
            this.HVACUIEnableDisable?.retrieveAttributes();

            // The stored enable state is pushed to the dashboard UI. Without the extension the UI
            // stays as Link left it.
            if (HVACUIEnableDisable != null)
            {
                enableDisableUI(HVACUIEnableDisable.State);
            }
        }

        #endregion
        #region Create Properties

        /// <summary>
        /// Implement of ICPLLCDevice
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke(String.Format("Device HVAC> {0} - Establish Properties", HVACDevice.Name));

                // The base UI and main properties are created before the licensed flag and the
                // extension properties. Later methods cast these entries by name.
                HVACOwner.Base.establishPropertiesUI();

                HVACOwner.Base.establishPropertiesMain();

                // The licensed flag starts as true, and licenseStateChanged overwrites it later.
                // That cast requires this entry to exist, so this method must run first.
                this.HVACOwner.Properties[DevicePropIsLicensed] = new SOLNOTECProperty<bool>(HVACOwner, DevicePropIsLicensed)
                {
                    Value = true
                };

                HVACUIEnableDisable?.establishProperties();
                HVACUIPinCode?.establishProperties();
                HVACUiExtensionHvac?.establishProperties();
            }
            catch (Exception ec)
            {
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - Establish Properties", ec);
            }
        }

        #endregion
        #region Create Actions

        /// <summary>
        /// Implement of ICPLLCDevice
        /// </summary>
        public void establishActions()
        {

            onConsole?.Invoke(String.Format("Device HVAC> {0} - Establish Actions", HVACDevice.Name));

            HVACUIEnableDisable?.establishActions();
            HVACUIPinCode?.establishActions();
            HVACUiExtensionHvac?.establishActions();

            // Relay actions are rebuilt from the relay list current at this moment, so setRelays
            // must be called beforehand.
            createActionsRelayDevice();
        }
        public void setRelays(IEnumerable<SOLNOTECRelayDevice> relays)
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - setRelays", this.HVACDevice.Name));
            // A null argument yields an empty list, and null entries are dropped. For example [A,
            // null, B] becomes [A, B], so output numbers follow the filtered order.
            HVACRelays = ((relays != null) ? relays.Where(r => r != null).ToList<SOLNOTECRelayDevice>() : null) ?? new List<SOLNOTECRelayDevice>();
        }
        private void createActionsRelayDevice()
        {
            onConsole?.Invoke(string.Format("{0}Relay> ({1}/{2}", new object[]
            {
                "\n",
                this.HVACDevice.Name,
                this.HVACRelays.Count
            }));
            // Existing relay actions and the relay list property are removed first, so a rebuild
            // does not keep stale entries. They stay removed if the early return below is taken.
            SOLNOTECAction.Remove(HVACOwner, ActionRelaysName);
            SOLNOTECAction.Remove(HVACOwner, ActionRelaysOnName);
            SOLNOTECAction.Remove(HVACOwner, ActionRelaySingleName);
            if (this.HVACOwner.Properties.ContainsKey(DevicePropRelaysName))
            {
                this.HVACOwner.Properties[DevicePropRelaysName].Remove();
                this.HVACOwner.Properties.Remove(DevicePropRelaysName);
            }
            if (this.HVACRelays.Count == 0 || !this.HVACSettings.hasActions)
            {
                return;
            }
            List<DriverEntityAvailableValue> list = new List<DriverEntityAvailableValue>();
            // Builds one available value per relay, labelled with a 1-based output number: the
            // relay at index 0 becomes "Output 1".
            for (int i = 0; i < this.HVACRelays.Count; i++)
            {
                list.Add(CPLLCIO.CreateAvailableValue(string.Format("Output {0}", i + 1), this.HVACRelays[i].Name));
            }
            this.HVACOwner.Properties[DevicePropRelaysName] = new SOLNOTECProperty<IEnumerable<DriverEntityAvailableValue>>(HVACOwner, DevicePropRelaysName)
            {
                Value = list
            };
            // The two all-relay actions ignore the selected relay. Since they have no duration
            // parameter, they receive the fixed value 5.0, which the first one passes to setFb on
            // every relay.
            createActionsRelayDevice(ActionRelaysName, "Turn On/Off all the relays", false, delegate (SOLNOTECRelayDevice r, double v)
            {
                HVACRelays.ForEach(relay => relay.setFb(v));
            });
            createActionsRelayDevice(ActionRelaysOnName, "Turn On all the relays based upon duration", false, delegate (SOLNOTECRelayDevice r, double v)
            {
                HVACRelays.ForEach(relay => relay.setOn());
            });
            // Only this action asks for a duration and acts on the chosen relay alone, through
            // setRelayOn.
            createActionsRelayDevice(ActionRelaySingleName, "Turn on a specific relay. Turns off the rest.", true, delegate (SOLNOTECRelayDevice r, double v)
            {
                setRelayOn(r, v);
            });
        }
        private void createActionsRelayDevice(string actionName, string actionDescription, bool hasDelay, Action<SOLNOTECRelayDevice, double> assignRelay)
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - Relay> {1}", this.HVACDevice.Name, actionName));
            SOLNOTECAction action = new SOLNOTECAction(this.HVACOwner, actionName, actionDescription);
            // The Output parameter refers to DevicePropRelaysName, the property holding the output
            // list built by the caller.
            action.AddParameter<string>("Output", null, null, DevicePropRelaysName, false, false, null, null);
            if (hasDelay)
            {
                action.AddParameter<double>("Duration", null, null, null, false, false, null, null);
            }
            action.Create(true, false);
            action.onExecuted += delegate (string instance, IDictionary<string, DriverEntityValue> p)
            {
                // Takes the last space-separated token of the chosen output as a 1-based number.
                // For example "Output 3" gives index 2 into HVACRelays, so the list must not
                // change between building and running the action.
                int index = int.Parse(p["Output"].GetValue<string>().Split(' ').Last()) - 1;
                // Without a duration parameter the delegate always receives 5.0.
                double time = hasDelay ? SOLNOTECAction.getDouble(p, "Duration") : 5.0;
                assignRelay(this.HVACRelays[index], time);
            };
            // Stored by name, replacing any earlier action with that name.
            this.HVACOwner.Actions[actionName] = action;
        }
        private void setRelayOn(SOLNOTECRelayDevice device, double duration)
        {
            onConsole?.Invoke(string.Format("{0}HVAC>establishEvents> ({1}/{2}/{3}", new object[]
            {
                "\n",
                this.HVACDevice.Name,
                device.Name,
                duration
            }));
            // A zero or negative duration leaves every relay as it is.
            if (duration <= 0.0)
            {
                return;
            }
            // The relay's list position is the timer key, so a repeated call for the same relay
            // replaces its pending timer instead of adding one.
            int index = this.HVACRelays.IndexOf(device);
            lock (HVACZoneTimer)
            {
                SOLNOTECTimer timer;
                if (HVACZoneTimer.TryGetValue(index, out timer))
                {
                    timer.Dispose();
                }
                // Exclusive switching: every other relay is turned off before this one is turned
                // on. Timers already set for other relays are left running and only call setOff.
                HVACRelays.Where(r => r != device).ToList().ForEach(r => r.setOff());
                device.setOn();
                // For example, duration 10 on the relay at index 1 turns that relay off once the
                // timer fires after 10 units, unless another call for index 1 disposes the timer
                // first.
                HVACZoneTimer[index] = new SOLNOTECTimer(delegate
                {
                    device.setOff();
                }, duration, false, false);
            }
        }

        #endregion
        #region Create Events

        /// <summary>
        /// Implement of ICPLLCDevice
        /// </summary>
        public void establishEvents()
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - Events", HVACDevice.Name));

            // Enable/disable and pin-code events are always set up. HVAC events are set up only
            // when the settings allow events.
            HVACUIEnableDisable?.establishEvents();
            HVACUIPinCode?.establishEvents();

            if (!HVACSettings.hasEvents)
            {
                return;
            }

            HVACUiExtensionHvac?.establishEvents();
        }

        #endregion
        #region Performs necessary operations when device activates the drivers extension functionality.

        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke(string.Format("Device HVAC> {0} - handleInitialization", HVACDevice.Name));
            }
            catch (Exception ec)
            {
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - handleInitialization", ec);
            }
        }
        #endregion
        #region Interactive UI

        /// <summary>
        /// Enables or disables the UI on the main device driver.
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - enableDisableUI", HVACDevice.Name));
            // Enabled shows the full UI with an empty mini UI and the HVAC extension's feedback as
            // both constraints. Disabled shows an empty page, the "Tap to Enable" hint and "0,255"
            // for both constraints.
            String interactiveUI = state ? uiHVAC() : uiHVACDisable();
            String miniUi = state ? string.Empty : "Tap to Enable";
            String constraintSlider = state ? HVACUiExtensionHvac.getFB() : "0,255";
            String constraintWheel = constraintSlider;

            // The four properties are written in one batched update, so the dashboard receives
            // them together.
            using (HVACOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropInteractiveUi]).Value = interactiveUI;
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropMiniUi]).Value = miniUi;
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropConstraintsSlider]).Value = constraintSlider;
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropConstraintsWheel]).Value = constraintWheel;
            }

            onConsole?.Invoke("Device HVAC MainUI> " + interactiveUI + " - Device State");
        }

        /// <summary>
        /// User Interface for when the device is enabled.
        /// </summary>

        private String uiHVAC()
        {
            onConsole?.Invoke(String.Format("{0}HVAC>uiHVAC> ({1}/{2}/{3}/{4}/{5}/{6}", new object[]
            {
                "\n",
                HVACDevice.Name,
                HVACSettings.hasHome,
                HVACSettings.hasRoom,
                HVACSettings.hasClick,
                HVACSettings.hasTileOnly,
                HVACSettings.hasPin
            }));
            // The pieces are joined in page order: header, page start, pin-code UI, then a control
            // group holding the HVAC UI, page end and footer. String.Concat treats a null piece as
            // empty, so a missing extension adds nothing.
            return String.Concat(
                // Add header
                CPLLCSDKUIX.uiHeader(HVACSettings.hasHome, HVACSettings.hasRoom, HVACSettings.hasClick, HVACSettings.hasTileOnly, HVACSettings.hasPin),
                // Create the sub page.
                CPLLCSDKUIX.uiPageBegin($"{HVACDevice.Name}"),

                this.HVACUIPinCode?.createUI(15),
                CPLLCSDKUIX.uiControlGroupBegin("", 12),
                    this.HVACUiExtensionHvac?.createUI(15),
                CPLLCSDKUIX.uiControlGroupEnd(12),
                // Finish up the UI
                CPLLCSDKUIX.uiPageEnd(),
                CPLLCSDKUIX.uiFooter());
        }
        /// <summary>
        /// The disabled page passes only the home and room flags to the header and has no controls
        /// between its start and end.
        /// </summary>
        private String uiHVACDisable()
        {
            onConsole?.Invoke(String.Format("Device HVAC> {0} - uiHVACDisable", HVACDevice.Name));
            return String.Concat(
                CPLLCSDKUIX.uiHeader(HVACSettings.hasHome, HVACSettings.hasRoom),
                CPLLCSDKUIX.uiPageBegin($"{HVACDevice.Name}"),
                CPLLCSDKUIX.uiPageEnd(),
                CPLLCSDKUIX.uiFooter());
        }
        #endregion
        #region Update the UI and Attributes on the dashboard.

        public void update()
        {
            try
            {
                onConsole?.Invoke(String.Format("{0}HVAC>update> ({1}/{2}", "\n", this.HVACDevice.Name, this.HVACDevice.isOn));
                // Exceptions from updateUI are caught there, so this outer handler mostly guards
                // the logging line.
                updateUI();
            }
            catch (Exception ec)
            {
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - update", ec);
            }
        }

        public void updateUIInitialize()
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - updateUIInitialize", HVACDevice.Name));
            // Cover type and the extensions' first UI values are written in one batch. Setting
            // isInitialized afterwards makes updateUI run this only once.
            using (HVACOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropCoverType]).Value = HVACSettings.coverType;

                HVACUIEnableDisable?.initializeUI();
                HVACUIPinCode?.initializeUI();
                HVACUiExtensionHvac?.initializeUI();
            }

            HVACOwner.isInitialized = true;
        }
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke(String.Format("{0}HVAC>updateUI> ({1}/{2}/{3}/{4}/{5}/{6}", new object[]
                {
                    "\n",
                    HVACDevice.Name,
                    HVACOwner.Base._hasError,
                    HVACOwner.initializing,
                    HVACOwner.isLicensed,
                    HVACOwner.isEnabled,
                    HVACDevice.isOn
                }));
                // No UI work is done while the base reports an error, while the owner is still
                // initializing, or while it is unlicensed.
                if (HVACOwner.Base._hasError || HVACOwner.initializing || !HVACOwner.isLicensed)
                {
                    return;
                }
                if (!HVACOwner.isInitialized)
                {
                    updateUIInitialize();
                }

                onConsole?.Invoke(String.Format("Device HVAC> {0} - updateUI", HVACDevice.Name));
                // When the settings mark this as a device, the HVAC extension refreshes its device
                // values before the UI is pushed.
                if (HVACSettings.isDevice)
                {
                    HVACUiExtensionHvac?.updateDeviceValues();
                }

                // Pin-code and HVAC UI updates are batched into a single property change.
                using (HVACOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    this.HVACUIPinCode?.updateUI(true, true);
                    this.HVACUiExtensionHvac?.updateUI(true, true);
                }
            }
            catch (Exception ec)
            {
                onException?.Invoke("Device HVAC> " + HVACDevice.Name + " - updateUI", ec);
            }
        }

        #endregion
        #region Internal and External Events

        private void onHVACUIEnableDisableValueChanged(bool b)
        {
            onConsole?.Invoke(String.Format("{0}HVAC>onHVACUIEnableDisableValueChanged> ({1}/{2})", "\n", HVACDevice.Name, b));

            enableDisableUI(b);
        }

        private void onHVACUIPinCodePinLocked()
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - onHVACUIPinCodePinLocked", HVACDevice.Name));

            // hasPin is mirrored from the extension so the next header built by uiHVAC reflects
            // the lock state.
            HVACSettings.hasPin = HVACUIPinCode.hasPinCode;
        }
        private void onHVACUIPinCodePinUnlocked()
        {
            onConsole?.Invoke(string.Format("Device HVAC> {0} - onHVACUIPinCodePinUnlocked", HVACDevice.Name));

            ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropConstraintsWheel]).Value = HVACUiExtensionHvac.getLabel();
            HVACSettings.hasPin = HVACUIPinCode.hasPinCode;
        }
        private void onHVACUIButtonPressed()
        {
            // Each HVAC button press calls timerExtend on the pin-code extension, if one exists.
            HVACUIPinCode?.timerExtend();
        }

        private void onHVACUIStateChanged(string state, string label)
        {
            onConsole?.Invoke(string.Format("{0}HVAC>onHVACUIStateChanged> ({1}:{2}", "\n", HVACDevice.Name, HVACSettings.isDevice));
            // The state goes to the mini UI state, and the same label is written to both the
            // slider and the wheel constraints in one batch.
            using (HVACOwner.Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropMiniUiState]).Value = state;
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropConstraintsSlider]).Value = label;
                ((SOLNOTECProperty<string>)HVACOwner.Properties[DevicePropConstraintsWheel]).Value = label;
            }
        }

        #endregion
    }
}
