/*
 * Wraps a tri-state (open / close / stop) device definition and builds a set of UI extension
 * objects around it: enable/disable, screen, pin code, tri-state buttons and an optional drop-down
 * selector. The constructor creates the extensions from the owner's settings. Link then routes
 * their console, exception and value events back into this class. The establish methods register
 * attributes, properties, actions and events through the owner in begin/end groups, and the update
 * methods push state into the owner's string-keyed Properties inside batched updates. Button, stop
 * and tilt events become calls on the definition, and the pin extension's lock state is copied
 * back into the shared settings as hasPin.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.Support;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.BaseClass;
using static Crestron.DeviceDrivers.SDK.EntityModel.BaseDevice;
using static Crestron.DeviceDrivers.SDK.EntityModel.DelegateDataDrivenConfigurationController;



namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Tri-state (open / close / stop) device module with its UI extensions
    /// </summary>
    public class CPLLCSDKDeviceTriState : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        /// <summary>
        /// Property used when working with Simpl#. Allows use of a Func within Simpl# to send text strings.
        /// This local console can be used to capture events from devices when running Testing = true
        /// The local console can be used on the Task Manager of the module to watch event messages
        /// </summary>
        private Action<String> m_OnConsole;

        /// <summary>
        /// The exception event is called by the device object on any error that should be captured by
        /// the application. Internal tasks all capture and return error messages back from the Error
        /// Handler Services. Any error captured will also trigger this event to allow for capturing
        /// of the error at the root device class
        /// </summary>
        public Action<String, Exception> onException;

        /// <summary>
        /// Action event called by interactions to allow the application to add attributes for creation
        /// in the attribute list. Actions will call this event when the attribute needs to be created
        /// sent to the application for package creation
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// Action event called by application to notify of changes to the device selector
        /// Returns the value being passed into the call
        /// </summary>
        public Action<String> onSelectorChanged;
        #region "Properties"

        /// <summary>
        /// Current BaseDefinition object cast to the correct object type
        /// </summary>
        internal SOLNOTECTriStateDevice _definition;

        /// <summary>
        /// Current Owner that is associated to the device. The owner will create a parent / child relationship
        /// to link multiple devices into the application. The owner holds all the cross communication for the 
        /// application logic
        /// </summary>
        internal ICPLLCOwner _owner;

        /// <summary>
        /// Current device settings taken from the owner
        /// </summary>
        internal CPLLCSDKDeviceSettings _settings;

        /// <summary>
        /// Extension object create UI screen and control elements
        /// </summary>
        private CPLLCSDKExtensionUIScreen extScreen;

        /// <summary>
        /// Extension object create UI enable / disable control elements
        /// </summary>
        private CPLLCSDKExtensionUIEnableDisable extEnableDisable;

        /// <summary>
        /// Extension object create UI pin object and relatd control elements
        /// </summary>
        private CPLLCSDKExtensionUIPinCode extPin;

        /// <summary>
        /// Extension object create UI control elements
        /// </summary>
        private CPLLCSDKExtensionUITriState extTriState;

        /// <summary>
        /// Extension object create UI control elements and manage selection of variable devices. Drop Down Object.
        /// </summary>
        private CPLLCSDKExtensionUIDropDown extDropDown;

        /// <summary>
        /// Unique latch to only allow one module instance to connect to the targeted divice
        /// </summary>
        private Boolean connected = false;

        /// <summary>
        /// Value of panel values for the UI.Update command during the update operation
        /// </summary>
        private long panelValue;

        private SOLNOTECTimer timerUpdateUI;
        #endregion

        /// <summary>
        /// Stores definition, owner and settings first, because every later step and the catch
        /// block read them. The extensions are then built from the settings. The integer passed to
        /// each extension constructor (0, 10, 20, 100, 110) is a fixed per-extension value.
        /// </summary>
        public CPLLCSDKDeviceTriState(ICPLLCOwner owner, SOLNOTECTriStateDevice device)
        {
            try
            {
                _definition = device;
                _owner = owner;
                _settings = owner.Settings;

                // The three buttons are built before extTriState because they are passed to its
                // constructor; only the stop button also takes the definition.
                var closeButton = CPLLCSDKUIX.closeButton(_settings);
                var openButton = CPLLCSDKUIX.openButton(_settings);
                var stopButton = CPLLCSDKUIX.stopButton(_definition, _settings);

                // Without this setting extEnableDisable stays null, and Link then calls
                // enableDisableUI(true) so the UI starts out enabled.
                if (_settings.hasEnableDisable)
                {
                    extEnableDisable = new CPLLCSDKExtensionUIEnableDisable(_owner, "Device Control", 0);
                }

                extScreen = new CPLLCSDKExtensionUIScreen(_owner, _definition, _settings, 10);
                extPin = new CPLLCSDKExtensionUIPinCode(_owner, _definition, _settings, 20);
                extTriState = new CPLLCSDKExtensionUITriState(_owner, _definition, _settings, 100, closeButton, openButton, stopButton);

                // The drop-down needs both a non-empty label and at least one choice. A null
                // choice list gives null > 0, which is false. When it is skipped, extDropDown
                // stays null and every later use goes through ?., so setSelector does nothing.
                if (!string.IsNullOrEmpty(_settings.selectorLabel))
                {
                    if (_settings.selectorChoices?.Count > 0)
                    {
                        extDropDown = new CPLLCSDKExtensionUIDropDown(_owner, _settings.selectorLabel, 110, _settings)
                        {
                            hasSequence = false,
                            hasSave = false,
                        };
                    }
                }
            }
            catch (Exception ex)
            {
                // Handlers can only be assigned after the constructor returns, so onException has
                // no subscriber when this runs. The exception is absorbed, and any extension that
                // was due to be created after the failing step stays null.
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + ".", ex);
            }
        }

        /// <summary>
        /// Outside testing the getter returns null, so every onConsole?.Invoke in this class
        /// becomes a no-op. A null owner counts as testing through ?? true. The setter always
        /// stores the value, whatever the testing state.
        /// </summary>
        public Action<String> onConsole
        {
            get
            {
                if (!(_owner?.isTesting ?? true))
                {
                    return null;
                }
                return m_OnConsole;
            }
            set
            {
                m_OnConsole = value;
            }
        }

        /// <summary>
        /// Disposes each extension that was created; null ones are skipped through ?..
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " Dispose");
            extEnableDisable?.Dispose();
            extScreen?.Dispose();
            extPin?.Dispose();
            extTriState?.Dispose();
            extDropDown?.Dispose();
        }

        /// <summary>
        /// Must run after construction and after onException is assigned. Because onException is a
        /// delegate field, += adds the handlers it holds at this moment, and handlers added to it
        /// later are not forwarded by the extensions. The extensions receive m_OnConsole, not the
        /// property, so they get the callback regardless of the testing state.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke($"CPLLCSDKDeviceTriState: {_definition.Name} Link InTesting {_settings.isTesting}, device.Status {_definition.isOn}");

                if (extEnableDisable != null)
                {
                    extEnableDisable.onConsole = m_OnConsole;
                    extEnableDisable.onException += onException;
                    extEnableDisable.onValueChanged += onEnableDisableChanged;
                }
                else
                {
                    // With no enable/disable extension there is no event that would ever enable
                    // the UI, so it is enabled here directly.
                    enableDisableUI(true);
                }

                // extScreen, extPin and extTriState are used without null checks, so this relies
                // on the constructor having created them.
                extScreen.onConsole = m_OnConsole;
                extScreen.onException += onException;

                extPin.onConsole = m_OnConsole;
                extPin.onException += onException;
                extPin.Link(_settings.isTesting);
                extPin.onPinLocked += onPinCodeLock;
                extPin.onPinUnLocked += onPinCodeUnlock;

                extTriState.onConsole = m_OnConsole;
                extTriState.onException += onException;
                // Both onButtonPressed (no arguments) and onValueChanged (Boolean) bind to
                // overloads of onButtonPress. The parameterless overload only extends the pin
                // timer; the Boolean overload drives open / close.
                extTriState.onButtonPressed += onButtonPress;
                extTriState.onStopPressed += onStopPress;
                extTriState.onStateChanged += onStateChanged;
                extTriState.onValueChanged += onButtonPress;
                extTriState.onTiltPressed += onTiltPress;
                // After linking, the extension is seeded with the device's current isOn value so
                // its first feedback matches the device.
                extTriState.Link(_settings.isTesting);
                extTriState.setValue(_definition.isOn);

                if (extDropDown != null)
                {
                    extDropDown.onConsole = m_OnConsole;
                    extDropDown.onException += onException;
                    // Uses = instead of +=, so this replaces any handler already set on the
                    // drop-down.
                    extDropDown.onValueChanged = onSelectorValueChanged;
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " Linking exception.", ex);
            }
        }

        /// <summary>
        /// Writes into the "License.isValid" property, which establishProperties creates. That
        /// method must therefore have run before this one.
        /// </summary>
        public void licenseStateChanged(Boolean state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceShade: {0} {1} licenseStateChanged: {2}", "licenseStateChanged", _definition.Name, state));
            ((SOLNOTECProperty<Boolean>)_owner.Properties["License.isValid"]).Value = state;
        }

        /// <summary>
        /// beginExtension and endExtension bracket the group. Each extension adds its attributes,
        /// then addAttributes lets the application add its own, and only then does endExtension
        /// apply everything through func. If any step throws, endExtension is skipped and the error
        /// is reported as a cancelled configuration.
        /// </summary>
        public void establishAttributes(ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceShade: {0} {1} CreateAttributes {2}", "CreateAttributes", _definition.Name, _owner.isTesting));

                _owner.beginExtension(true, false);
                extEnableDisable?.establishAttributes();
                extScreen?.establishAttributes();
                extPin?.establishAttributes();
                extTriState?.establishAttributes();
                extDropDown?.establishAttributes();
                addAttributes?.Invoke();
                _owner.endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " Configuration canceled.", ex);
            }
        }

        /// <summary>
        /// Base UI and main properties come first. Next the license flag is created, defaulting to
        /// true, then the extension properties follow. The screen extension contributes its actions
        /// here rather than properties. The drop-down's choices are set before it establishes its
        /// properties.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                _owner.Base.establishPropertiesUI();
                _owner.Base.establishPropertiesMain();
                _owner.Properties["License.isValid"] = new SOLNOTECProperty<Boolean>(_owner, "License.isValid") { Value = true };
                extEnableDisable?.establishProperties();
                extPin?.establishProperties();
                extScreen?.establishActions();
                extTriState?.establishProperties();
                extDropDown?.setAvailable(_settings.selectorChoices);
                extDropDown?.establishProperties();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " Creating Properties canceled.", ex);
            }
        }

        /// <summary>
        /// The pin attributes are read first and copied into _settings.hasPin, because
        /// enableDisableUI builds the header from that flag. For example, a stored pin code makes
        /// hasPin true, and the enabled header then includes the pin indicator. Without the
        /// enable/disable extension this method never calls enableDisableUI.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " RetrieveAttributes");

            extPin?.retrieveAttributes();
            _settings.hasPin = extPin?.hasPinCode ?? false;

            extScreen?.retrieveAttributes();

            // Called without ?., so this relies on extTriState existing.
            extTriState.retrieveAttributes();

            extEnableDisable?.retrieveAttributes();
            if (extEnableDisable != null)
            {
                enableDisableUI(extEnableDisable.State);
            }
        }

        /// <summary>
        /// Opens an action group with an empty name. The screen extension is not included here; its
        /// actions are registered in establishProperties.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " establishActions");
            _owner.beginActions(string.Empty);
            extEnableDisable?.establishActions();
            extPin?.establishActions();
            extTriState?.establishActions();
            extDropDown?.establishActions();
        }

        /// <summary>
        /// Only the enable/disable, pin and tri-state extensions register events; the screen and
        /// drop-down do not.
        /// </summary>
        public void establishEvents()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " establishEvents");
            _owner.beginEvents(string.Empty);
            extEnableDisable?.establishEvents();
            extPin?.establishEvents();
            extTriState?.establishEvents();
        }

        /// <summary>
        /// Only writes a console message while testing and does no other work.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " SmartObjectFeedback");
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " SmartObjectFeedback", ex);
            }
        }

        /// <summary>
        /// Enabled gives the full page markup, an empty screen value and the tri-state feedback.
        /// Disabled gives header-only markup, screen "dvPnlLoading" and empty feedback. All four
        /// properties are set inside one batched update that ends when the using block disposes it.
        /// UIValue and UICommand always receive the same string.
        /// </summary>
        public void enableDisableUI(Boolean state)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceTriState: {_definition.Name} enableDisableUI");

            var uiEnable = state ? getEnabled() : getDisabled();
            var uiScreen = state ? string.Empty : "dvPnlLoading";
            var uiTriState = state ? extTriState.getFB() : @"";

            using (((BaseDriverEntity)_owner.Base).PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<String>)_owner.Properties["isEnable"]).Value = uiEnable;
                ((SOLNOTECProperty<String>)_owner.Properties["isScreen"]).Value = uiScreen;
                ((SOLNOTECProperty<String>)_owner.Properties["UIValue"]).Value = uiTriState;
                ((SOLNOTECProperty<String>)_owner.Properties["UICommand"]).Value = uiTriState;
            }

            onConsole?.Invoke(@"   UIUpdate() """ + uiEnable + @""" for OpenClosedStop");
        }

        /// <summary>
        /// Builds the page by string concatenation. A null from extPin?.createUI or
        /// extDropDown?.createUI concatenates as an empty string, so missing extensions simply
        /// leave their section out.
        /// </summary>
        private String getEnabled()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " getEnabled");

            return
                CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom, _settings.hasClick, _settings.hasTileOnly, _settings.hasPin) +
                CPLLCSDKUIX.uiPageBegin("Title", true) +
                extPin?.createUI(15) +
                CPLLCSDKUIX.uiControlGroupBegin("Subtitle", 12) +
                extTriState?.createUI(15) +
                extDropDown?.createUI(15) +
                CPLLCSDKUIX.uiControlGroupEnd(12) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(@"");
        }

        /// <summary>
        /// The disabled page passes only the home and room flags to the header and has no controls
        /// between page begin and end.
        /// </summary>
        private String getDisabled()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " getDisabled");

            return
                CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom) +
                CPLLCSDKUIX.uiPageBegin("Title", true) +
                CPLLCSDKUIX.uiPageEnd() +
                CPLLCSDKUIX.uiFooter(@"");
        }

        public void setSelector(String value)
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " setSelector" + value);

            extDropDown?.setValue(value);
        }

        /// <summary>
        /// Re-reads isOn from the definition into the tri-state extension, then refreshes the UI,
        /// so definition changes show up only through this call.
        /// </summary>
        public void update()
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceShade: {0} {1} update(): {2}", "updateUI", _definition.Name, _definition.isOn));

                extTriState?.setValue(_definition.isOn);
                updateUI();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " update.", ex);
            }
        }

        /// <summary>
        /// Initialize the UI based on the icon set prior to updating the various UI elements
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " IconCoverClose UIClose " + _settings.iconClose + "  " + _settings.uiClose);
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " IconCoverOpen UIOpen " + _settings.iconOpen + "  " + _settings.uiOpen);

            // CoverType and every extension's initial UI are set in one batch. Afterwards
            // isInitialized is set, so updateUI performs this step only while that flag is false.
            using (((BaseDriverEntity)_owner.Base).PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<String>)_owner.Properties["CoverType"]).Value = _settings.coverType;

                extEnableDisable?.initializeUI();
                extTriState?.initializeUI();
                extDropDown?.initializeUI(_settings.selectorLabel);
                extPin?.initializeUI();
            }

            _owner.isInitialized = true;
        }

        public void updateUI()
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceShade: {0} {1} updateUI(hasError: {2}, Initializing: {3}, licenseIsValid: {4}, moduleIsEnabled: {5}, device.isOn: {6})", "updateUI", _definition.Name, _owner.Base._hasError, _owner.initializing, _owner.isLicensed, _owner.isEnabled, _definition.isOn));

                // Nothing is pushed while the base reports an error, while the owner is
                // initializing, or while unlicensed. For example, with no error, not initializing,
                // licensed and isInitialized false, the UI is initialized first and then updated.
                if (_owner.Base._hasError || (_owner.initializing || !_owner.isLicensed))
                {
                    return;
                }

                if (!_owner.isInitialized)
                {
                    updateUIInitialize();
                }

                onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " updateUI() " + _settings.uiCloseFeedback + "  " + _settings.uiOpenFeedback);
                // Only the pin, tri-state and drop-down extensions are refreshed here; the
                // enable/disable state is applied separately through enableDisableUI.
                using (((BaseDriverEntity)_owner.Base).PropertyChangeTracker.StartBatchedUpdate())
                {
                    extPin?.updateUI(true, true);
                    extTriState?.updateUI(true, true);
                    extDropDown?.updateUI(true, true);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " updateUI.", ex);
            }
        }

        private void onEnableDisableChanged(Boolean state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceTriState: {0} {1} enableDisableChanged {2}", "enableDisableChanged", _definition.Name, state));
            enableDisableUI(state);
        }

        /// <summary>
        /// Syncs hasPin from the pin extension, then resets the tri-state UI, so the next enabled
        /// header reflects the lock.
        /// </summary>
        private void onPinCodeLock()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " onPinCodeLock");
            _settings.hasPin = extPin.hasPinCode;
            extTriState?.resetUi();
        }

        private void onPinCodeUnlock()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " onPinCodeUnlock");
            ((SOLNOTECProperty<String>)_owner.Properties["UICommand"]).Value = extTriState.getFB();
            _settings.hasPin = extPin.hasPinCode;
            extTriState?.resetUi();
        }

        /// <summary>
        /// Any button activity only extends the pin timer here; device commands come from the
        /// Boolean overload.
        /// </summary>
        private void onButtonPress()
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " onButtonPress");
            extPin?.timerExtend();
        }

        private void onStopPress()
        {
            onConsole?.Invoke($"CPLLCSDKDeviceTriState: {_definition.Name} onStopPress.  IsDevice: {_settings.isDevice}, hasStop: {_definition.hasStop}");
            // A stop is sent only when the definition supports stop and the settings mark this as
            // a device; otherwise the press is ignored.
            if (!_definition.hasStop)
            {
                return;
            }
            if (_settings.isDevice)
            {
                _definition?.setStop();
            }
        }

        private void onStateChanged(String code, String state)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceTriState: {_definition.Name} onStateChanged  code: {code}, state: {state}, IsDevice: {_settings.isDevice}, UITriState: {extTriState.Value}");

            // The code goes to UIButton, and the state goes to both UIValue and UICommand, in one
            // batch.
            using (((BaseDriverEntity)_owner.Base).PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<String>)_owner.Properties["UIButton"]).Value = code;
                ((SOLNOTECProperty<String>)_owner.Properties["UIValue"]).Value = state;
                ((SOLNOTECProperty<String>)_owner.Properties["UICommand"]).Value = state;
            }
        }

        private void onButtonPress(Boolean value)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceTriState: {_definition.Name} onButtonPress({value}) IsDevice: {_settings.isDevice}");
            // When not a device, the press only updates the UI and sends no command. Otherwise
            // true closes and false opens.
            if (!_settings.isDevice)
            {
                return;
            }

            if (value)
            {
                _definition.setClose();
            }
            else
            {
                _definition.setOpen();
            }
        }

        private void onTiltPress(Boolean value)
        {
            onConsole?.Invoke($"CPLLCSDKDeviceTriState: {_definition.Name} TiltPress {value}");

            // Unlike open / close and stop, tilt has no isDevice check. True sends tilt open and
            // false sends tilt close.
            if (value)
            {
                _definition.setTiltOpen();
            }
            else
            {
                _definition.setTiltClose();
            }
        }

        private void onSelectorValueChanged(String value)
        {
            onConsole?.Invoke("CPLLCSDKDeviceTriState: " + _definition.Name + " onSelectorChanged: " + value);
            // A selector change extends the pin timer like a button press, then hands the value to
            // the application through onSelectorChanged.
            extPin?.timerExtend();

            onSelectorChanged?.Invoke(value);
        }
    }
}
