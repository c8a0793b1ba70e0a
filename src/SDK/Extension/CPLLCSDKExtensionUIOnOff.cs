namespace SOLNOTEC.SDK.Extension
{
    using SOLNOTEC.BaseClass;
    using System;
    using Crestron.DeviceDrivers.SDK.EntityModel;

    /// <summary>
    /// Presents one value as a pair of buttons: on uses the given id and off uses id + 1.
    /// </summary>
    public class CPLLCSDKExtensionUIOnOff:CPLLCSDKExtensionUIBase
    {
        /// <summary>
        /// Matches the two ids taken in the constructor, id for on and id + 1 for off.
        /// </summary>
        public const int totalIDs = 2;

        /// <summary>
        /// Event raised when value changes
        /// </summary>
        public System.Action<bool> onValueChanged;

        /// <summary>
        /// Bool value of button state where true is on and false is off
        /// </summary>
        public bool Value { get; private set; }

        /// <summary>
        /// On button element
        /// </summary>
        private CPLLCSDKUIXButton ON { get; set; }

        /// <summary>
        /// Off button element
        /// </summary>
        private CPLLCSDKUIXButton OFF { get; set; }

        /// <summary>
        /// Current host on button
        /// </summary>
        private CPLLCSDKExtensionUIButton onButton { get; set; }

        /// <summary>
        /// Current host off button
        /// </summary>
        private CPLLCSDKExtensionUIButton offButton { get; set; }

        /// <summary>
        /// Saved ON state label
        /// </summary>
        public string ioSave { get { return "ce_" + CPLLCSDKUIX.uiRemoveSpaces(getElementType()) + "_state"; } }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="owner"></param>
        /// <param name="device"></param>
        /// <param name="settings"></param>
        /// <param name="id"></param>
        /// <param name="on"></param>
        /// <param name="off"></param>
        public CPLLCSDKExtensionUIOnOff(ICPLLCOwner owner, SOLNOTECBaseDevice device, CPLLCSDKDeviceSettings settings, int id, CPLLCSDKUIXButton on, CPLLCSDKUIXButton off)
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

            // set the prefix
            Prefix = "ce_";

            // set the on
            ON = on;

            // set the off
            OFF = off;

            // create the on
            onButton = new CPLLCSDKExtensionUIButton(this.owner, null, id, ON);

            // create the off
            offButton = new CPLLCSDKExtensionUIButton(this.owner, null, id + 1, OFF);
        }

        /// <summary>
        /// Toggle sequence id of the host
        /// </summary>
        private string toggleLabel
        {
            // Uses the same key stem as ioSave with a "_selected" suffix instead of "_state", so
            // the sequence key and the saved value stay distinct.
            get { return "ce_" + CPLLCSDKUIX.uiRemoveSpaces(getElementType()) + "_selected"; }
        }

        /// <summary>
        /// Handles garbage disposal
        /// </summary>
        public override void Dispose()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.Dispose()");
            // Only the two child buttons are released. The UIX button elements passed in are not
            // disposed here.
            onButton?.Dispose();
            offButton?.Dispose();
        }

        /// <summary>
        /// Connects the host extension to the device and watches for updates
        /// </summary>
        public override void Link(bool isTesting = false)
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.Link()\r" +
                                   $"\t\t\t\t\t   isTesting: {isTesting}");
            base.Link(isTesting);
            onButton.onConsole = this.consoleAction;
            onButton.onException = this.onException;
            // Presses reach handleState through turnOn and turnOff, so the isActive check and the
            // events apply to them.
            onButton.onButtonPressed = this.turnOn;
            offButton.onConsole = this.consoleAction;
            offButton.onException = this.onException;
            offButton.onButtonPressed = this.turnOff;
        }

        /// <summary>
        /// Push the properties into the network device
        /// </summary>
        public override void establishAttributes()
        {
            // The first value stored is "off", so a fresh element reads back as false.
            this.onConsole?.Invoke(Id + "." + uiOwnerName() + ": " + "CPLLCSDKExtensionUIOnOff.establishAttributes()");

            // add the on state
            establishAttributes("off");
        }

        /// <summary>
        /// Add the switch status
        /// </summary>
        public void establishAttributes(string value)
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.establishAttributes()\r" +
                                   $"\t\t\t\t\t   value: {value}");

            // add the on state
            addSaved(ioSave, value);
        }

        /// <summary>
        /// Called before ui is created. retrieve the network attribute properties
        /// </summary>
        public override void retrieveAttributes()
        {
            // Only the exact text "on" gives true. A missing value falls back to "off", and any
            // other text also reads as false.
            this.Value = getSaved(ioSave, "off") == "on";

            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.retrieveAttributes()\r" +
                                   $"\t\t\t\t\t   value: {Value}");
        }

        /// <summary>
        /// Establish the properties of the host extention to pass it to UI
        /// </summary>
        public override void establishProperties()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.establishProperties()");

            // add the overrides to the channel button
            onButton.establishProperties();
            offButton.establishProperties();
        }

        /// <summary>
        /// Establish the actions of the host extention to pass it to UI
        /// </summary>
        public override void establishActions()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.establishActions()");

            // add a toggle press
            onButton.usePress = false;
            onButton.establishActions();
            offButton.usePress = false;
            offButton.establishActions();

            // add a toggle sequence
            addSequenceAction(toggleLabel, friendlyName(getElementType(), "Toggle"), this.toggleState);
        }

        /// <summary>
        /// Handles a button press
        /// </summary>
        /// <returns></returns>
        protected virtual void handleState(bool state)
        {
            // Does nothing while inactive: no save, no UI change and no event. Exceptions go to
            // onException and are not rethrown.
            try
            {
                this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.handleState()\r" +
                                   $"\t\t\t\t\t   state: {state}");

                // check if a feedback should be issued
                if (!isActive) { return; }

                // update the value
                using (BatchedPropertyTransactionScope updateScope = owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
                {
                    // Value must be stored before updateUI and onValueChanged, because both read
                    // Value. All three run inside one batched property update.
                    updateState(state);
                    updateUI();
                    onValueChanged?.Invoke(Value);
                }

                // issue events
                if (Value) { onButton.triggerEvent(); }
                else { offButton.triggerEvent(); }
            }
            catch (Exception error)
            {
                onException?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.handleState()", error);
            }
        }

        /// <summary>
        /// Sets the value of the host
        /// </summary>
        public void setValue(bool state)
        {
            // Unlike handleState, this skips the isActive check, onValueChanged and the button
            // events. Only the stored value and the UI change.
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.setValue()\r" +
                                   $"\t\t\t\t\t   state: {state}");
            updateState(state);
            updateUI();
        }

        /// <summary>
        /// Updates internal tracking and save
        /// </summary>
        private void updateState(bool state)
        {
            onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.updateState()\r" +
                              $"\t\t\t\t\t   value: {state}");
            Value = state;
            // Stored as "on" or "off", the same two strings retrieveAttributes compares against.
            base.storeSaved(ioSave, Value ? "on" : "off");
        }

        /// <summary>
        /// Establish the events of the host extention to pass it to UI
        /// </summary>
        public override void establishEvents()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.establishEvents()");

            // add a turn on event
            onButton.establishEvents();

            // add a turn off event
            offButton.establishEvents();
        }

        /// <summary>
        /// Intialize the UI
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            this.onConsole?.Invoke($"\t\t\t{this.Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.createUI()\r" +
                              $"\t\t\t\t\t   indent: {indent}");
            // Both buttons are nested one tab deeper inside a single button group.
            return CPLLCSDKUIX.uiButtonGroupBegin(indent) +
                            onButton.createUI(indent + CPLLCSDKUIX.tabIndent) +
                            offButton.createUI(indent + CPLLCSDKUIX.tabIndent) +
                            CPLLCSDKUIX.uiButtonGroupEnd(indent);
        }

        /// <summary>
        /// Intialize the UI
        /// </summary>
        public override void initializeUI()
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.initializeUI()\r" +
                                   $"\t\t\t\t\t   value: {Value}");
            // Exactly one button starts "active": on when Value is true, off when it is false.
            onButton.setButton(ON.text, Value ? "active" : "inactive");
            offButton.setButton(OFF.text, Value ? "inactive" : "active");
        }

        /// <summary>
        /// Updates the UI from Feedback
        /// </summary>
        public override void updateUI(bool visible=true, bool enabled=true)
        {
            this.onConsole?.Invoke($"{Id}.{uiOwnerName()}: CPLLCSDKExtensionUIOnOff.updateUI()\r" +
                                   $"\t\t\t\t\t   value: {Value}");
            // The fourth argument is always opposite between the two buttons. With Value true, on
            // gets "active" and false, off gets "inactive" and true.
            onButton.updateUI(ON.text, Value ? "active" : "inactive", visible, !Value);
            offButton.updateUI(OFF.text, Value ? "inactive" : "active", visible, Value);
        }

        /// <summary>
        /// Flip the ui state
        /// </summary>
        private void toggleState()
        {
            // Goes through handleState, so toggling is ignored while inactive.
            handleState(!Value);
        }

        /// <summary>
        /// turn the ui on
        /// </summary>
        private void turnOn() { handleState(true); }

        /// <summary>
        /// turn the ui off
        /// </summary>
        private void turnOff()
        {
            handleState(false);
        }
    }
}
