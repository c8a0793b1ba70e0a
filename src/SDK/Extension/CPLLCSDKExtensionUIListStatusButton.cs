/*
 * Holds a fixed pool of status buttons, all created up front to the maximum, of which only the
 * first Count are rendered. Link routes each button's press to handlePress with that button's
 * index, and handlePress reports it through onButtonPressed. setCount chooses how many buttons are
 * shown, and setItem writes a label, status, icon and button text into one slot. Properties and
 * initializeUI are passed to every button in the pool, while actions and events are passed on only
 * when the list was built with hasAction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.SDK.Extension {

	public class CPLLCSDKExtensionUIListStatusButton : CPLLCSDKExtensionUIBase {
		#region Constants
		public const int cMaximum = 25;
		#endregion
		#region Callback Actions
		public Action<int> onButtonPressed;
		#endregion
		#region Read-write Properties
		private List<CPLLCSDKExtensionUIStatusButton> _Buttons = new List<CPLLCSDKExtensionUIStatusButton>();
		public List<CPLLCSDKExtensionUIStatusButton> Buttons {
			get { return _Buttons; }
			private set { _Buttons = value; }
		}
		private int _Count;
		public int Count {
			get { return _Count; }
			private set { _Count = value; }
		}
		private int _Maximum;
		public int Maximum {
			get { return _Maximum; }
			private set { _Maximum = value; }
		}
		#endregion
		#region Constructors
		public CPLLCSDKExtensionUIListStatusButton(ICPLLCOwner owner, string type, int id, int maximum = cMaximum, bool hasAction = false, bool hasStatusIcon = false) {
			setOwner(owner);
			setSettings(owner?.Settings);
			setElementType(type);
			setElementId(id);
			// The pool size is fixed here as Maximum and never grows, so setCount and setItem are
			// both bounded by it.
			setItemCount(Math.Max(0, maximum));
			setHasActions(hasAction);
			setHasEvents(hasAction);
			Prefix = "btnsStatus";
			Maximum = getItemCount();
			for (int i = 0; i < getItemCount(); ++i) {
				CPLLCSDKUIXButton button = new CPLLCSDKUIXButton {
					index = i,
					hasAction = hasAction,
					hasNavigation = false,
					hasStatusIcon = hasStatusIcon,
				};
				// Button names are the list type plus a 1-based number, so type "Relay" gives
				// "Relay 001", and ids run from id to id + maximum - 1.
				CPLLCSDKExtensionUIStatusButton item = new CPLLCSDKExtensionUIStatusButton(owner, string.Format(@"{0} {1:D3}", type, i + 1), id + i, button);
				item.hasSequence = hasAction;
				item.hasEvent = hasAction;
				Buttons.Add(item);
			}
		}
		#endregion
		#region Base Implementations
		public override void Dispose() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListStatusButton.Dispose " + GetType().Name + " done");
			foreach (var button in Buttons) button.Dispose();
		}
		public override void Link(bool isTesting = false) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.Link {1} - {2}", new object[] { Id, GetType().Name, isTesting}));
            base.Link(isTesting);
			foreach (var button in Buttons) {
				int buttonIndex = button.Value.index;
	
				button.onConsole = onConsole;
				button.onException = onException;
				button.onButtonPressed = delegate () {
					handlePress(buttonIndex);
				};
			}
		}
		public override void establishProperties() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.establishProperties {1} - {2}", new object[] { Id, GetType().Name, getItemCount() }));
			foreach (var button in Buttons) {
				button.establishProperties();
			}
		}
		public override void establishActions() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.establishActions {1} - {2}", new object[] { Id, GetType().Name, getHasActions() }));
			// A list built without hasAction registers no actions for its buttons.
			if (!getHasActions()) return; 
			foreach (var button in Buttons) {
				button.establishActions();
			}
		}
		protected virtual void handlePress(int index) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.handlePress {1} - {2}", new object[] { Id, GetType().Name, index }));
			onButtonPressed?.Invoke(index);
		}
		public override void establishEvents() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.establishEvents {1} - {2}", new object[] { Id, GetType().Name, getHasEvents() }));
			if (!getHasEvents()) return;
			foreach (var button in Buttons) {
				button.establishEvents();
			}
		}
		public override string createUI(int indent = 12) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.createUI {1} - {2} {3}", new object[] { Id, GetType().Name, indent, Count }));
			// Zero visible buttons render nothing and a single button renders as is. Two or more
			// are indented one tab and wrapped in a control group.
			if (Count < 2) return Count == 1 ? Buttons[0].createUI(indent) : string.Empty;
			StringBuilder builder = new StringBuilder();
			for (int i = 0; i < Count; ++i) builder.Append(Buttons[i].createUI(indent + CPLLCSDKUIX.tabIndent));
			return CPLLCSDKUIX.uiControlGroupBegin(indent) + builder.ToString() + CPLLCSDKUIX.uiControlGroupEnd(indent);
		}
		public void setCount(int count) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.setCount {1} - {2} {3}", new object[] { Id, GetType().Name, count, Maximum}));
			// Count is clamped to the range 0 to Maximum: with Maximum 25, setCount(30) shows 25
			// buttons and setCount(-1) shows none.
			Count = Math.Max(0, Math.Min(count, Maximum));
		}
		public void setItem(int index, string label, string status, string button, string icon = "") {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListStatusButton.setStatus {1} - {2} {3} {4} {5}", new object[] { Id, GetType().Name, index, label, status, button }));
			// Indexes outside the pool are ignored, while slots at or beyond Count are still
			// updated but stay hidden until Count grows.
			if (index < 0 || index >= Maximum) return;
			Buttons[index].setStatus(label, status, icon, button);
        }
		public override void initializeUI() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListStatusButton.initializeUI " + GetType().Name + "");
			// Every button in the pool is initialized, including those beyond Count.
			foreach (var button in Buttons) {
				button.initializeUI();
			}
		}
		#endregion
	}
}
