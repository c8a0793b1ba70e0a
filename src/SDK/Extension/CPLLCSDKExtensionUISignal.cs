/*
 * Models one numbered input signal whose name comes from a string field on the owner's UI
 * definition and whose on/off state is saved under ioSaved. An empty name marks the signal as
 * unused, which hides its button and blocks presses. Pressing the physical button toggles the
 * state, while raise and lower set it directly. All three go through handlePress, which requires
 * the signal to be active and used, then stores the state, refreshes the UI and calls
 * onStateChanged. setState stores and refreshes without notifying anyone.
 */
using System;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUISignal : CPLLCSDKExtensionUIStatusButton
    {
        #region Constants
        public const string iconActive = "icRemoteButtonGreen";
        public const string iconInactive = "icRemoteButtonRed";
        public const string ftactive = "Active";
        public const string ftinactive = "Inactive";
        public const string UIPageIOBoardLabel = "Name of the input signal";
        #endregion

        #region Delegates
        public Action<bool> onStateChanged;
        #endregion

        #region Fields
        private int _number;
        private string _signalName = string.Empty;
        private bool _state;
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUISignal(ICPLLCOwner owner, int id, int number)
            : base(owner, $"SIGNAL-{number}", id, new CPLLCSDKUIXButton() { index = number - 1, hasAction = true,hasNavigation = false, hasStatusIcon = true, uiText = "Empty" })
        {
            Number = number;
            hasSequence = false; // the default for all messengers for actions is to add them to the Sequence DropDown which is totally annoying...
            hasEvent = false; // the default for all messengers for events is to create an advanced event which is totally annoying...
            triggerOnPress = false; // the default for all messengers for actions is to create an OnClick event when *no* advanced events exist, but we don't want that either...

            onButtonPressed = handleToggle; // the physical iPad button was pressed...
        }
        #endregion

        #region Properties
        public int Number
        {
            get { return _number; }
            private set { _number = value; }
        }

        public string SignalName
        {
            get { return _signalName; }
            private set { _signalName = value; }
        }

        public bool State
        {
            get { return _state; }
            private set { _state = value; }
        }

        public bool isUsed
        {
            get { return !string.IsNullOrEmpty(SignalName); }
        }

        public string ioName
        {
            get { return $"EXPANSIONSIGNAL-{Number}"; }
        }

        public string ioSaved
        {
            get { return $"EXPANSIONSTATE-{Number}"; }
        }

        public string caRaise
        {
            get { return $"RAISE-{Number}"; }
        }

        public string caLower
        {
            get { return $"LOWER-{Number}"; }
        }
        #endregion

        #region Attributes
        public override void establishAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishAttributes()");

            owner.UIDef.addString(ioName, $"SIGNAL-{Number}", UIPageIOBoardLabel, string.Empty, false, false);
            // Default false, so a signal that was never saved loads as inactive.
            addSaved(ioSaved, false);
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.retrieveAttributes()");

            // A null field becomes empty, and a name made only of spaces trims to empty, so such a
            // signal counts as unused.
            SignalName = owner.UIDef.getString(ioName)?.Trim() ?? string.Empty;
            State = getSaved(ioSaved, false);

            // The trimmed name becomes both the label and the button text, and an unnamed signal
            // is marked inactive.
            Label = SignalName;
            Value.text = SignalName;
            Value.active = isUsed; // don't display it if its NOT used...
        }
        #endregion

        #region Logic
        public override void establishActions()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishActions() USED: {isUsed}");

            base.establishActions();

            // Removes any actions under the per-signal names such as "RAISE-3". The list reaches
            // signals by name through raise and lower instead.
            removeAction(caRaise);
            removeAction(caLower);
        }

        public void raise()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.raise()");

            handlePress(true);
        }


        public void lower()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.lower()");

            handlePress(false);
        }


        private void handlePress(bool state)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.handlePress({state}) IsActive {isActive} IsUsed {isUsed}");
            // An unnamed or inactive signal ignores presses, so its stored state cannot change
            // this way.
            if ((!isActive) || (!isUsed)) return;

            setState(state);
            onStateChanged?.Invoke(state);
        }

        public override void initializeUI()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.initializeUI()");

            updateUI();
        }

        /// <summary>
        /// Unlike handlePress, this skips the isActive and isUsed checks and does not call
        /// onStateChanged, so state set from outside is not reported back.
        /// </summary>
        public void setState(bool state)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.setState({state})");

            State = state;
            storeSaved(ioSaved, state);

            updateUI();
        }

        private void updateUI()
        {
            // For example, State true gives the text "Active" with the green icon, and State false
            // gives "Inactive" with the red one. isUsed is passed along as well.
            updateUI(SignalName, State ? ftactive : ftinactive, State ? iconActive : iconInactive, Value.uiText, isUsed);
        }

        private void handleToggle()
        {
            // The toggle is based on the stored State, so two presses in a row return the signal
            // to where it started.
            handlePress(!State);
        }
        #endregion
    }
}
