using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.UIX;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    /// <summary>
    /// A relay made of two action buttons, ON at id and OFF at id + 1. It keeps a boolean value
    /// saved under key, plus a waiting state used when settings.useOnlyFeedback is on.
    /// </summary>
    public class CPLLCSDKExtensionUIRelay : CPLLCSDKExtensionUIBase
    {
        #region Constants

        /// <summary>
        /// Two ids: one for each child button, ceOn and ceOff.
        /// </summary>
        public const int totalIDs = 2;

        #endregion

        #region Delegates
        /// <summary>
        /// Receives the current icon and the feedback text, in that order.
        /// </summary>
        public Action<string, string> onStateChanged;
        /// <summary>
        /// Raised only for trigger changes, never for feedback.
        /// </summary>
        public Action<bool> onValueChanged;
        public Action onButtonPressed;
        #endregion

        #region Fields
        private CPLLCSDKUIXButton _on;
        private CPLLCSDKUIXButton _off;
        private bool _value;
        private bool _waiting;
        private CPLLCSDKExtensionUIButton _ceOn;
        private CPLLCSDKExtensionUIButton _ceOff;
        private bool _alwaysTrigger;
        private string _mrFeedback;
        private bool _hasMirror;
        /// <summary>
        /// 0 after construction, 1 after doOn, 2 after doOff; it suppresses repeated events for the
        /// same state.
        /// </summary>
        private int _mode;
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUIRelay(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off, bool isList = false, bool alwaysTrigger = false) // constructor
            : base()
        {
            setOwner(owner);
            setBaseDevice(device);
            setSettings(settings);
            setElementType(settings.coverType);
            setElementId(id);
            setIsList(isList);
            _alwaysTrigger = alwaysTrigger;

            Prefix = "R";

            On = on;
            Off = off;
            // The initial value comes from the device without being stored. retrieveAttributes
            // later replaces it with the saved value.
            Value = device.isOn;

            On.noAttributes = true; // Relays used as "actions" do not have attributes
            Off.noAttributes = true;
            // The Relay is composed of 2 "Action" Buttons - this is to allow for the drop-down-listbox workaround
            // also our onPressed handler but ONLY on the physical UI

            ceOn = new CPLLCSDKExtensionUIButton(owner, getElementType(), id, On);
            // The OFF button takes the second of the two ids.
            ceOff = new CPLLCSDKExtensionUIButton(owner, getElementType(), id + 1, Off);
        }
        #endregion

        #region Event Handlers
        private void handleOnClick()
        {
            handlePress(true);
        }

        private void handleOffClick()
        {
            handlePress(false);
        }

        /// <summary>
        /// Does nothing while inactive. onButtonPressed fires before the value changes.
        /// </summary>
        protected virtual void handlePress(bool state)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.handlePress({state})");
            if (!isActive) return;

            // This is the User manifesting a press -- invoke the PressHandler to raise the event(s) on the Physical UI
            onButtonPressed?.Invoke();
            // A user press counts as a trigger, so in useOnlyFeedback mode it leads to waiting
            // rather than a stored change.
            setValue(state, false);
        }

        private void handleToggle()
        {
            // Toggles the stored Value. While waiting, Value has not changed yet, so a second
            // press repeats the same request.
            handlePress(!Value);
        }

        #endregion

        #region Properties
        public CPLLCSDKUIXButton On
        {
            get { return _on; }
            set { _on = value; }
        }

        public CPLLCSDKUIXButton Off
        {
            get { return _off; }
            set { _off = value; }
        }

        public bool Value
        {
            get { return _value; }
            set { _value = value; }
        }

        public bool isWaiting
        {
            get { return _waiting; }
            set { _waiting = value; }
        }

        #region Component Extensions
        private CPLLCSDKExtensionUIButton ceOn
        {
            get { return _ceOn; }
            set { _ceOn = value; }
        }

        private CPLLCSDKExtensionUIButton ceOff
        {
            get { return _ceOff; }
            set { _ceOff = value; }
        }
        #endregion

        private bool alwaysTrigger
        {
            get { return _alwaysTrigger; }
            set { _alwaysTrigger = value; }
        }

        private const string bTrue = "true";
        private const string bFalse = "false";
        private const string hCover = "Title";
        private const string uiTitle = "Title";
        private string actionUI { get { return pr("UI"); } }
        private string mrIcon { get { return pr("Icon"); } }
        private string FB { get { return pr("FB"); } }
        private string FBm { get { return pr("FBm"); } }
        private bool titleIsProtected { get { return getIsList(); } } // a list element keeps the title of its owner

        private string mrFeedback
        {
            get { return _mrFeedback; }
            set { _mrFeedback = value; }
        }

        private bool hasMirror
        {
            get { return _hasMirror; }
            set { _hasMirror = value; }
        }

        private int mode
        {
            get { return _mode; }
            set { _mode = value; }
        }

        /// <summary>
        /// For example, coverType "Relay" gives "Relay-VALUE", and hIcon("ON") gives
        /// "Relay-ON-ICON".
        /// </summary>
        private string key
        {
            get { return string.Format("{0}-VALUE", settings.coverType); }
        }

        private string hTitle
        {
            get { return string.Format("{0}-TITLE", settings.coverType); }
        }

        private string actionFB
        {
            get { return string.Format("{0}-TOGGLE", settings.coverType); }
        }

        private string hIcon(string state)
        {
            return string.Format("{0}-{1}-ICON", settings.coverType, state);
        }

        private string uiText(string state)
        {
            return string.Format("{0}-{1}-TEXT", settings.coverType, state);
        }

        private string uiFeedback(string state)
        {
            return string.Format("{0}-{1}-FEEDBACK", settings.coverType, state);
        }
        #endregion

        #region Logic

        public void toggle()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.toggle({Value})");
            if (!isActive) return;

            // This method is used for the "Command to Device" interface and to simulate a press

            onButtonPressed?.Invoke(); // Simulate the push of the button outside the driver
            // Unlike command, toggle also raises onButtonPressed.
            setValue(!Value, false);
        }

        public void command(bool state)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.command({state})");
            setValue(state, false);
        }

        public void setFeedback(bool state)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.setFeedback({state})");
            // Feedback never sets waiting and never raises onValueChanged.
            setValue(state, true);
        }

        /// <summary>
        /// Stores the value only: no UI update, no events and no isActive check.
        /// </summary>
        public void setValue(bool state)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.setValue({state})");
            store(state);
        }

        private void setValue(bool state, bool isFeedback)
        {
            try
            {
                onConsole?.Invoke($"{Id}: {getElementType()}.setValue({state}, {isFeedback}) USEFEEDBACK: {settings.useOnlyFeedback}");
                if (!isActive) return;

                // UI property changes inside this block are grouped into one batch.
                using (owner.Base.PropertyChangeTracker.StartBatchedUpdate())
                {
                    // A feedback call always clears waiting. A trigger sets it only when
                    // useOnlyFeedback is on.
                    isWaiting = ((settings.useOnlyFeedback) && (!isFeedback));

                    // In "useOnlyFeedback" mode we can toggle the UI but we are not going to dirty the Feedback event
                    // as the Feedback event should only remaining firing if the input drops - once the User
                    // has manifest a Trigger request (see handlePress) and the Signal hasn't dropped,
                    // this just going to be a rainbow colored journey to nowhere.
                    // That being said, we want to use method to simulate a press remotely (with
                    // Driver Changed invoked) and also want to show the "waiting" condition on
                    // the button...

                    // Notice that an initial Trigger or Feedback that is False will
                    // render the Button in its False state. On the other hand a true
                    // will force the Button into a "waiting" state until its resolution.

                    if (!isWaiting) store(state); // Store the state...

                    // Runs after the store so that icons and enable states reflect the new Value
                    // or waiting state.
                    updateUI(true, true);
                    onStateChanged?.Invoke(getIcon(), getFB()); // Notify the CPLLCSDKExtensionUIFB that the values have changed...

                    if (!isFeedback) onValueChanged?.Invoke(state); // Notify the Driver that the value has changed - this is effectively DriverTriggerChanged

                }

                // autoTrigger the events associated with the individual buttons...
                if (state) doOn();
                else doOff();
            }
            catch (Exception e)
            {
                // Exceptions are reported through onException and not rethrown.
                onException?.Invoke($"{Id}: {getElementType()}.setValue()", e);
            }
        }
        #endregion

        #region Attributes
        private void store(bool value)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.store({value})");
            _value = value;
            // Saved as "true" or "false". retrieveAttributes compares against "true", so any other
            // stored text reads as false.
            storeSaved(key, _value ? bTrue : bFalse);
        }
        #endregion

        #region System Methods overridden
        public override string Name
        {
            get { return getElementType(); }
            set
            {
                setElementType(value);
                // The rename is pushed to both child buttons so that all three names stay the
                // same.
                ceOn.Name = value; // Force the change here - we don't need to ask for permission because we haven't changed the definition...
                ceOff.Name = value; // Force the change here - we don't need to ask for permission because we haven't changed the definition...
            }
        }

        /// <summary>
        /// Once a page is set, hasMirror stays true; nothing here clears it.
        /// </summary>
        public string uiPage { set { mrFeedback = CPLLCSDKUIX.uiPageSubTitle(value); hasMirror = true; } }

        public string getLabel()
        {
            if (!Value) return Off.uiText;

            return On.uiText;
        }

        public string getIcon()
        {
            if (isWaiting) return "icEllipsis";
            if (!Value) return Off.icon;

            return On.icon;
        }

        public string getFB()
        {
            // While waiting, this shows the requested state's feedback. For example, with Value
            // false and On.uiFeedback "Opening", it gives "{Opening-EYE}".
            if (isWaiting) return "{" + (Value ? Off.uiFeedback : On.uiFeedback) + "-EYE}";
            if (!Value) return Off.uiFeedback;

            return On.uiFeedback;
        }

        public override void Dispose()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.Dispose()");
            ceOn?.Dispose();
            ceOff?.Dispose();
        }

        /// <summary>
        /// Connects the child buttons' callbacks. Presses on ceOn and ceOff reach handlePress only
        /// after this runs.
        /// </summary>
        public override void Link(bool isTesting = false)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.Link({isTesting})");
            base.Link(isTesting);

            // The lambda reads onConsole each time it is called, so later reassignment is picked
            // up. onException is copied as it is now.
            ceOn.onConsole = (s) => { onConsole?.Invoke(s); };
            ceOn.onException = onException;
            ceOn.onButtonPressed = handleOnClick;

            ceOff.onConsole = (s) => { onConsole?.Invoke(s); };
            ceOff.onException = onException;
            ceOff.onButtonPressed = handleOffClick;
        }

        public override void establishAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishAttributes() PROMPT: {settings.promptFields}");

            // The saved value is registered even when prompt fields are off, with false as the
            // default.
            addSaved(key, bFalse);

            if (!settings.promptFields) return;

            if (!titleIsProtected)
            {
                string uiStr = CPLLCIO.checkTranslation(settings.uiTitle); // ensure the translation text is bundled
                owner.UIDef.addString(hTitle, hCover, uiTitle, uiStr, true, false);
            }

            owner.UIDef.addString(hIcon("ON"), $"{getElementType()} {On.uiText} Icon", $"Icon for {On.uiText}", On.icon, true, false);
            owner.UIDef.addString(uiText("ON"), $"{getElementType()} {On.uiText} Text", $"Text for {On.uiText} State", On.uiText, true, false);
            owner.UIDef.addString(uiFeedback("ON"), $"{getElementType()} {On.uiText} Feedback", $"Feedback for {On.uiText}", On.uiFeedback, true, false);

            owner.UIDef.addString(hIcon("OFF"), $"{getElementType()} {Off.uiText} Icon", $"Icon for {Off.uiText}", Off.icon, true, false);
            owner.UIDef.addString(uiText("OFF"), $"{getElementType()} {Off.uiText} Text", $"Text for {Off.uiText} State", Off.uiText, true, false);
            owner.UIDef.addString(uiFeedback("OFF"), $"{getElementType()} {Off.uiText} Feedback", $"Feedback for {Off.uiText}", Off.uiFeedback, true, false);
        }

        public override void retrieveAttributes()
        {
            // Read before the promptFields return, so the saved value is restored in every case.
            Value = (getSaved(key, bFalse) == bTrue);
            onConsole?.Invoke($"{Id}: {getElementType()}.retrieveAttributes() [{Value} {settings.promptFields}]");
            if (!settings.promptFields) return;
            if (!titleIsProtected) settings.uiTitle = owner.UIDef.getString(hTitle); // Pull the UI Definition down to the CoverDefinition - it shouldn't have the new UI cover title loaded into it!
            On.icon = owner.UIDef.getString(hIcon("ON"));
            On.uiText = owner.UIDef.getString(uiText("ON"));
            On.uiFeedback = owner.UIDef.getString(uiFeedback("ON"));
            // The moving text mirrors the feedback text.
            On.uiMoving = On.uiFeedback;
            On.text = On.uiText; // initialize the Text field too...

            Off.icon = owner.UIDef.getString(hIcon("OFF"));
            Off.uiText = owner.UIDef.getString(uiText("OFF"));
            Off.uiFeedback = owner.UIDef.getString(uiFeedback("OFF"));
            Off.uiMoving = Off.uiFeedback;
            Off.text = Off.uiText;
        }

        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishProperties()");

            ceOn.establishProperties();
            ceOff.establishProperties();
        }

        public override void establishActions()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishActions() ACTIONS: {settings.hasActions}");

            ceOn.usePress = false; // The Button is composed of 2 "Action" Buttons - 2 methods to interact with it and the UI
            ceOn.hasSequence = settings.hasActions;
            ceOn.establishActions();

            ceOff.usePress = false; // The Button is composed of 2 "Action" Buttons - 2 methods to interact with it and the UI
            ceOff.hasSequence = settings.hasActions;
            ceOff.establishActions();

            // This requires a separate CASE because it is a UI type action that corresponds to the "TOGGLE" get/set method above not the "Command" method...
            removeAction(actionFB);
            if (settings.hasActions)
            {
                addSequenceAction(actionFB, friendlyName(getElementType(), "Toggle"), handleToggle);
            }
            addUIAction(actionUI, doUIActions);
        }

        private void doUIActions()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.actionUI() [{settings.hasClick} {settings.eatClick}]");
            // Clicks from the UI toggle only when hasClick is set and neither eatClick nor hasPin
            // is.
            if ((!settings.hasClick) || (settings.eatClick) || (settings.hasPin)) return; // Fire handleOnClick only if hasClick and do not "eatClick" and do not "hasPin"
            toggle();
        }

        public override void establishEvents()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishEvents()");

            ceOn.usePressed = false; // CPLLCSDKExtensionUIButton has a feature to add the methods for Feedback - this doesn't apply here...
            // Turned off so that each change raises the child event once, from doOn or doOff.
            ceOn.triggerOnPress = false; // doOn raises the event, once
            ceOn.establishEvents();

            ceOff.usePressed = false; // CPLLCSDKExtensionUIButton has a feature to add the methods for Feedback - this doesn't apply here...
            ceOff.triggerOnPress = false; // doOff raises the event, once
            ceOff.establishEvents();

            setHasEvents(true);
        }

        private void doOn()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.doOn()");

            // Fires only when the state changes, unless alwaysTrigger is set. The first doOn after
            // construction fires because mode starts at 0.
            if ((( mode != 1 ) || ( alwaysTrigger )))
            {
                // No event is raised until establishEvents has called setHasEvents(true), but mode
                // is still updated.
                if (getHasEvents()) ceOn.triggerEvent();
            }

            mode = 1;
        }

        private void doOff()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.doOff()");
            if ((( mode != 2 ) || ( alwaysTrigger )))
            {
                if (getHasEvents()) ceOff.triggerEvent();
            }
            mode = 2;
        }
        #endregion

        #region UI
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.createUI({indent})");

            // The two buttons sit inside one group, indented one tab deeper.
            string str = CPLLCSDKUIX.uiButtonGroupBegin(indent);
            str += ceOn.createUI(indent + CPLLCSDKUIX.tabIndent);
            str += ceOff.createUI(indent + CPLLCSDKUIX.tabIndent);
            str += CPLLCSDKUIX.uiButtonGroupEnd(indent);

            return str;
        }

        public override void initializeUI()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.initializeUI() ON {On.text} OFF {Off.text}");
            if (!titleIsProtected) base.setProperty(uiTitle, settings.uiTitle);

            ceOn.initializeUI();
            ceOff.initializeUI();

            if (hasMirror) base.setProperty(mrFeedback, getFB());

            setInitialized(true);
        }

        public override void updateUI(bool visible = true, bool enabled = true)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.updateUI() [{Value} {settings.uiTitle}]");
            // Initializes on first use if initializeUI has not run yet.
            if (getInitialized() == false) initializeUI();

            // ON is enabled only while the relay is off and not waiting, OFF only while it is on
            // and not waiting; both are disabled while waiting.
            ceOn.updateUI(On.active, ((false == isWaiting) && (false == Value)));
            ceOff.updateUI(Off.active, ((false == isWaiting) && (true == Value)));

            // A list element keeps its owner's title, so only the mirror is refreshed; otherwise
            // the title is rewritten.
            if (titleIsProtected)
            {
                if (hasMirror) base.setProperty(mrFeedback, getFB());
            }
            else
            {
                base.setProperty(uiTitle, settings.uiTitle);
            }

            base.setProperty(mrIcon, getIcon());
            base.setProperty(FBm, getFB());
            // FBm and FB both receive the same feedback text.
            base.setProperty(FB, getFB());
        }
        #endregion
    }
}
