/*
 * Wraps a list-of-buttons device so it can be driven through the SDK lifecycle. The constructor
 * builds a screen, a PIN code, a button list and, when settings ask for it, an enable/disable
 * sub-extension, and each establish, retrieve and link call is passed on to them. All of them
 * share the owner's Properties and Configuration: string feedback properties hold the icon, label,
 * title and UI markup and are written in batched updates. Presses and repeats from the list are
 * passed out through onButtonPressed and onButtonRepeat, and PIN lock changes and list state
 * changes recompute the shown icon and label. The methods that cast Properties entries rely on
 * establishProperties having created those entries first.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.EntityModel;
using SOLNOTEC.Support;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList : ICPLLCDeviceExtension, ICPLLCDevice, IDisposable
    {
        private const string _logTag = "ButtonList: ";
        private const string JSONIcon = "DefaultIcon";
        private const string JSONUILabel = "DefaultUILabel";
        /// <summary>
        /// Names of owner properties. JSONIcon and JSONUILabel above are configuration keys
        /// instead: establishAttributes adds them and RetrieveAttributes reads them.
        /// </summary>
        private const string JSONEnabled = "Enabled";
        private const string JSONFBIcon = "Icon";
        private const string JSONFBlack = "FBlack";
        private const string JSONFBlackUI = "FBlackUI";
        private const string JSONUITitle = "UITitle";
        private const string JSONUI = "UI";
        private const string JSONFBclh = "FBclh";

        /// <summary>
        /// Backing handler. The public onConsole getter hides it outside testing mode, but Link
        /// hands this raw field to the sub-extensions.
        /// </summary>
        private Action<string> _onConsole;
        public Action<string, Exception> onException;
        public Action addAttributes;
        public Action<int> onButtonPressed;
        public Action<int, int> onButtonRepeat;

        private SOLNOTECListButtonsDevice _device;
        private ICPLLCOwner _owner;
        protected ICPLLCOwner owner { get { return _owner; } }
        private CPLLCSDKDeviceSettings _settings;
        private string _icon = string.Empty;
        private string _uiLabel = string.Empty;
        private CPLLCSDKExtensionUIScreen _screen;
        private CPLLCSDKExtensionUIEnableDisable _enableDisable;
        private CPLLCSDKExtensionUIPinCode _pin;
        protected CPLLCSDKExtensionUIButtonList _list { get; set; }
        /// <summary>
        /// Set once the restore timer has been created, so _restore schedules a restore at most
        /// once per instance.
        /// </summary>
        private bool _restoreStarted = false;
        private SOLNOTECTimer _restoreTimer;


        /// <summary>
        /// A null or whitespace item is rejected before anything is built. number is passed
        /// unchanged to the list and defaults to the list's own maximum.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = CPLLCSDKExtensionUIButtonList.cMaximum)
        {
            if (string.IsNullOrWhiteSpace(item))
            {
                throw new ArgumentException("NULL List Exception", "item");
            }
            try
            {
                this._device = device;
                this._owner = owner;
                _settings = owner.Settings;

                if (_settings.hasEnableDisable)
                {
                    this._enableDisable = new CPLLCSDKExtensionUIEnableDisable(owner, "EnableDisable", 0);
                }
                this._screen = new CPLLCSDKExtensionUIScreen(owner, _device, _settings, 10);
                this._pin = new CPLLCSDKExtensionUIPinCode(owner, _device, _settings, 20);
                // newList is virtual and is called from the constructor, so a subclass override
                // runs before the subclass constructor body has run.
                this._list = newList(item, number);
            }
            catch (Exception ex)
            {
                // The exception is rethrown unless an onException handler is already set. A caller
                // can only assign one after construction, so in practice the exception reaches the
                // caller.
                if (onException == null) throw;
                onException?.Invoke("SOLNOTECSampleDevice.SOLNOTECSampleDevice(" + _device.Name + ")", ex);
            }
        }

        public Action<string> onConsole
        {
            get
            {
                // A null owner makes `_owner?.isTesting` null, `!null` stays null and `?? true`
                // gives true, so no handler is returned. isTesting false also gives true, and only
                // isTesting true returns the stored handler.
                if (!_owner?.isTesting ?? true)
                {
                    return null;
                }
                return _onConsole;
            }
            set
            {
                _onConsole = value;
            }
        }

        /// <summary>
        /// These pass-throughs read from and write to the list. With no list, getters return null,
        /// false or 0 and setters do nothing.
        /// </summary>
        public string[] Parameters { get => _list?.Parameters; set { if (_list != null) { _list.Parameters = value; } } }
        public string Example { get => _list?.Example; set { if (_list != null) { _list.Example = value; } } }
        public List<string[]> Values => _list?.Values;
        public bool fromDevice { get => _list?.fromDevice ?? false; set { if (_list != null) { _list.fromDevice = value; } } }
        public int Repeat { get => _list?.Repeat ?? 0; set { if (_list != null) { _list.Repeat = value; } } }
        public string RepeatName { get => _list?.RepeatName; set { if (_list != null) { _list.RepeatName = value; } } }


        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} DeviceButtonList {item}, Buttons {number}");
            return new CPLLCSDKExtensionUIButtonList(_owner, _settings.coverType, 100, item, number);
        }

        /// <summary>
        /// The restore timer is disposed ahead of the list that its callback restores. Every member
        /// is null-checked because the constructor may have stopped partway.
        /// </summary>
        public void Dispose()
        {
            _restoreTimer?.Dispose();
            _enableDisable?.Dispose();
            _screen?.Dispose();
            _pin?.Dispose();
            _list?.Dispose();
        }

        /// <summary>
        /// Subscribes to the sub-extensions and then initializes the UI. Handlers on onException,
        /// onValueChanged and the PIN events are added with +=, so calling Link twice subscribes
        /// them twice. The list callbacks are assigned with =, which replaces them.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke($"{_logTag}{_device.Name} Link UI Configuration {_settings.isTesting}");
                if (_enableDisable != null)
                {
                    _enableDisable.onConsole = _onConsole;
                    _enableDisable.onException += onException;
                    _enableDisable.onValueChanged += enableDisableModeChanged;
                } else
                {
                    // With no enable/disable extension there is nothing to switch the UI off, so
                    // the full UI is built right away.
                    enableDisableUI(true);
                }
                _screen.onConsole = _onConsole;
                _screen.onException += onException;
                _pin.onConsole = _onConsole;
                _pin.onException += onException;
                _pin.Link(_settings.isTesting);
                _pin.onPinLocked += pinLocked;
                _pin.onPinUnLocked += pinUnlocked;
                _list.onConsole = _onConsole;
                _list.onException += onException;
                _list.Link(_settings.isTesting);
                _list.onButtonPressed = buttonPressed;
                _list.onButtonRepeat = buttonRepeat;
                _list.onStateChanged = onChanged;
                // updateUIInitialize sets owner.isInitialized, so the updateUI call that follows
                // skips its own lazy initialization.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECSampleDevice.Link(" + _device.Name + ")", ex);
            }
        }

        /// <summary>
        /// Needs the Enabled entry that establishProperties creates as a bool property. Otherwise
        /// the `as` cast yields null and the assignment throws.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} LicenseStateChanged {state}");
            (_owner.Properties[JSONEnabled] as SOLNOTECProperty<bool>).Value = state;
        }


        /// <summary>
        /// Every configuration item, from the sub-extensions, from this class and from the optional
        /// addAttributes hook, is added between beginExtension and endExtension. endExtension
        /// receives func to apply the values.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke($"{_logTag}{_device.Name} EstablishAttributes {_owner.isTesting} {_settings.hasUi}");
                _owner.beginExtension(true, false);
                _screen.establishAttributes();
                _pin.establishAttributes();
                _owner.Configuration.addString(JSONIcon, "Default Icon", "Default Icon for Dialog Events", _settings.iconClose, false, false);
                _owner.Configuration.addString(JSONUILabel, "Default Label", "Default UI Label for Navigation", string.Empty, false, false);
                _list.establishAttributes();
                _enableDisable?.establishAttributes();
                addAttributes?.Invoke();
                _owner.endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECSampleDevice.establishAttributes(" + _device.Name + ")", ex);
            }
        }

        /// <summary>
        /// The PIN is read first so that _settings.hasPin is current before enableDisableUI builds
        /// the header with it. Unlike its siblings, this method has no try/catch, so failures reach
        /// the caller.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("SOLNOTECSampleDevice.RetrieveAttributes(" + _device.Name + ")");
            _pin?.retrieveAttributes();
            _settings.hasPin = _pin?.hasPinCode ?? false;
            _screen?.retrieveAttributes();
            _icon = _owner.Configuration.getString(JSONIcon);
            _uiLabel = _owner.Configuration.getString(JSONUILabel);
            // An empty configured icon falls back to settings.iconClose. For example, a blank
            // Default Icon gives _icon = iconClose.
            if (string.IsNullOrEmpty(_icon))
            {
                _icon = _settings.iconClose;
            }
            _list.retrieveAttributes();
            _enableDisable?.retrieveAttributes();
            if (_enableDisable != null)
            {
                enableDisableUI(_enableDisable.State);
            }
            else
            {
                enableDisableUI(true);
            }
        }

        /// <summary>
        /// Creates Enabled, defaulting to true, and five string feedback properties that start
        /// empty. The UI property written by enableDisableUI is not created here.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke("SOLNOTECSampleDevice.establishProperties(" + _device.Name + ")");
                _owner.Base.establishPropertiesUI();
                _owner.Base.establishPropertiesMain();
                _owner.Properties[JSONEnabled] = new SOLNOTECProperty<bool>(_owner, JSONEnabled, null, null, null, null, false, true, false) { Value = true };
                foreach (string name in new string[] { JSONFBIcon, JSONFBlack, JSONFBlackUI, JSONUITitle, JSONFBclh }) { _owner.Properties[name] = new SOLNOTECProperty<string>(_owner, name) { Value = string.Empty }; }
                _enableDisable?.establishProperties();
                _pin?.establishProperties();
                _list?.establishProperties();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECSampleDevice.establishProperties(" + _device.Name + ")", ex);
            }
        }


        public void establishActions()
        {
            onConsole?.Invoke("SOLNOTECSampleDevice.establishActions(" + _device.Name + ")");
            _enableDisable?.establishActions();
            _pin?.establishActions();
            _list?.establishActions();

            // The ResetButtonTime action runs buttonResetTime, which only acts when hasClick is
            // set.
            SOLNOTECAction.UI(_owner, @"ResetButtonTime").onExecuted += buttonResetTime;
        }

        public void setItems(IEnumerable<string[]> items)
        {
            onConsole?.Invoke("SOLNOTECSampleDevice.setItems(" + _device.Name + ")");
            _list?.setItems(items);
        }

        public void press(int index)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} Feedback(Press) {index}");
            _list?.press(index);
        }

        /// <summary>
        /// Returns the stored row for index, or an empty array when there is no list or index is
        /// out of range. With three rows, index 3 or -1 gives an empty array.
        /// </summary>
        public string[] getValues(int index)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} Values {index}");
            var values = _list?.Values;
            if (values == null || index < 0 || index >= values.Count)
            {
                return new string[0];
            }
            return values[index];
        }

        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke("SOLNOTECSampleDevice.establishEvents(" + _device.Name + ")");
                _enableDisable?.establishEvents();
                _pin?.establishEvents();
                // When hasEvents is false, only the list's events are skipped. Enable/disable and
                // PIN events were already registered.
                if (_settings.hasEvents == false)
                {
                    return;
                }
                _list?.establishEvents();
            }
            catch (Exception ex)
            {
                onException?.Invoke("SOLNOTECSampleDevice.establishEvents(" + _device.Name + ")", ex);
            }

        }

        /// <summary>
        /// Defaults are written before a saved state is restored. The restore itself runs later
        /// from the timer.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke($"{_logTag}{_device.Name} Initialization");
                _updateDefaults();
                _restore();
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{_logTag}{_device.Name} Initialization", ex);
            }
        }

        private void _restore()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} _restore {_settings.useSaveState} {_restoreStarted}");
            // Restores only when save-state is enabled, a list exists and no restore has been
            // started yet.
            if (!_settings.useSaveState)
            {
                return;
            }
            if (_restoreStarted || _list == null)
            {
                return;
            }
            _restoreStarted = true;
            // The timer calls _waitCallback, which asks the list to restore, instead of restoring
            // inline.
            _restoreTimer = new SOLNOTECTimer(_waitCallback, 5, false, false);
        }

        private void _waitCallback()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} _waitCallback");
            _list?.restore();
        }

        /// <summary>
        /// The list's own icon and label take priority over the configured defaults. If the list
        /// returns an empty icon, _icon is used, which RetrieveAttributes already filled with
        /// iconClose when blank. The label goes to both FBlack and FBlackUI, and the title comes
        /// from getLabel.
        /// </summary>
        private void _updateDefaults()
        {
            var icon = _list?.getIcon();
            var label = _list?.getLabel();

            if (string.IsNullOrEmpty(icon))
            {
                icon = _icon;
            }
            if (string.IsNullOrEmpty(label))
            {
                label = _uiLabel;
            }

            onConsole?.Invoke($"{_logTag}{_device.Name} updateDefaults {icon} {label}");
            // The batched update groups the four property writes into one change.
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties[JSONFBIcon] as SOLNOTECProperty<string>).Value = icon;
                (_owner.Properties[JSONFBlack] as SOLNOTECProperty<string>).Value = label;
                (_owner.Properties[JSONFBlackUI] as SOLNOTECProperty<string>).Value = label;
                (_owner.Properties[JSONUITitle] as SOLNOTECProperty<string>).Value = getLabel();
            }
        }

        /// <summary>
        /// A non-empty configured UI label wins over settings.uiTitle. An empty label gives
        /// uiTitle.
        /// </summary>
        private string getLabel()
        {
            if (!string.IsNullOrEmpty(_uiLabel))
            {
                return _uiLabel;
            }
            return _settings.uiTitle;
        }

        /// <summary>
        /// true builds the full UI, clears FBclh and shows _uiLabel, then _updateDefaults may
        /// replace the label with the list's label. false builds the empty UI, sets FBclh to "1"
        /// and shows "Disabled".
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} enableDisableUI {state}");
            var ui = state ? UIFull() : UIEmpty();
            var disabled = state ? string.Empty : "1";
            var label = state ? _uiLabel : "Disabled";
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties[JSONUI] as SOLNOTECProperty<string>).Value = ui;
                (_owner.Properties[JSONFBclh] as SOLNOTECProperty<string>).Value = disabled;
                (_owner.Properties[JSONFBlack] as SOLNOTECProperty<string>).Value = label;
                (_owner.Properties[JSONFBlackUI] as SOLNOTECProperty<string>).Value = label;
            }
            if (state)
            {
                _updateDefaults();
            }
        }

        private string UIFull()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} UIFull {_settings.hasHome} {_settings.hasRoom} {_settings.hasClick} {_settings.hasTileOnly} {_settings.hasPin}");
            // A null PIN or list contributes nothing, because string concatenation treats null as
            // empty. hasPin changes the header, which is why it is refreshed before this runs.
            return CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom, _settings.hasClick, _settings.hasTileOnly, _settings.hasPin)
               + CPLLCSDKUIX.uiPageBegin("Listed Buttons", true)
               + _pin?.createUI(15)
               + CPLLCSDKUIX.uiControlGroupBegin("Listed Buttons", 12)
               + _list?.createUI(15)
               + CPLLCSDKUIX.uiControlGroupEnd(12)
               + CPLLCSDKUIX.uiPageEnd()
               + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        private string UIEmpty()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} UIEmpty");
            // The disabled page passes only the home and room flags and has no PIN or list
            // controls.
            return CPLLCSDKUIX.uiHeader(_settings.hasHome, _settings.hasRoom)
                   + CPLLCSDKUIX.uiPageBegin("Listed Buttons", true)
                   + CPLLCSDKUIX.uiPageEnd()
                   + CPLLCSDKUIX.uiFooter(string.Empty);
        }

        public void update()
        {
            onConsole?.Invoke("SOLNOTECSampleDevice.update(" + _device.Name + ")");
            updateUI();
        }

        public void updateUIInitialize()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} updateUIInitialize {_settings.uiTitle}");
            using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                (_owner.Properties[JSONUITitle] as SOLNOTECProperty<string>).Value = _settings.uiTitle;
                _enableDisable?.initializeUI();
                _pin?.initializeUI();
                _list?.initializeUI();
            }
            _updateDefaults();
            _owner.isInitialized = true;
        }

        public void updateUI()
        {
            try
            {
                onConsole?.Invoke($"{_logTag}{_device.Name} updateUI {_owner.Base._hasError} {_owner.initializing} {_owner.isLicensed} {_owner.isEnabled}");
                // Nothing is updated while the owner reports an error, is still initializing or is
                // unlicensed.
                if (_owner.Base._hasError || _owner.initializing || _owner.isLicensed == false)
                {
                    return;
                }
                // Initialization happens lazily on the first update that passes the checks above.
                // After that, only the PIN UI is refreshed here.
                if (_owner.isInitialized == false)
                {
                    updateUIInitialize();
                }
                using (_owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    _pin?.updateUI(true, true);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke($"{_logTag}{_device.Name} updateUI", ex);
            }
        }

        private void enableDisableModeChanged(bool b)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} enableDisableModeChanged {b}");
            enableDisableUI(b);
        }

        private void pinLocked()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} pinLocked");
            // Lock state can change whether a PIN code exists, so hasPin is re-read before the
            // labels are rewritten.
            _settings.hasPin = _pin.hasPinCode;
            _updateDefaults();
        }

        private void pinUnlocked()
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} pinUnlocked");
            _settings.hasPin = _pin.hasPinCode;
            _updateDefaults();
        }

        private void buttonPressed(int index)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} buttonPressed {index}");
            // Each press extends the PIN timer before the press is passed to the outer handler.
            _pin?.timerExtend();
            onButtonPressed?.Invoke(index);
        }

        private void buttonRepeat(int index, int count)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} buttonRepeat {index} {count}");
            onButtonRepeat?.Invoke(index, count);
        }

        /// <summary>
        /// The icon and text arguments are only logged. _updateDefaults reads the current values
        /// from the list itself.
        /// </summary>
        private void onChanged(string icon, string text)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} onChanged {icon} {text}");
            _updateDefaults();
        }

        private void buttonResetTime(string action, IDictionary<string, DriverEntityValue> parameters)
        {
            onConsole?.Invoke($"{_logTag}{_device.Name} _resetButtonHold {_settings.hasClick}");
            // Without click mode, the reset action is ignored. Otherwise the list moves on through
            // next().
            if (!_settings.hasClick)
            {
                return;
            }
            _list?.next();
        }
    }
}
