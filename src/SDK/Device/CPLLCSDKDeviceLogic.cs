/*
 * Combines the on/off states of a list of signals into one Active output using the And, Or or Xor
 * rule, and reflects that output in the owner's UI string properties, its Open and Close events
 * and the onOutputChanged callback. The constructor creates the screen, PIN code, prompt and
 * signal-list extensions, plus an enable/disable extension when settings ask for one, and all of
 * them share the owner and settings objects. The host is expected to call Link to wire their
 * callbacks, then the establish methods and RetrieveAttributes to register and read configuration,
 * then handleInitialization and updateUI. A signal change flows from the signal list through
 * UISignalList_onStateChanged into refreshActive, which recomputes Active and updates feedback and
 * events. The UI writes cast entries of the owner's Properties, so they expect establishProperties
 * to have created those names first.
 */
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLNOTEC.SDK.Device
{
    /// <summary>
    /// Holds Active, the chosen icons and the save-state flag as shared state; every UI write goes
    /// through the owner's Properties and the base's PropertyChangeTracker.
    /// </summary>
    public class CPLLCSDKDeviceLogic : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
    {
        #region Delegate Callbacks -----------------------------------------

        /// <summary>
        /// The getter hands out the callback only while the owner is testing, or while no owner is
        /// set yet, so production logging is muted without clearing the stored delegate.
        /// </summary>
        public Action<string> onConsole { get { return (getOwner()?.isTesting ?? true) ? _onConsole : null; } set { _onConsole = value; } }
        private Action<string> _onConsole;

        /// <summary>
        /// This is a public field, so it is still null while the constructor runs, and a
        /// constructor failure is rethrown to the caller.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Invoked near the end of establishAttributes, after the built-in attributes and before
        /// endExtension, so a caller's extra attributes join the same block.
        /// </summary>
        public Action addAttributes;

        /// <summary>
        /// Receives the new Active value, but only when it changed during a signal-driven refresh;
        /// the refresh in RetrieveAttributes never calls it.
        /// </summary>
        public Action<bool> onOutputChanged;

        /// <summary>
        /// Forwarded from the signal list before Active is recomputed, so a listener sees the raw
        /// signal change ahead of any output change.
        /// </summary>
        public Action<int, bool> onSignalChanged;

        #endregion Delegate Callbacks --------------------------------------

        #region Public Properties ------------------------------------------

        /// <summary>
        /// Picks the combining rule in refreshActive; any value other than And, Or or Xor leaves
        /// Active false.
        /// </summary>
        public SOLNOTECLogicType Logic { get; private set; }

        /// <summary>
        /// Result of the last refreshActive, false until the first one; it selects the open or
        /// close icon and the Open or Close event.
        /// </summary>
        public bool Active { get; private set; }

        #endregion Public Properties ---------------------------------------

        #region Attribute Properties ---------------------------------------

        internal SOLNOTECBaseDevice getBase() { return _CS_SDK_Base; } private SOLNOTECBaseDevice _CS_SDK_Base;

        internal ICPLLCOwner getOwner() { return _CS_SDK_Owner; } private ICPLLCOwner _CS_SDK_Owner;

        /// <summary>
        /// The same settings object is passed to the extensions, and hasPin is written back into it
        /// from the PIN code extension.
        /// </summary>
        internal CPLLCSDKDeviceSettings getDeviceSettings() { return _CS_SDK_DeviceSettings; } private CPLLCSDKDeviceSettings _CS_SDK_DeviceSettings;

        private CPLLCSDKExtensionUIScreen _CS_SDK_UIScreen;

        private CPLLCSDKExtensionUIEnableDisable _CS_SDK_UIEnableDisable;

        private CPLLCSDKExtensionUIPinCode _CS_SDK_UIPinCode;

        private CPLLCSDKExtensionUIPrompts _CS_SDK_UIPrompts;

        private CPLLCSDKExtensionUISignalList _CS_SDK_UISignalList;

        /// <summary>
        /// Filled from the "OI" attribute in RetrieveAttributes, falling back to settings.iconOpen
        /// when that attribute is empty.
        /// </summary>
        private string _CS_SDK_IconOpen = string.Empty;

        private string _CS_SDK_IconClose = string.Empty;

        /// <summary>
        /// Guard that lets doSaveState start its timer only once per instance.
        /// </summary>
        private bool _CS_SDK_hasSaveState;

        /// <summary>
        /// Created by doSaveState and disposed in Dispose.
        /// </summary>
        private SOLNOTECTimer _CS_SDK_timerSaveState;

        #endregion Attribute Properties ------------------------------------

        #region Constructor ------------------------------------------------

        /// <summary>
        /// number is handed to the signal list; it defaults to that list's cMaximum constant.
        /// </summary>
        public CPLLCSDKDeviceLogic(ICPLLCOwner owner, SOLNOTECBaseDevice device, SOLNOTECLogicType logic, int number = CPLLCSDKExtensionUISignalList.cMaximum)
        {
            try
            {
                setBase(device);
                setOwner(owner);
                setDeviceSettings(owner.Settings);
                setLogic(logic);

                // The enable/disable extension is optional; every later use is null-checked, and
                // its absence means the UI is built as enabled.
                if (getDeviceSettings().hasEnableDisable)
                {
                    setUIEnableDisable(new CPLLCSDKExtensionUIEnableDisable(getOwner(), "EnDis", 0));
                }

                setUIScreen(new CPLLCSDKExtensionUIScreen(getOwner(), getBase(), getDeviceSettings(), 10));

                setUIPinCode(new CPLLCSDKExtensionUIPinCode(getOwner(), getBase(), getDeviceSettings(), 20));

                setUIPrompts(new CPLLCSDKExtensionUIPrompts(getOwner(), getBase(), getDeviceSettings(), 30));

                // The signal list gets the cover type from settings together with the signal
                // count.
                setUISignalList(new CPLLCSDKExtensionUISignalList(getOwner(), getDeviceSettings().coverType, 100, number));
            }
            catch (Exception ex)
            {
                if (onException == null) throw;
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " Constructor", ex);
            }
        }

        #endregion Constructor ---------------------------------------------

        #region Private Properties ------------------------------------------

        private void setLogic(SOLNOTECLogicType v) { Logic = v; }

        private void setActive(bool v) { Active = v; }

        private void setBase(SOLNOTECBaseDevice v) { _CS_SDK_Base = v; }

        private void setOwner(ICPLLCOwner v) { _CS_SDK_Owner = v; }

        private void setDeviceSettings(CPLLCSDKDeviceSettings v) { _CS_SDK_DeviceSettings = v; }

        private CPLLCSDKExtensionUIScreen getUIScreen() { return _CS_SDK_UIScreen; }

        private void setUIScreen(CPLLCSDKExtensionUIScreen v) { _CS_SDK_UIScreen = v; }

        private CPLLCSDKExtensionUIEnableDisable getUIEnableDisable() { return _CS_SDK_UIEnableDisable; }

        private void setUIEnableDisable(CPLLCSDKExtensionUIEnableDisable v) { _CS_SDK_UIEnableDisable = v; }

        private CPLLCSDKExtensionUIPinCode getUIPinCode() { return _CS_SDK_UIPinCode; }

        private void setUIPinCode(CPLLCSDKExtensionUIPinCode v) { _CS_SDK_UIPinCode = v; }

        private CPLLCSDKExtensionUIPrompts getUIPrompts() { return _CS_SDK_UIPrompts; }

        private void setUIPrompts(CPLLCSDKExtensionUIPrompts v) { _CS_SDK_UIPrompts = v; }

        private CPLLCSDKExtensionUISignalList getUISignalList() { return _CS_SDK_UISignalList; }

        private void setUISignalList(CPLLCSDKExtensionUISignalList v) { _CS_SDK_UISignalList = v; }

        private string getIconOpen() { return _CS_SDK_IconOpen; }

        private void setIconOpen(string v) { _CS_SDK_IconOpen = v; }

        private string getIconClose() { return _CS_SDK_IconClose; }

        private void setIconClose(string v) { _CS_SDK_IconClose = v; }

        private bool getHasSaveState() { return _CS_SDK_hasSaveState; }

        private void setHasSaveState(bool v) { _CS_SDK_hasSaveState = v; }

        private SOLNOTECTimer getSaveStateTimer() { return _CS_SDK_timerSaveState; }

        private void setSaveStateTimer(SOLNOTECTimer v) { _CS_SDK_timerSaveState = v; }

        #endregion Private Properties ---------------------------------------

        #region Public Methods ---------------------------------------------

        /// <summary>
        /// Uses null-conditional calls because the timer exists only after doSaveState ran and the
        /// enable/disable extension only when settings enabled it.
        /// </summary>
        public void Dispose()
        {
            getSaveStateTimer()?.Dispose();
            getUIEnableDisable()?.Dispose();
            getUIScreen()?.Dispose();
            getUIPinCode()?.Dispose();
            getUIPrompts()?.Dispose();
            getUISignalList()?.Dispose();
        }

        /// <summary>
        /// Must run after construction and before the UI is first drawn; it connects each
        /// extension's console, exception and state callbacks to this object.
        /// </summary>
        public void Link()
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} Link - isTesting {1}", getBase().Name,
                    getDeviceSettings().isTesting));

                if (getUIEnableDisable() != null)
                {
                    // Children get the raw stored delegate, so their logging bypasses the
                    // isTesting gate that the onConsole getter applies here.
                    getUIEnableDisable().onConsole = _onConsole;
                    getUIEnableDisable().onException += onException;
                    getUIEnableDisable().onValueChanged += UIEnableDisable_onValueChanged;
                }

                else
                {
                    // With no enable/disable extension, the enabled page is built right away.
                    enableDisableUI(true);
                }

                getUIScreen().onConsole = _onConsole;
                getUIScreen().onException += onException;

                getUIPrompts().onConsole = _onConsole;
                getUIPrompts().onException += onException;

                getUIPinCode().onConsole = _onConsole;
                getUIPinCode().onException += onException;
                getUIPinCode().Link(getDeviceSettings().isTesting);
                getUIPinCode().onPinLocked += UIPinCode_onPinLocked;
                getUIPinCode().onPinUnLocked += UIPinCode_onPinUnLocked;

                getUISignalList().onConsole = _onConsole;
                getUISignalList().onException += onException;
                getUISignalList().Link(getDeviceSettings().isTesting);
                // Plain assignment, unlike the += used for the other events, so this replaces any
                // handler the signal list already held.
                getUISignalList().onStateChanged = UISignalList_onStateChanged;

                // Initialization writes the title and the initial extension state first; updateUI
                // then returns early while there is an error, initializing is set or the device is
                // unlicensed.
                updateUIInitialize();
                updateUI();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " Link", ex);
            }
        }

        /// <summary>
        /// The cast assumes establishProperties already created "Licensed" as a bool property.
        /// </summary>
        public void licenseStateChanged(bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} licenseStateChanged {1}", getBase().Name, state));

            ((SOLNOTECProperty<bool>)getOwner().Properties["Licensed"]).Value = state;
        }

        /// <summary>
        /// Every attribute is registered between beginExtension(true, false) and
        /// endExtension(func), and func is handed on to the owner to apply the values.
        /// </summary>
        public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} establishAttributes - isTesting {1} hasUi {2}",
                   getBase().Name, getOwner().isTesting, getDeviceSettings().hasUi));

                getOwner().beginExtension(true, false);

                getUIScreen().establishAttributes();

                getUIPinCode().establishAttributes();

                getUIPrompts().establishAttributes();

                // The "OI" and "CI" keys are read back in RetrieveAttributes, and settings supply
                // their defaults.
                getOwner().Attributes.addString("OI", "Open Icon", string.Format("{0}: Attribute Open Icon", Logic), getDeviceSettings().iconOpen);

                getOwner().Attributes.addString("CI", "Close Icon", string.Format("{0}: Attribute Close Icon", Logic), getDeviceSettings().iconClose);

                getUISignalList().establishAttributes();

                getUIEnableDisable()?.establishAttributes();

                addAttributes?.Invoke();

                getOwner().endExtension(func);
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " establishAttributes", ex);
            }
        }

        /// <summary>
        /// Reads the configured values back. The PIN code goes first so that hasPin is current
        /// before enableDisableUI builds the page header, which takes hasPin as a flag.
        /// </summary>
        public void RetrieveAttributes()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " RetrieveAttributes");

            getUIPinCode()?.retrieveAttributes();

            // Falls back to false if there is no PIN code extension.
            getDeviceSettings().hasPin = getUIPinCode()?.hasPinCode ?? false;

            getUIScreen()?.retrieveAttributes();

            getUIPrompts()?.retrieveAttributes();

            setIconOpen(getOwner().Attributes.getString("OI"));

            setIconClose(getOwner().Attributes.getString("CI"));

            // An empty or missing attribute falls back to the settings icon, so the feedback
            // property always gets an icon when settings define one.
            if (string.IsNullOrEmpty(getIconOpen()))
            {
                setIconOpen(getDeviceSettings().iconOpen);
            }

            if (string.IsNullOrEmpty(getIconClose()))
            {
                setIconClose(getDeviceSettings().iconClose);
            }

            getUISignalList().retrieveAttributes();

            // raise is false, so Active and the feedback properties are brought in line with the
            // restored signal states without triggering Open, Close or onOutputChanged.
            refreshActive(false);

            getUIEnableDisable()?.retrieveAttributes();

            // The stored enable/disable state decides which page is built; without the extension
            // the page is always the enabled one.
            if (getUIEnableDisable() != null)
            {
                enableDisableUI(getUIEnableDisable().State);
            }

            else
            {
                enableDisableUI(true);
            }
        }

        /// <summary>
        /// Creates "Licensed" and the six string properties that updateUIFeedback, enableDisableUI
        /// and updateUIInitialize later cast and write.
        /// </summary>
        public void establishProperties()
        {
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " establishProperties");

                getOwner().Base.establishPropertiesUI();

                getOwner().Base.establishPropertiesMain();

                // Licensed starts true; licenseStateChanged overwrites it later.
                getOwner().Properties["Licensed"] = new SOLNOTECProperty<bool>(getOwner(), "Licensed")
                { Value = true };

                foreach (string name in new[] { "sUI.ActiveIcon", "sUI.Challenge", "sUI.PinEntryStatus", "sUI.Title", "sUI.Page.Data", "sUI.Extended.Data.1" })
                {
                    getOwner().Properties[name] = new SOLNOTECProperty<string>(getOwner(), name);
                }

                getUIEnableDisable()?.establishProperties();

                getUIPinCode()?.establishProperties();

                getUISignalList()?.establishProperties();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " establishProperties", ex);
            }
        }

        /// <summary>
        /// The extensions register their own actions first; the handler for the "UIB" action only
        /// logs.
        /// </summary>
        public void establishActions()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " establishActions");

            getUIEnableDisable()?.establishActions();

            getUIPinCode()?.establishActions();

            getUISignalList()?.establishActions();

            SOLNOTECAction.UI(getOwner(), "UIB").onExecuted += UIB_onExecuted;
        }

        /// <summary>
        /// An index below 0 or at or above Signals.Count is ignored, so setSignal(-1, true) or
        /// setSignal(Count, true) changes nothing.
        /// </summary>
        public void setSignal(int index, bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} setSignal - index {1} state {2}",
                getBase().Name, index, state));

            if (index < 0 || index >= getUISignalList().Signals.Count)
            {
                return;
            }

            if (state)
            {
                getUISignalList().Signals[index].raise();
            }

            else
            {
                getUISignalList().Signals[index].lower();
            }
        }

        /// <summary>
        /// Any existing Open and Close events are removed before they are re-created, so repeated
        /// calls leave one of each.
        /// </summary>
        public void establishEvents()
        {
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " establishEvents");

                getUIEnableDisable()?.establishEvents();

                getUIPinCode()?.establishEvents();

                SOLNOTECEvent.Remove(getOwner(), "Open");

                SOLNOTECEvent.Remove(getOwner(), "Close");

                getOwner().Events["Open"] = new SOLNOTECEvent(getOwner(), "Open", "Output Open", true);

                getOwner().Events["Close"] = new SOLNOTECEvent(getOwner(), "Close", "Output Close", true);
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " establishEvents", ex);
            }
        }

        #endregion Public Methods ------------------------------------------

        #region Private Methods ---------------------------------------------

        /// <summary>
        /// Picks "Open" when Active is true and "Close" otherwise; the ContainsKey check makes this
        /// a no-op before establishEvents has created the events.
        /// </summary>
        private void raiseEvent()
        {
            string id = Active ? "Open" : "Close";

            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " raiseEvent - " + id);

            if (getOwner().Events.ContainsKey(id))
            {
                getOwner().Events[id].Trigger();
            }
        }

        /// <summary>
        /// Only the Used signals count. For states [true, false, true], And gives false, Or gives
        /// true, and Xor counts two true states, 2 % 2 = 0, so false. With no used signals Active
        /// is false for every rule.
        /// </summary>
        private void refreshActive(bool raise)
        {
            List<bool> states = new List<bool>(from s in getUISignalList().Used select s.State);

            bool active = false;

            if (states.Count > 0)
            {
                switch (Logic)
                {
                    case SOLNOTECLogicType.And:
                        active = states.All((n) => n);
                        break;

                    case SOLNOTECLogicType.Or:
                        active = states.Any((n) => n);
                        break;

                    case SOLNOTECLogicType.Xor:
                        active = (states.Count((n) => n) % 2) == 1;
                        break;
                }
            }

            // Compared before setActive overwrites the old value, otherwise the change could not
            // be detected.
            bool changed = active != Active;

            setActive(active);

            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} {1} count {2} active {3} evt {4} / {5}", getBase().Name,
                Logic, states.Count, active, changed, raise));

            // Feedback is rewritten even when Active did not change, so icons follow any icon
            // settings reloaded in RetrieveAttributes.
            updateUIFeedback();

            // Events and the callback need both a real change and raise set to true.
            if (!changed || !raise)
            {
                return;
            }

            raiseEvent();

            onOutputChanged?.Invoke(active);
        }

        /// <summary>
        /// Pushes the current feedback and then starts the one-time save-state timer.
        /// </summary>
        public void handleInitialization()
        {
            try
            {
                onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " handleInitialization");
                updateUIFeedback();

                doSaveState();
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " handleInitialization", ex);
            }
        }

        /// <summary>
        /// Does nothing unless settings enable save state, and nothing once it has already run.
        /// </summary>
        private void doSaveState()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} doSaveState - use {1} done {2}", getBase().Name,
                getDeviceSettings().useSaveState, getHasSaveState()));

            if (!getDeviceSettings().useSaveState ||
                    getHasSaveState())
            {
                return;
            }

            // The flag is set before the timer is created, so a second handleInitialization call
            // creates no second timer.
            setHasSaveState(true);

            // The timer calls resetSaveState; its numeric and boolean arguments are passed through
            // to SOLNOTECTimer unchanged.
            setSaveStateTimer(new SOLNOTECTimer(resetSaveState, 5, false, false));
        }

        /// <summary>
        /// Re-fires the Open or Close event that matches the current Active, so listeners get the
        /// current output state, but only while the owner is licensed and enabled.
        /// </summary>
        private void resetSaveState()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} resetSaveState - licensed {1} enable {2}", getBase().Name,
                getOwner().isLicensed, getOwner().isEnabled));

            if (!getOwner().isLicensed ||
                !getOwner().isEnabled)
            {
                return;
            }

            raiseEvent();
        }

        /// <summary>
        /// Active selects the open icon and the "iconFeedback" status; inactive selects the close
        /// icon and "iconInactive". All four writes share one batched update.
        /// </summary>
        private void updateUIFeedback()
        {
            string icon = Active ? getIconOpen() : getIconClose();

            string status = Active ? "iconFeedback" : "iconInactive";

            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " updateUIFeedback " + icon + " / " + status);

            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.ActiveIcon"]).Value = icon;
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.Challenge"]).Value = status;
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.PinEntryStatus"]).Value = status;
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.Title"]).Value = getDeviceSettings().uiTitle;
            }
        }

        /// <summary>
        /// Rebuilds the whole page string. Disabling sets "iconOffline" and "modeDisabled".
        /// Enabling first clears them to empty strings and then lets updateUIFeedback write the
        /// Active status into Challenge and PinEntryStatus.
        /// </summary>
        public void enableDisableUI(bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} enableDisableUI - state {1}", getBase().Name, state));

            // The enabled page includes the PIN code and signal-list UI; the disabled page has
            // only a header and an empty page body.
            string page = state ? updateUIEnable() : updateUIDisable();

            string icon = state ? string.Empty : "iconOffline";

            string mode = state ? string.Empty : "modeDisabled";

            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.Page.Data"]).Value = page;
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.Extended.Data.1"]).Value = icon;
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.Challenge"]).Value = mode;
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.PinEntryStatus"]).Value = mode;
            }

            if (state)
            {
                updateUIFeedback();
            }
        }

        /// <summary>
        /// tileOnly also forces the click flag of the header to true. If the PIN code extension
        /// were null, its part would concatenate as an empty string.
        /// </summary>
        private string updateUIEnable()
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} updateUIEnable - Home {1} Room {2} Click {3} OnlyTile {4} Pin {5}",
                getBase().Name, getDeviceSettings().hasHome, getDeviceSettings().hasRoom, getDeviceSettings().hasClick, getDeviceSettings().hasTileOnly,
                getDeviceSettings().hasPin));

            bool tileOnly = getDeviceSettings().hasTileOnly;

            return CPLLCSDKUIX.uiHeader(getDeviceSettings().hasHome, getDeviceSettings().hasRoom, getDeviceSettings().hasClick || tileOnly,
                tileOnly, getDeviceSettings().hasPin) +

                CPLLCSDKUIX.uiPageBegin("4", true) +

                getUIPinCode()?.createUI(15) +

                updateUISignalList() +

                CPLLCSDKUIX.uiPageEnd() +

                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Zero signals yield an empty string, and one signal yields its bare UI with argument 12.
        /// Two or more are wrapped in a "List" control group, and the inner UI gets argument 15.
        /// </summary>
        private string updateUISignalList()
        {
            int count = getUISignalList()?.Count ?? 0;

            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} updateUISignalList - Signals {1}", getBase().Name, count));

            if (count < 2)
            {
                return count == 1 ? getUISignalList().createUI(12) : string.Empty;
            }

            return CPLLCSDKUIX.uiControlGroupBegin("List", 12) + getUISignalList().createUI(15) + CPLLCSDKUIX.uiControlGroupEnd(12);
        }

        /// <summary>
        /// The header here gets only the home and room flags, and the page has no content between
        /// its begin and end.
        /// </summary>
        private string updateUIDisable()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " updateUIDisable");

            return CPLLCSDKUIX.uiHeader(getDeviceSettings().hasHome, getDeviceSettings().hasRoom) +

                CPLLCSDKUIX.uiPageBegin("4", true) +

                CPLLCSDKUIX.uiPageEnd() +

                CPLLCSDKUIX.uiFooter(string.Empty);
        }

        /// <summary>
        /// Public entry point that simply re-runs updateUI.
        /// </summary>
        public void update()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " update");
            updateUI();
        }

        /// <summary>
        /// Writes the title and each extension's initial UI in one batch, refreshes feedback, and
        /// marks the owner initialized so updateUI does not repeat this step.
        /// </summary>
        public void updateUIInitialize()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " updateUIInitialize - Title " + getDeviceSettings().uiTitle);

            using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
            {
                ((SOLNOTECProperty<string>)getOwner().Properties["sUI.Title"]).Value = getDeviceSettings().uiTitle;

                getUIEnableDisable()?.initializeUI();

                getUIPinCode()?.initializeUI();

                getUISignalList()?.initializeUI();
            }

            updateUIFeedback();

            getOwner().isInitialized = true;
        }

        /// <summary>
        /// Returns early on a base error, while the owner is initializing, or when it is
        /// unlicensed; isEnabled is logged but does not gate anything here.
        /// </summary>
        public void updateUI()
        {
            try
            {
                onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} updateUI - HasError {1} Initializing {2} Licensed {3} Enable {4}",
                    getBase().Name, getOwner().Base._hasError, getOwner().initializing, getOwner().isLicensed, getOwner().isEnabled));

                if (getOwner().Base._hasError ||
                    getOwner().initializing ||
                    !getOwner().isLicensed)
                {
                    return;
                }

                // Lazily runs the one-time initialization if Link's call was skipped or the flag
                // was reset.
                if (!getOwner().isInitialized)
                {
                    updateUIInitialize();
                }

                using (getOwner().Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    getUIPinCode()?.updateUI(true, true);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " updateUI", ex);
            }
        }

        private void UIEnableDisable_onValueChanged(bool b)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} UIEnableDisable_onValueChanged - State {1}",
                getBase().Name, b));

            enableDisableUI(b);
        }

        /// <summary>
        /// Only hasPin and the feedback properties are refreshed; the page string keeps the hasPin
        /// value it was built with until enableDisableUI runs again.
        /// </summary>
        private void UIPinCode_onPinLocked()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " UIPinCode_onPinLocked");
            getDeviceSettings().hasPin = getUIPinCode().hasPinCode;

            updateUIFeedback();
        }

        /// <summary>
        /// Mirrors the lock handler, so hasPin follows the PIN code extension in both directions.
        /// </summary>
        private void UIPinCode_onPinUnLocked()
        {
            onConsole?.Invoke("CPLLCSDKDeviceLogic: " + getBase().Name + " UIPinCode_onPinUnLocked");
            getDeviceSettings().hasPin = getUIPinCode().hasPinCode;

            updateUIFeedback();
        }

        /// <summary>
        /// Extends the PIN code timer, forwards the raw change, then recomputes Active with raise
        /// set to true so a real change fires the Open or Close event and onOutputChanged.
        /// </summary>
        private void UISignalList_onStateChanged(int index, bool state)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} UISignalList_onStateChanged - index {1} state {2}",
                getBase().Name, index, state));

            getUIPinCode()?.timerExtend();

            onSignalChanged?.Invoke(index, state);

            refreshActive(true);
        }

        /// <summary>
        /// Has no effect beyond a console line; the arguments are not used.
        /// </summary>
        private void UIB_onExecuted(string id, IDictionary<string, DriverEntityValue> args)
        {
            onConsole?.Invoke(string.Format("CPLLCSDKDeviceLogic: {0} UIB_onExecuted - isTesting {1}",
                getBase().Name, getDeviceSettings().hasClick));
        }

        #endregion Private Methods ------------------------------------------
    }
}
