/*
 * Turns a button list into an interlocked group with one current selection, raising a pressed and
 * an unpressed event for each button. establishEvents registers both events for every active
 * button. raisePressed sends unpressed for the previously pressed index before pressed for the new
 * one, then remembers the new index. restore presses the last selection again if it still exists,
 * or else the first active button.
 */
using System.Linq;

namespace SOLNOTEC.SDK.Extension {
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList {

		/// <summary>
		/// Starts at -1, and raisePressed sends an unpressed event only when find(lastIndex)
		/// returns a button.
		/// </summary>
		private int _lastIndex = -1;
		private int lastIndex {
			get { return _lastIndex; }
			set { _lastIndex = value; }
		}

		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string type, int id, string item, int number = cMaximum) : base (owner, type, id, item, number) {
			Prefix = "btnInterlock";
			Example = "Choose Selection";
        }

		private static string createEventPressed(int index) {
			// Event names use the 1-based index padded to three digits, so index 0 gives
			// "button001Pressed".
			return string.Format("button{0:D3}Pressed", index + 1);
		}

		private static string createEventUnpressed(int index) {
			return string.Format("button{0:D3}Unpressed", index + 1);
		}

		public string Current {
            get { return getLabel(); }
        }

		public void setMode(string mode) {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListInterlock.setMode " + GetType().Name + " - " + mode);
			CPLLCSDKExtensionUIButton button = find(mode);
			// Modes that match no button are ignored, and the selection stays as it was.
			if (button != null) select(button);
		}

		public override void restore() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListInterlock.restore {1} - {2} {3}", new object[] { Id, GetType().Name, Last, isActive }));
			if (find(Last) != null) {
				press(Last);
			} else {
				CPLLCSDKExtensionUIButton selection = Buttons.FirstOrDefault(b => b.Value.active);
				if (selection != null) press(selection.Value.index);
			}
		}

		public override void establishEvents() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListInterlock.establishEvents " + GetType().Name + "");
			foreach (var button in Buttons) {
				var idx = button.Value.index;
				removeEvent(createEventPressed(idx));
                removeEvent(createEventUnpressed(idx));
                // Both events are removed for every button, but only active buttons get them back.
                if (button.Value.active) {
					addEvent(createEventPressed(idx), button.Value.text + " selected");
					addEvent(createEventUnpressed(idx), button.Value.text + " unselected");
				}
			}
			setHasEvents(true);
		}

		protected override void raisePressed(int index) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListInterlock.raisePressed {1} - {2},{3}", new object[] { Id, GetType().Name, lastIndex, index }));
			if (find(lastIndex) != null) {
				// Pressing the button that is already selected raises only its pressed event
				// again, with no unpressed event.
				if (lastIndex != index) raiseEvent(createEventUnpressed(lastIndex));
			}
			raiseEvent(createEventPressed(index));
			lastIndex = index;
		}
	}
}
