/*
 * Owns a fixed set of signals, all created in the constructor, with consecutive ids starting at id
 * and numbers starting at 1. Link forwards each signal's console, exception and state callbacks to
 * the list and tags state changes with the signal's zero-based position. retrieveAttributes loads
 * every signal and publishes the names of the used ones as presentValues. The two sequence actions
 * offer those names as choices, and a chosen name is mapped back to a signal that is then raised
 * or lowered. Count reflects names only after retrieveAttributes has loaded them, so
 * establishActions sees zero before that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

using SOLNOTEC.SDK.UIX;
using SOLNOTEC.BaseClass;
using System.Text;


namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUISignalList : CPLLCSDKExtensionUIBase
    {
        #region Constants
        public const int cMaximum = 20;
        public const int cLimit = 50;
        public const string caRaise = "active";
        public const string caLower = "Signal InActive";
        public const string cpSignal = "signals";
        public const string prValues = "presentValues";
        #endregion

        #region Delegates
        public Action<int, bool> onStateChanged;
        #endregion

        #region Fields
        private List<CPLLCSDKExtensionUISignal> _signals = new List<CPLLCSDKExtensionUISignal>();
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUISignalList(ICPLLCOwner owner, string type, int id, int number = cMaximum)
        {
            setOwner(owner);
            setSettings(owner?.Settings);
            setElementType(type);
            setElementId(id);
            // Clamps the count to the range 0 to 50, so 60 becomes 50, -3 becomes 0, and the
            // default is 20.
            setItemCount(Math.Max(0, Math.Min(number, cLimit)));

            Prefix = "SGNS";
            hasVisible = false;
            hasEnable = false;

            for (int i = 0; i < getItemCount(); i++)
            {
                // Signal i gets id id+i and number i+1, so a list with id 100 creates signals with
                // ids 100 to 119, numbered 1 to 20.
                Signals.Add(new CPLLCSDKExtensionUISignal(owner, id + i, i + 1));
            }
        }
        #endregion

        #region Properties
        public List<CPLLCSDKExtensionUISignal> Signals
        {
            get { return _signals; } private set { _signals = value; }
        }
        #endregion

        #region System Methods overridden
        public override void Dispose()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.Dispose()");
            foreach (var signal in Signals) signal.Dispose();
        }

        public override void Link(bool isTesting = false)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.Link({isTesting})");
            base.Link(isTesting);

            for (int i = 0; i < getItemCount(); i++)
            {
                int index = i; // NEED to declare the incrementor correctly *outside* the closure - else it the of the lifetime of the loop and ANY call will be the LAST index of the loop...
                var signal = Signals[i];

                signal.onConsole = (s) => { onConsole?.Invoke(s); };
                signal.onException = onException;
                // The index passed to onStateChanged is zero-based, one less than the signal's
                // Number.
                signal.onStateChanged = (b) => { onStateChanged?.Invoke(index, b); };
                signal.Link(isTesting);
            }
        }

        private CPLLCSDKExtensionUISignal findSignal(string input)
        {
            if (string.IsNullOrEmpty(input)) return null;

            // Returns the first signal with that name, so later signals that share the name are
            // never reached. Returns null when nothing matches, and the handlers then do nothing.
            return Signals.Find(signal => (input == signal.SignalName));
        }

        public List<CPLLCSDKExtensionUISignal> Used
        {
            get { return Signals.Where(signal => signal.isUsed).ToList(); }
        }

        public int Count
        {
            get { return Signals.Count(signal => signal.isUsed); }
        }
        #endregion

        #region Attributes
        public override void establishAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishAttributes() COUNT: {getItemCount()}");
            foreach (var signal in Signals) signal.establishAttributes();
        }

        public override void retrieveAttributes()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.retrieveAttributes()");
            List<DriverEntityAvailableValue> values = new List<DriverEntityAvailableValue>();

            foreach (var signal in Signals)
            {
                signal.retrieveAttributes();
                // Only named signals are listed, and each name serves as both the value and its
                // label.
                if (signal.isUsed) values.Add(CPLLCIO.CreateAvailableValue(signal.SignalName, signal.SignalName));
            }

            // The old property is removed before the refreshed list is added, so each retrieve
            // publishes only the current names.
            removeProperty(prValues);
            base.addProperty<IEnumerable<DriverEntityAvailableValue>>(prValues, null, null).Value = values;
            // Runs after every signal has loaded its name and state, so each button shows the
            // loaded values.
            initializeUI();
        }
        #endregion

        #region System Methods
        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishProperties()");

            foreach (var signal in Signals) signal.establishProperties();
        }
        #endregion

        #region Logic
        public override void establishActions()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishActions() COUNT: {Count}");

            foreach (var signal in Signals) signal.establishActions();

            removeAction(caRaise);
            removeAction(caLower);

            // With no named signals, both actions stay removed by the calls above.
            if (Count == 0) return;

            // The string parameter is chosen from presentValues, meaning a signal name, which
            // handleRaise resolves through findSignal.
            addSequenceAction<string>(caRaise, "Signal Active", cpSignal, handleRaise, null, null, prValues);
            addSequenceAction<string>(caLower, "Signal InActive", cpSignal, handleLower, null, null, prValues);
        }
        #endregion

        #region UI
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.createUI({indent}) {Count}");

            StringBuilder sb = new StringBuilder();

            // Only named signals are drawn, so the result is an empty string when Count is 0.
            foreach (var item in Used)
            {
                sb.Append(item.createUI(indent));
            }

            return sb.ToString();
        }

        public override void initializeUI()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.initializeUI()");
            foreach (var item in Signals) item.initializeUI();
        }
        #endregion

        #region Event Handlers
        private void handleRaise(string input)
        {
            findSignal(input)?.raise();
        }

        private void handleLower(string input)
        {
            findSignal(input)?.lower();
        }
        #endregion
    }
}
