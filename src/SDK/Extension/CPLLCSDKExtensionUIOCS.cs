namespace SOLNOTEC.SDK.Extension
{
    using SOLNOTEC.BaseClass;
    using SOLNOTEC.Support;
    using System;
    using System.Text;
    using Crestron.DeviceDrivers.SDK.EntityModel;

    /// <summary>
    /// An open/close/stop control whose Value is true when closed. It runs a timed move for devices
    /// with transition times and can instead wait for device feedback.
    /// </summary>
    public class CPLLCSDKExtensionUIOCS:CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Matches the three ids the constructor uses: id for open, id + 1 for stop, id + 2 for
        /// close.
        /// </summary>
        public const int totalIDs = 3;

        /// <summary>
        /// Event raised when the state changes states
        /// </summary>
        public System.Action<string, string> onStateChanged;

        /// <summary>
        /// Event raised when value changes
        /// </summary>
        public System.Action<bool> onValueChanged;

        /// <summary>
        /// Event raised when the button is pressed
        /// </summary>
        public System.Action onButtonPressed;

        /// <summary>
        /// Event raised when the stop is pressed
        /// </summary>
        public System.Action onStopPressed;

        /// <summary>
        /// Event raised when an open/close transition is starting
        /// </summary>
        public System.Action onTransitionStarted;

        /// <summary>
        /// Event raised when an open/close transition has stopped
        /// </summary>
        public System.Action onTransitionStopped;

        /// <summary>
        /// Event raised when an open/close transition has stopped closed
        /// </summary>
        public System.Action onTransitionStoppedClosing;

        /// <summary>
        /// Event raised when an open/close transition has stopped open
        /// </summary>
        public System.Action onTransitionStoppedOpening;

        /// <summary>
        /// Open button element
        /// </summary>
        public CPLLCSDKUIXButton Open { get; set; }

        /// <summary>
        /// Close button element
        /// </summary>
        public CPLLCSDKUIXButton Close { get; set; }

        /// <summary>
        /// Stop button element
        /// </summary>
        public CPLLCSDKUIXButton Stop { get; set; }

        /// <summary>
        /// The value of true is closed and false if open
        /// </summary>
        public bool Value { get; private set; }

        /// <summary>
        /// The UI is waiting on a time to complete
        /// </summary>
        public bool isWaiting { get; private set; }

        /// <summary>
        /// The device is moving
        /// </summary>
        public bool isMoving { get; private set; }

        /// <summary>
        /// Test to see if the manually stopped
        /// </summary>
        public bool wasStopped { get; private set; }

        /// <summary>
        /// Current host open button
        /// </summary>
        private CPLLCSDKExtensionUIButton openButton { get; set; }

        /// <summary>
        /// Current host stop button
        /// </summary>
        private CPLLCSDKExtensionUIButton stopButton { get; set; }

        /// <summary>
        /// Current host close button
        /// </summary>
        private CPLLCSDKExtensionUIButton closeButton { get; set; }

        /// <summary>
        /// Internal timer for transitions
        /// </summary>
        private SOLNOTECTimer transitionTimer { get; set; }

        /// <summary>
        /// Always raise events even when the sequence has not changed
        /// </summary>
        private bool alwaysTrigger { get; set; }

        /// <summary>
        /// Direction of the current transition where true is closing
        /// </summary>
        private bool isClosing { get; set; }

        /// <summary>
        /// Last sequence with pulse
        /// </summary>
        private int lastSequence { get; set; }

        /// <summary>
        /// Device value at the time the stop was issued
        /// </summary>
        private bool? stoppedFeedback { get; set; }

        /// <summary>
        /// Last value reported by the device
        /// </summary>
        private bool? lastFeedback { get; set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="device"></param>
        /// <param name="settings"></param>
        /// <param name="id"></param>
        /// <param name="close"></param>
        /// <param name="open"></param>
        /// <param name="stop"></param>
        /// <param name="isList"></param>
        public CPLLCSDKExtensionUIOCS(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton close, CPLLCSDKUIXButton open, CPLLCSDKUIXButton stop, bool isList=false, bool alwaysTrigger=false)
        {
            // set the reference to the owner
            this.owner = owner;

            // set the reference to the device
            this.device = device;

            // set local setting
            this.settings = settings;

            // set the dimmer type
            setElementType(this.settings.coverType);

            // set the id
            setElementId(id);

            // set the is list state
            setIsList(isList);

            // set the always trigger
            this.alwaysTrigger = alwaysTrigger;

            // set the prefix
            Prefix = "ocs_";

            // set the open
            Open = open;

            // set the close
            Close = close;

            // set the stop
            Stop = stop;

            // create value from device feedback
            Value = ((SOLNOTECBaseDeviceOnOff)device).isOn;

            // create the open
            openButton = new CPLLCSDKExtensionUIButton(this.owner, null, id, Open);

            // create the stop
            stopButton = new CPLLCSDKExtensionUIButton(this.owner, null, id + 1, Stop);

            // create the close
            closeButton = new CPLLCSDKExtensionUIButton(this.owner, null, id + 2, Close);
        }

        /// <summary>
        /// Get the close save label
        /// </summary>
        private string closeSaveLabel()
        {
            // Stores "close" or "open". retrieveAttributes reads any other stored value as open.
            return string.Format("{0}_close", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID));
        }

        /// <summary>
        /// Get the name save label
        /// </summary>
        private string nameLabel()
        {
            return string.Format("{0}_name", CPLLCSDKUIX.uiRemoveSpaces(device.ID));
        }

        /// <summary>
        /// Get the stop save label
        /// </summary>
        private string stopLabel()
        {
            return string.Format("{0}_stop", CPLLCSDKUIX.uiRemoveSpaces(device.ID));
        }

        /// <summary>
        /// Toggle sequence label
        /// </summary>
        /// <returns></returns>
        private string triggerLabel()
        {
            return string.Format("{0}_event_trigger", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID));
        }

        /// <summary>
        /// Closing event label
        /// </summary>
        private string closingEventLabel()
        {
            return string.Format("{0}_event_close", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID));
        }

        /// <summary>
        /// Opening event label
        /// </summary>
        private string openingEventLabel()
        {
            return string.Format("{0}_event_stop", CPLLCSDKUIX.uiRemoveSpaces(device.ID));
        }

        /// <summary>
        /// Labels for icon
        /// </summary>
        private string iconLabel(string opt)
        {
            // Produces "ac_<device id without spaces>_icon_close" or "ac_<...>_icon_open",
            // depending on opt.
            return string.Format("ac_{0}_icon{1}", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID), opt);
        }

        /// <summary>
        /// Labels for button text
        /// </summary>
        private string textLabel(string opt)
        {
            return string.Format("ac_{0}_text{1}", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID), opt);
        }

        /// <summary>
        /// Labels for feedback
        /// </summary>
        private string feedbackLabel(string opt)
        {
            return string.Format("ac_{0}_feedback{1}", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID), opt);
        }

        /// <summary>
        /// Labels for moving feedback
        /// </summary>
        private string movingLabel(string opt)
        {
            return string.Format("ac_{0}_moving{1}", CPLLCSDKUIX.uiRemoveSpaces(this.device.ID), opt);
        }

        /// <summary>
        /// Gets the nice label of open or closed state
        /// </summary>
        /// <returns></returns>
        public string getLabel()
        {
            return Value ? Close.uiText : Open.uiText;
        }

        /// <summary>
        /// Get the icon label
        /// </summary>
        public string getIcon()
        {
            // A move or a wait for feedback overrides the icon. After a stop the open icon is
            // shown even if Value is true.
            if (isMoving || isWaiting) { return "^FILL=pulse"; }
            return Value && !wasStopped
                    ? Close.icon
                    : Open.icon;
        }

        /// <summary>
        /// Get the feedback
        /// </summary>
        /// <returns></returns>
        public string getFB()
        {
            // The moving text comes from the opposite button: closing shows Open.uiMoving.
            // establishAttributes and establishEvents pair these fields the same crossed way.
            if (isMoving) { return isClosing ? Open.uiMoving : Close.uiMoving; }
            if (isWaiting) { return "^FILL=pulse " + (Value ? Open.uiFeedback : Close.uiFeedback) + "^FILL=0"; }
            if (wasStopped) { return Stop.uiFeedback; }
            var fb = Value ? Close.uiFeedback : Open.uiFeedback;
            // A leading '^' is stripped before the detail is appended. For example, "^Closed" with
            // detail "Garage" gives "Closed | Garage".
            return string.IsNullOrEmpty(settings.statusDetail)
                        ? fb
                        : (fb ?? string.Empty).TrimStart('^') + " | " + settings.statusDetail;
        }

        /// <summary>
        /// Get the type of animation to render
        /// </summary>
        /// <returns></returns>
        public SOLNOTECMoveState getType()
        {
            // Checks run in order of priority: stopped, then moving, then resting state.
            if (wasStopped) { return SOLNOTECMoveState.stopped; }
            if (isMoving) { return isClosing ? SOLNOTECMoveState.closing : SOLNOTECMoveState.opening; }
            return Value ? SOLNOTECMoveState.closed : SOLNOTECMoveState.opened;
        }

        /// <summary>
        /// Gets the current toggle state of the host
        /// </summary>
        /// <returns></returns>
        public bool State()
        {
             // Reports closed only when at rest, so a move in progress reads as false.
             return (!isMoving && Value);
        }

        /// <summary>
        /// Handles garbage disposal
        /// </summary>
        public override void Dispose()
        {
            onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Dispose()");

            transitionTimer?.Dispose();
            openButton?.Dispose();
            stopButton?.Dispose();
            closeButton?.Dispose();
        }

        /// <summary>
        /// Connects the host extension to the device and watches for updates
        /// </summary>
        public override void Link(bool isTesting = false)
        {
            this.onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Link()\r" +
                                   $"\t\t\t\t\t   isTesting: {isTesting}");
            base.Link(isTesting);
            openButton.onConsole = this.consoleAction;
            openButton.onException = this.onException;
            openButton.onButtonPressed = this.pressOpen;
            closeButton.onConsole = this.consoleAction;
            closeButton.onException = this.onException;
            closeButton.onButtonPressed = this.pressClose;
            stopButton.onConsole = this.consoleAction;
            stopButton.onException = this.onException;
            stopButton.onButtonPressed = this.handleStop;
        }

        /// <summary>
        /// Push the properties into the network device
        /// </summary>
        public override void establishAttributes()
        {
            this.onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.establishAttributes()\r" +
                                   $"\t\t\t\t\t   promptFields: {settings.promptFields}");

            // add the dimmer save attribute
            addSaved(closeSaveLabel(), "open");

            // add the stop initialization value
            if (settings.promptStop && !settings.forceStop) { owner.Configuration.addBoolean(stopLabel(), "Stop", "Prompt to user to use a stop", settings.defStop); }

            // check if we should register these items
            if (!settings.promptFields) { return; }

            // add the open/close and stop name variables
            if (!getIsList())
            {
                string label = CPLLCIO.checkTranslation(settings.uiTitle);
                owner.Configuration.addString(nameLabel(), "Device Title", "Enter the name of the device that will be displayed to the user", label);
            }
            owner.Configuration.addString(iconLabel("_close"), $"{device.ID}_{Close.uiText}_icon" , $"Button icon for {Close.uiText}", Close.icon);
            owner.Configuration.addString(textLabel("_close"), $"{device.ID}_{Close.uiText}_text" , $"Button label for {Close.uiText}", Close.uiText);
            owner.Configuration.addString(feedbackLabel("_close"), $"{device.ID}_{Close.uiText}_feedback" , $"Close button feedback for {Close.uiText}", Close.uiFeedback);
            owner.Configuration.addString(movingLabel("_close"), $"{device.ID}_{Close.uiText}_moving_{Open.uiText}" , $"Moving feedback for {Open.uiText}", Close.uiMoving);

            // add the open values
            owner.Configuration.addString(iconLabel("_open"), $"{device.ID}_{Open.uiText}_icon" , $"Button icon for {Open.uiText}", Open.icon);
            owner.Configuration.addString(textLabel("_open"), $"{device.ID}_{Open.uiText}_text" , $"Button label for {Open.uiText}", Open.uiText);
            owner.Configuration.addString(feedbackLabel("_open"), $"{device.ID}_{Open.uiText}_feedback" , $"Open button feedback for {Open.uiText}", Open.uiFeedback);
            owner.Configuration.addString(movingLabel("_open"), $"{device.ID}_{Open.uiText}_moving_{Close.uiText}" , $"Moving feedback for {Close.uiText}", Open.uiMoving);
        }

        /// <summary>
        /// Called before ui is created. retrieve the network attribute properties
        /// </summary>
        public override void retrieveAttributes()
        {
            // With no saved value the default is "open", so Value starts false.
            Value = getSaved(closeSaveLabel(), "open") == "close";

            Stop.active = settings.forceStop || owner.Configuration.getBool(stopLabel());
            this.onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.retrieveAttributes()\r" +
                                   $"\t\t\t\t\t   value: {Value}\r" +
                                   $"\t\t\t\t\t   stop: {Stop.active}\r" +
                                   $"\t\t\t\t\t   forceStop: {settings.forceStop}\r" +
                                   $"\t\t\t\t\t   promptFields: {settings.promptFields}");

            // enable the stop level
            if (settings.forceStop)
            {
                if (base.device is SOLNOTECBaseDeviceOpenCloseStop cov) { cov.hasStop = true; }
            }

            // check for prompt
            if (!settings.promptFields) { return; }

            // set the simple prompts. If the device is a list the name is always registered by the user
            if (!getIsList())
            {
                // The user title also becomes coverType, which names the toggle action and the
                // moving events.
                settings.uiTitle = owner.Configuration.getString(nameLabel());
                settings.coverType = settings.uiTitle;
            }

            // set the close icon label
            Close.icon = owner.Configuration.getString(iconLabel("_close"));
            Close.uiText = owner.Configuration.getString(textLabel("_close"));
            Close.uiFeedback = owner.Configuration.getString(feedbackLabel("_close"));
            Close.uiMoving = owner.Configuration.getString(movingLabel("_close"));
            // Keeps the button's text in step with the configured label.
            Close.text = Close.uiText;

            // set the open values
            Open.icon = owner.Configuration.getString(iconLabel("_open"));
            Open.uiText = owner.Configuration.getString(textLabel("_open"));
            Open.uiFeedback = owner.Configuration.getString(feedbackLabel("_open"));
            Open.uiMoving = owner.Configuration.getString(movingLabel("_open"));
            Open.text = Open.uiText;
        }

        /// <summary>
        /// Establish the properties of the host extention to pass it to UI
        /// </summary>
        public override void establishProperties()
        {
            this.onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.establishProperties()");

            // establish properties of child buttons
            closeButton.establishProperties();
            stopButton.establishProperties();
            openButton.establishProperties();
        }

        /// <summary>
        /// Establish the actions of the host extention to pass it to UI
        /// </summary>
        public override void establishActions()
        {
            this.onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.establishActions()\r" +
                                      $"\t\t\t\t\t   hasActions: {settings.hasActions}");

            // add a toggle press
            closeButton.usePress = false;
            closeButton.hasSequence = settings.hasActions;
            closeButton.establishActions();
            openButton.usePress = false;
            openButton.hasSequence = settings.hasActions;
            openButton.establishActions();
            stopButton.usePress = false;
            stopButton.hasSequence = settings.hasActions;
            stopButton.establishActions();

            // add a toggle sequence? Remove from others
            removeAction(triggerLabel());
            if (settings.hasActions) { addSequenceAction(triggerLabel(), friendlyName(settings.coverType, "Toggle"), this.pressToggle); }

            // add a toggle press on the host
            addUIAction("ocs_press", this.handleClick);
        }

        /// <summary>
        /// Simulate button press on the host UI. Stops if moving
        /// </summary>
        private void handleClick()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.handleClick()\r" +
                                   $"\t\t\t\t\t   hasClick: {settings.hasClick}\r" +
                                   $"\t\t\t\t\t   eatClick: {settings.eatClick}\r" +
                                   $"\t\t\t\t\t   isMoving: {isMoving}");

            // check for click/moving
            if (!settings.hasClick || settings.eatClick || settings.hasPin) { return; }
            if (isMoving) { stopButton.triggerEvent(); handleStop(); return; }
            this.toggle();
        }

        /// <summary>
        /// Handles a button press
        /// </summary>
        /// <returns></returns>
        protected virtual void handlePress(bool closed)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.handlePress()\r" +
                              $"\t\t\t\t\t   closed: {closed}");

            // check if a feedback should be issued
            if (!isActive) { return; }

            // issue channel press event
            onButtonPressed?.Invoke();

            // reset the stop
            wasStopped = false;

            // update the states
            Set(closed);
        }

        /// <summary>
        /// Handles the stop button
        /// </summary>
        /// <returns></returns>
        protected virtual void handleStop()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.handleStop()");

            // check if a feedback should be issued
            if (!isActive) { return; }

            // The direction is captured before isMoving is cleared. When not moving it follows the
            // current Value.
            var closing = isMoving ? isClosing : Value;

            // stop the requests
            transitionTimer?.Dispose();
            isMoving = false;
            wasStopped = true;
            // The feedback seen at the moment of the stop is remembered. setValue ignores a repeat
            // of it so the stopped display stays.
            stoppedFeedback = lastFeedback;
            // Resets the event sequence so the next open or close event fires even if it matches
            // the one before the stop.
            lastSequence = 0;

            // update the states
            Value = false;
            // isMoving is already false here, so Set is not blocked. manualStop keeps Set from
            // starting a new move or raising onValueChanged, and wasStopped suppresses the open
            // and close events.
            Set(Value, false, true);

            // update the stop event
            onStopPressed?.Invoke();

            // issue stop transitions
            if (closing) { onTransitionStoppedClosing?.Invoke(); }
            else { onTransitionStoppedOpening?.Invoke(); }
        }

        /// <summary>
        /// Flip the value of the host
        /// </summary>
        public void toggle()
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.toggle()\r" +
                              $"\t\t\t\t\t   value: {Value}\r" +
                              $"\t\t\t\t\t   moving: {isMoving}");

            // check if a feedback should be issued
            if (!isActive || isMoving) { return; }

            // reset the stop
            wasStopped = false;

            // issue channel press event
            onButtonPressed?.Invoke();

            // update the state
            Set(!Value);
        }

        /// <summary>
        /// Command values
        /// </summary>
        public void command(bool closed)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.command()\r" +
                              $"\t\t\t\t\t   closed: {closed}");

            // set a command
            transitionTimer?.Dispose();
            // Cleared before Set, because Set ignores commands while a move is running.
            isMoving = false;
            wasStopped = false;
            Set(closed);
        }

        /// <summary>
        /// Set Feedback
        /// </summary>
        public void setFeedback(bool closed)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.setFeedback()\r" +
                              $"\t\t\t\t\t   closed: {closed}");

            // set feedback
            transitionTimer?.Dispose();
            // skipCommand makes Set treat this as the device's final position: any move, wait or
            // stop is cleared.
            Set(closed, true);
        }

        /// <summary>
        /// Sets the value of the host from UI
        /// </summary>
        public void setValue(bool closed)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.setValue()\r" +
                              $"\t\t\t\t\t   closed: {closed}\r" +
                              $"\t\t\t\t\t   isMoving: {isMoving}\r" +
                              $"\t\t\t\t\t   wasStopped: {wasStopped}\r" +
                              $"\t\t\t\t\t   stoppedFeedback: {stoppedFeedback}");

            // update the internal state
            lastFeedback = closed;

            // do not respond if moving or a stop has been issued and the internal state is unchanged
            if (isMoving) { return; }
            // After a stop, only a value that differs from the one seen at stop time clears the
            // stopped display.
            if (wasStopped && closed == stoppedFeedback) { return; }

            // update the state. This is not internal
            Set(closed, true);
        }

        /// <summary>
        /// Check for state change from host differences
        /// </summary>
        private void Set(bool close, bool skipCommand = false, bool manualStop = false)
        {
            try
            {
                this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Set()\r" +
                                       $"\t\t\t\t\t   close: {close}\r" +
                                       $"\t\t\t\t\t   isMoving: {isMoving}\r" +
                                       $"\t\t\t\t\t   skipCommand: {skipCommand}\r" +
                                       $"\t\t\t\t\t   useOnlyFeedback: {settings.useOnlyFeedback}\r" +
                                       $"\t\t\t\t\t   manualStop: {manualStop}\r");

                // don't update the internal state or UI if the host extension is not active
                if (!isActive) { return; }

                // do not update the internal state if the device is already moving and this is not device feedback
                if (isMoving && !skipCommand) { return; }

                // turn off the current move if new input is received
                transitionTimer?.Dispose();

                // update the value
                using (BatchedPropertyTransactionScope updateScope = owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // The device-feedback path always settles the control, raises the final event
                    // and returns without onValueChanged.
                    if (skipCommand)
                    {
                        // reset the state
                        isWaiting = false;
                        isMoving = false;
                        wasStopped = false;

                        // set the value based on the host feedback
                        SetValue(close);
                        updateUI();
                        onStateChanged?.Invoke(getIcon(), getFB());

                        // issue change events only when the device has stopped
                        if (close) { Event_Close(); onTransitionStoppedClosing?.Invoke(); }
                        else { Event_Open(); onTransitionStoppedOpening?.Invoke(); }
                        return;
                    }

                    // update the state. Assume no wait and no stop
                    isWaiting = settings.useOnlyFeedback;
                    if (!settings.useOnlyFeedback) { SetValue(close); }
                    // SetMoving starts a timed move only for open/close/stop devices with a
                    // non-zero transition time. Otherwise the change is treated as immediate.
                    if (!manualStop) { SetMoving(close); }
                    updateUI();
                    onStateChanged?.Invoke(getIcon(), getFB());

                    // issue a transition
                    if (isMoving) { onTransitionStarted?.Invoke(); }
                }

                // update the event if increasing or decreasing
                if (!wasStopped)
                {
                    // A move or a wait raises the matching "start" event. An immediate change
                    // raises the final open or close event.
                    if (close)
                    {
                        if (isMoving || isWaiting) { Event_StartClose(); }
                        else { Event_Close(); }
                    }
                    else
                    {
                        if (isMoving || isWaiting) { Event_StartOpen(); }
                        else { Event_Open(); }
                    }
                }

                // issue the value changed event if the run mode is normal
                if (!manualStop) { onValueChanged?.Invoke(close); }
            }
            catch (Exception error)
            {
                // Errors are reported through onException and not rethrown, so a failing handler
                // cannot break the caller.
                onException?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Set()", error);
            }
        }

        /// <summary>
        /// Sets the internal value of the device
        /// </summary>
        private void SetValue(bool close)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.SetValue()\r" +
                              $"\t\t\t\t\t   close: {close}");
            Value = close;
            // Persisting here makes the position survive a restart through retrieveAttributes.
            base.storeSaved(closeSaveLabel(), Value ? "close" : "open");
        }

        /// <summary>
        /// Sets the internal direction where the moving state is intended for
        /// </summary>
        private void SetMoving(bool close)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.SetMoving()\r" +
                              $"\t\t\t\t\t   close: {close}");
            var dev = device as SOLNOTECBaseDeviceOpenCloseStop;
            if (dev == null) { return; }
            var duration = close ? dev.transitionClose : dev.transitionOpen;
            // A zero transition time leaves isMoving false, so the change shows as complete at
            // once.
            if (duration == 0) { return; }

            // stop the transition timer
            transitionTimer?.Dispose();

            // start the transition to next movement
            this.transitionTimer = new SOLNOTECTimer(Elapsed_Move, duration, false, true);
            isClosing = close;
            isMoving = true;
        }

        /// <summary>
        /// Event run when the manual move expires
        /// </summary>
        private void Elapsed_Move()
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Elapsed_Move()\r" +
                              $"\t\t\t\t\t   useOnlyFeedback: {settings.useOnlyFeedback}\r" +
                              $"\t\t\t\t\t   isWaiting: {isWaiting}");

            // reset the moving flag
            transitionTimer?.Dispose();
            // Cleared before Set so the move guard in Set lets the final update through.
            isMoving = false;

            // update the value
            using (BatchedPropertyTransactionScope updateScope = owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
            {
                onTransitionStopped?.Invoke();
                if (isClosing) { onTransitionStoppedClosing?.Invoke(); }
                else { onTransitionStoppedOpening?.Invoke(); }
                onStateChanged?.Invoke(getIcon(), getFB());

                // do not move the state if already updated through manual command
                if (settings.useOnlyFeedback && isWaiting) { updateUI(); }
                else { Set(Value, false, true); }
            }
        }

        /// <summary>
        /// Establish the events of the host extention to pass it to UI
        /// </summary>
        public override void establishEvents()
        {
            try
            {
                onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.establishEvents()");

                // add a close
                closeButton.usePressed = false;
                closeButton.triggerOnPress = false;
                closeButton.establishEvents();
                // Named with Open.uiMoving, the same text getFB shows while closing.
                addEvent(closingEventLabel(), $"{settings.coverType} {Open.uiMoving}");

                // add a stop
                stopButton.usePressed = false;
                // Only the stop button raises its event on press. The open and close events are
                // raised from Event_Open and Event_Close once a position is reached.
                stopButton.triggerOnPress = true;
                stopButton.establishEvents();
                addEvent(openingEventLabel(), $"{settings.coverType} {Close.uiMoving}");

                // add a open
                openButton.usePressed = false;
                openButton.triggerOnPress = false;
                openButton.establishEvents();

                // alert the UI action was changed
                setHasEvents(true);
            }
            catch (Exception error)
            {
                onException?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.establishEvents()", error);
            }
        }

        /// <summary>
        /// Test that an event is allowed to fire
        /// </summary>
        private bool WasUpdated(int sequence)
        {
            // Sequences are 1 start open, 2 opened, 3 start close, 4 closed. The same one twice in
            // a row is suppressed unless alwaysTrigger is set. The last sequence is recorded even
            // when events are off.
            bool onchange = getHasEvents() && (lastSequence != sequence || alwaysTrigger);
            lastSequence = sequence;
            return onchange;
        }

        /// <summary>
        /// Raise closing event
        /// </summary>
        private void Event_StartClose()
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Event_StartClose()");

            // raise the moving sequence
            if (WasUpdated(3)) { raiseEvent(closingEventLabel()); }
        }

        /// <summary>
        /// Raise closed event
        /// </summary>
        private void Event_Close()
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Event_Close()");

            // trigger events
            if (WasUpdated(4)) { closeButton.triggerEvent(); }
        }

        /// <summary>
        /// Raise opening event
        /// </summary>
        private void Event_StartOpen()
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Event_StartOpen()");

            // raise the moving sequence
            if (WasUpdated(1)) { raiseEvent(openingEventLabel()); }
        }

        /// <summary>
        /// Raise opened event
        /// </summary>
        private void Event_Open()
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.Event_Open()");

            // trigger events
            if (WasUpdated(2)) { openButton.triggerEvent(); }
        }

        /// <summary>
        /// Intialize the UI
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"\t\t\t{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.createUI()\r" +
                              $"\t\t\t\t\t   indent: {indent}");
            StringBuilder sb = new StringBuilder();
            // The buttons are rendered in the order open, stop, close.
            sb.Append(CPLLCSDKUIX.uiButtonGroupBegin(indent));
            sb.Append(openButton.createUI(indent + CPLLCSDKUIX.tabIndent));
            sb.Append(stopButton.createUI(indent + CPLLCSDKUIX.tabIndent));
            sb.Append(closeButton.createUI(indent + CPLLCSDKUIX.tabIndent));
            sb.Append(CPLLCSDKUIX.uiButtonGroupEnd(indent));
            return sb.ToString();
        }

        /// <summary>
        /// Intialize the UI
        /// </summary>
        public override void initializeUI()
        {
            onConsole?.Invoke($"{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.initializeUI()");
            
            // establish properties of child buttons
            closeButton.initializeUI();
            stopButton.initializeUI();
            openButton.initializeUI();

            // reset the moving state
            isMoving = false;

            // push the current value as feedback
            setFeedback(Value);
        }

        /// <summary>
        /// Updates the UI from Feedback
        /// </summary>
        public override void updateUI(bool visible=true, bool enabled=true)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOCS.updateUI()\r" +
                              $"\t\t\t\t\t   value: {Value}\r" +
                              $"\t\t\t\t\t   ismoving: {isMoving}\r" +
                              $"\t\t\t\t\t   stop_active: {Stop.active}");

            // Close and Open are enabled only at rest on the other side or after a stop. Stop is
            // enabled only during a move, and the active flags decide visibility.
            closeButton.updateUI(Close.active, (!Value || wasStopped) && !isMoving);
            stopButton.updateUI(Stop.active, isMoving);
            openButton.updateUI(Open.active, (Value || wasStopped) && !isMoving);

            // set the name. This might need to be deactivated
            if (!getIsList()) { this.setProperty("name", settings.uiTitle); }

            // initialize the misc values
            this.setProperty("icon", getIcon());
            this.setProperty("fb", getFB());

            // update the header with the new name
            this.setProperty("header", getFB());
        }

        /// <summary>
        /// Open button pressed
        /// </summary>
        private void pressOpen()
        {
            handlePress(false);
        }

        /// <summary>
        /// Close button pressed
        /// </summary>
        private void pressClose()
        {
            handlePress(true);
        }

        /// <summary>
        /// Toggle sequence pressed
        /// </summary>
        private void pressToggle()
        {
            // The target is computed from the current Value, so a toggle during a wait for
            // feedback repeats the previous command.
            handlePress(!Value);
        }
    }
}
