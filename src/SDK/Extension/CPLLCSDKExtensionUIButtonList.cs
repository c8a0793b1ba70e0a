/*
 * Manages a list of up to fifty preset buttons, each with a name and an icon, that can be pressed
 * from the UI, chosen by name through a select action, or stepped through in order. The names and
 * icons come either from per-button parameters or, when fromDevice is set, from items handed in
 * through setItems. retrieveAttributes fills each button, marks it active only when it has a name,
 * publishes the active names as available values and restores the saved selection. The active
 * flags then drive Count, the events, the actions and the UI, so retrieveAttributes has to run
 * before those. Every press path ends in handlePress, which records the selection and then raises
 * the callbacks.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUIButtonList : CPLLCSDKExtensionUIBase {
        #region Constants

        /// <summary>
        /// Default button count used when the constructor is given no number.
        /// </summary>
        public const int cMaximum = 10;
        /// <summary>
        /// Hard upper bound applied to the requested button count in the constructor.
        /// </summary>
        public const int cLimit = 50;
        /// <summary>
        /// Property that holds the available values offered by the select action; the action is
        /// tied to it by name.
        /// </summary>
        public const string prValues = "presentValues";

        #endregion

        #region Internal Members

        /// <summary>
        /// Receives the icon and then the text of the newly selected button.
        /// </summary>
        public Action<string, string> onStateChanged;

        public Action<int> onButtonPressed;
        public Action<int, int> onButtonRepeat;
        /// <summary>
        /// Receives the text of the pressed button, after selection and the other press callbacks
        /// have run.
        /// </summary>
        public Action<string> onValueChanged;
        #endregion

        #region Private Members

        /// <summary>
        /// Default example passed with each button's parameters in establishAttributes.
        /// </summary>
        private string _example = "Living Room|fal-fw fa-couch";
        private string[] _params;
        #endregion

        #region Extended Members

        private bool _fromDevice;

        /// <summary>
        /// Upper bound for the repeat count of the select action; 0 or less registers the action
        /// without a count.
        /// </summary>
        private int _repeat;
        private string _repeatName = "repeat";
        /// <summary>
        /// Device-supplied rows from setItems, indexed by button position; only the first two
        /// entries of each row are read as name and icon.
        /// </summary>
        private readonly List<string[]> _items = new List<string[]>();
        private string itemKey;
        private string itemParameter;

        #endregion

        /// <summary>
        /// The requested count is clamped to 0..cLimit, so 60 gives 50 buttons and -3 gives none.
        /// Button element ids run from id to id + count - 1.
        /// </summary>
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string type, int id, string item, int number = cMaximum) {
            if (string.IsNullOrWhiteSpace(item))
                throw new ArgumentException("The item is required.", "item");

            setOwner(owner);
            setSettings(owner?.Settings);
            setElementType(type);
            setElementId(id);
            setItemCount(Math.Max(0, Math.Min(number, cLimit)));

            Item = item.Trim();
            itemKey = CPLLCSDKUIX.uiRemoveSpaces(Item);
            // Lower-cases only the first character of itemKey, so an itemKey of "Scene" becomes
            // "scene". An empty itemKey would make the index throw.
            itemParameter = string.Format("{0}{1}", char.ToLowerInvariant(itemKey[0]), itemKey.Substring(1));

            Parameters = new string[] {
                       Item.ToLowerInvariant() + " name",
                       "icon"
                   };
            Prefix = "BL";
            hasVisible = false;
            hasEnable = false;

            // Each button is keyed by ioText(i) and carries its position in index, which is what
            // find, handlePress and the saved selection all use.
            for (int i = 0; i < getItemCount(); i++)
                Buttons.Add(new CPLLCSDKExtensionUIButton(getOwner(), ioText(i), id + i, new CPLLCSDKUIXButton { index = i }) {
                    hasSequence = false,
                    hasEvent = false,
                    triggerOnPress = false
                });
        }

        public string Item { get; private set; }

        public List<CPLLCSDKExtensionUIButton> Buttons { get; private set; } = new List<CPLLCSDKExtensionUIButton>();

        /// <summary>
        /// Position of the selected button, or -1 when nothing is selected.
        /// </summary>
        public int Last { get; protected set; } = -1;

        public string[] Parameters {
            get => _params;
            set => _params = value;
        }

        public string Example {
            get => _example;
            set => _example = value;
        }

        public List<string[]> Values { get; private set; } = new List<string[]>();

        public bool fromDevice {
            get => _fromDevice;
            set => _fromDevice = value;
        }

        public int Repeat {
            get => _repeat;
            set => _repeat = value;
        }

        public string RepeatName {
            get => _repeatName;
            set => _repeatName = value;
        }

        #region Initialize UI

        /// <summary>
        /// Builds a button's key from its one-based position padded to two digits, e.g. "scene"
        /// with index 0 gives "scene01" and index 9 gives "scene10".
        /// </summary>
        public string ioText(int index) {
            return string.Format("{0}{1:D2}", itemParameter, index + 1);
        }

        /// <summary>
        /// Same numbering as ioText but with the item name and a space, e.g. "Scene 03" for index
        /// 2.
        /// </summary>
        public string ioLabel(int index) {
            return string.Format("{0} {1:D2}", Item, index + 1);
        }

        public string ioSave => "save" + itemKey;
        public string selectAction => "select" + itemKey;
        public string selectName => "Select " + Item;

        public string selectParameter => itemParameter;

        #endregion

        #region Methods

        private string prSelect() {
            return pr("Select");
        }

        /// <summary>
        /// Event name for a button, one-based: index 0 gives "Press1". raisePressed and
        /// establishEvents must use the same name.
        /// </summary>
        private static string prSelect(int index) {
            return string.Format("Press{0}", index + 1);
        }

        #endregion

        #region Implement Base

        public override void Dispose() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [Dispose]");
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
                button.Dispose();
        }

        /// <summary>
        /// Wires each child button's press to handlePress with its own position, so UI presses take
        /// the same path as press and next.
        /// </summary>
        public override void Link(bool isTesting = false) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [Link] isTesting = {2}", Id, getElementType(), isTesting));

            base.Link(isTesting);

            foreach (CPLLCSDKExtensionUIButton button in Buttons) {
                // Copied into a local so each lambda captures its own button's index and not a
                // shared loop variable.
                int index = button.Value.index;
                button.onConsole = consoleAction;
                button.onException = onException;
                button.onButtonPressed = () => handlePress(index, 1);
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns null both for positions out of range and for inactive buttons, so a Last of -1
        /// or a button with no name reads as "no selection".
        /// </summary>
        protected CPLLCSDKExtensionUIButton find(int index) {
            if (index < 0 || index >= Buttons.Count)
                return null;
            CPLLCSDKExtensionUIButton result = Buttons[index];
            if (!result.Value.active)
                return null;
            return result;
        }

        /// <summary>
        /// Buttons are held in index order, so when two buttons share a name the lowest index wins.
        /// </summary>
        protected CPLLCSDKExtensionUIButton find(string text) {
            if (string.IsNullOrEmpty(text))
                return null;
            return Buttons.Find(button => button.Value.text == text);
        }

        /// <summary>
        /// Clears any earlier rows first, and a null argument leaves the list empty. Extra rows
        /// beyond the button count are dropped, and null rows become empty arrays. The rows are
        /// only read by retrieveAttributes, so call this before it.
        /// </summary>
        public void setItems(IEnumerable<string[]> items) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [setItems]");
            _items.Clear();
            if (items == null)
                return;
            foreach (string[] item in items.Take(getItemCount()))
                _items.Add(item ?? new string[] { });
        }

        /// <summary>
        /// Always returns exactly `required` trimmed strings. Missing rows, short rows and null
        /// entries become empty, e.g. row ["Kitchen "] with required 2 gives ["Kitchen", ""].
        /// </summary>
        private string[] getItem(int index, int required) {
            string[] result = new string[required];
            for (int i = 0; i < required; i++)
                result[i] = index < _items.Count && i < _items[index].Length ? (_items[index][i]?.Trim() ?? string.Empty) : string.Empty;
            return result;
        }

        /// <summary>
        /// Counts only buttons that have a name; recomputed on each read.
        /// </summary>
        public int Count {
            get {
                return Buttons.Count(button => button.Value.active);
            }
        }

        public string getLabel() {
            CPLLCSDKExtensionUIButton button = find(Last);
            return button?.Value.text ?? string.Empty;
        }

        public string getIcon() {
            CPLLCSDKExtensionUIButton button = find(Last);
            return button?.Value.icon ?? string.Empty;
        }

        public override void establishAttributes() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishAttributes]");

            // Per-button parameters are declared only when names come from configuration, not from
            // the device. The saved selection slot is declared in both cases.
            if (!fromDevice)
                for (int i = 0; i < getItemCount(); i++)
                    addParameters(ioText(i), ioLabel(i), Parameters, Example);
            addSaved<long>(ioSave, 0);
        }

        public override void retrieveAttributes() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [retrieveAttributes]");
            string[] values;
            List<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue> all = new List<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue>();
            // At least two values are requested so that values[0] (name) and values[1] (icon)
            // always exist, even with fewer Parameters.
            int required = Math.Max(2, Parameters?.Length ?? 0);
            Values.Clear();
            foreach (CPLLCSDKExtensionUIButton button in Buttons) {
                int index = button.Value.index;
                // When fromDevice is set, the device rows from setItems are used, so they must be
                // set before this call.
                values = fromDevice ? getItem(index, required) : getParameters(ioText(index), required);
                button.Value.text = values[0];
                button.Value.uiText = button.Value.text;
                button.Value.icon = values[1];
                button.Value.active = !string.IsNullOrEmpty(button.Value.text);
                Values.Add(values);
                if (button.Value.active)
                    all.Add(CPLLCIO.CreateAvailableValue(button.Value.text, button.Value.text));
            }
            // Removed and re-added so a second retrieval replaces the available list instead of
            // adding to it.
            removeProperty(prValues);
            addProperty<IEnumerable<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityAvailableValue>>(prValues).Value = all;

            // The stored value is one-based with 0 meaning none: a stored 3 gives Last 2, and a
            // stored 0 gives -1. If that button has since lost its name, find returns null and the
            // selection is cleared.
            Last = (int)getSaved<long>(ioSave, 0) - 1;
            if (find(Last) == null)
                Last = -1;

            initializeUI();
        }

        public override void establishProperties() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishProperties]");
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
                button.establishProperties();
            // The range property is rebuilt on each call and exists only when Repeat is positive;
            // its bounds 1..Repeat limit the count offered with the select action.
            removeProperty(prSelect());
            if (Repeat > 0)
                addProperty<Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValueRange>(prSelect()).Value = new Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValueRange(1, Repeat, 1);
        }

        public override void establishActions() {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [establishActions] {2}", Id, getElementType(), Count));
            foreach (CPLLCSDKExtensionUIButton button in Buttons)
                button.establishActions();
            // Always removed first so a rebuild does not leave a stale action, and no action is
            // added when no button has a name.
            removeAction(selectAction);
            if (Count == 0)
                return;
            if (Repeat > 0)
                addSequenceAction<string, long>(selectAction, selectName, selectParameter, RepeatName, selectActionHandler, 1, prValues, prSelect());
            else
                addSequenceAction<string>(selectAction, selectName, selectParameter, selectActionHandler, null, null, prValues);
        }

        private void selectActionHandler(string text) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [selectActionHandler] " + text);
            selectActionHandler(text, 1);
        }

        private void selectActionHandler(string text, long times) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [selectActionHandler] text = {2} times = {3}", Id, getElementType(), text, times));
            CPLLCSDKExtensionUIButton button = find(text);
            if (button != null)
                handlePress(button.Value.index, (int)Math.Max(1, Math.Min(Math.Max(1, Repeat), times)));
        }

        /// <summary>
        /// Does nothing when the element is inactive or the position has no active button.
        /// Otherwise it selects first, so Last is already updated when the callbacks run.
        /// </summary>
        protected virtual void handlePress(int index, int times = 1) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [handlePress] index = {2} times = {3} isActive = {4}", Id, getElementType(), index, times, isActive));
            if (!isActive)
                return;
            CPLLCSDKExtensionUIButton button = find(index);
            if (button == null)
                return;
            select(button);
            onButtonPressed?.Invoke(index);
            onButtonRepeat?.Invoke(index, times);
            onValueChanged?.Invoke(button.Value.text);
        }

        protected void select(CPLLCSDKExtensionUIButton button) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [select] index = {2} hasEvents = {3}", Id, getElementType(), button.Value.index, getHasEvents()));
            Last = button.Value.index;
            // Saved one-based so that 0 stays free to mean "no selection" for retrieveAttributes.
            storeSaved<long>(ioSave, Last + 1);
            if (getHasEvents())
                raisePressed(Last);
            onStateChanged?.Invoke(button.Value.icon, button.Value.text);
        }

        protected virtual void raisePressed(int index) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [raisePressed] index = {2}", Id, getElementType(), index));
            raiseEvent(prSelect(index));
        }

        public void press(int index) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [press] index = {2}", Id, getElementType(), index));
            handlePress(index, 1);
        }

        /// <summary>
        /// Replays the stored selection through handlePress, so all press callbacks and events fire
        /// again; nothing happens when no active button is selected.
        /// </summary>
        public virtual void restore() {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [restore] last = {2} isActive = {3}", Id, getElementType(), Last, isActive));
            if (find(Last) != null)
                handlePress(Last, 1);
        }

        /// <summary>
        /// Moves to the first active button after Last and wraps to the first active one. With
        /// active positions 0, 2 and 5: Last 2 gives 5, Last 5 gives 0, and Last -1 gives 0.
        /// </summary>
        public void next() {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [next] last = {2}", Id, getElementType(), Last));
            List<CPLLCSDKExtensionUIButton> all = Buttons.Where(button => button.Value.active).ToList();
            if (all.Count == 0)
                return;
            CPLLCSDKExtensionUIButton next = all.FirstOrDefault(isAfterLast) ?? all[0];
            handlePress(next.Value.index, 1);
        }

        #endregion

        #region Events

        /// <summary>
        /// Every button's event is removed, but only named buttons get one back, labelled with
        /// their name. Turning on hasEvents is what lets select raise them.
        /// </summary>
        public override void establishEvents() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishEvents]");
            foreach (CPLLCSDKExtensionUIButton button in Buttons) {
                int index = button.Value.index;
                removeEvent(prSelect(index));
                if (button.Value.active)
                    addEvent(prSelect(index), "Pressed " + button.Value.text);
            }
            setHasEvents(true);
        }

        #endregion

        #region Implement UI

        public override string createUI(int indent = UINestedPropertyIndent) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [createUI] indent {2}", Id, getElementType(), indent));
            StringBuilder builder = new StringBuilder();

            // Only buttons with a name are emitted into the UI.
            foreach (CPLLCSDKExtensionUIButton button in Buttons.Where(button => button.Value.active))
                builder.Append(button.createUI(indent));

            return builder.ToString();
        }

        public override void initializeUI() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [initializeUI]");
            foreach (CPLLCSDKExtensionUIButton button in Buttons) {
                button.initializeUI();
                // Each button's visibility and enabled state follow whether it has a name.
                button.updateUI(button.Value.active, button.Value.active);
            }
        }

        #endregion

        #region Internal functions

        private bool isAfterLast(CPLLCSDKExtensionUIButton button) {
            return button.Value.index > Last;
        }

        #endregion
    }

}
