/*
 * Builds a fixed set of navigation buttons, one per item, each pointing to a numbered page, and
 * passes every lifecycle call on to them. The constructor creates the buttons. Link wires each
 * button's press to handlePress with that button's own index, and handlePress reports the index
 * through onButtonPressed. Attributes, properties and actions are passed to every button, while
 * createUI and initializeUI cover only buttons whose value is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SOLNOTEC.SDK.Extension {
	public class CPLLCSDKExtensionUIListNavigation : CPLLCSDKExtensionUIBase {

		#region Constants
		public const int cMaximum = 10;
		#endregion
		#region Callback Actions
		public Action<int> onButtonPressed;
		#endregion
		#region Read-write Properties
		private List<CPLLCSDKExtensionUIButton> _Buttons = new List<CPLLCSDKExtensionUIButton>();
		public List<CPLLCSDKExtensionUIButton> Buttons {
			get { return _Buttons; }
			private set { _Buttons = value; }
		}
		#endregion
		#region Constructors
		public CPLLCSDKExtensionUIListNavigation(ICPLLCOwner owner, string type, int id, int number = cMaximum) {
			setOwner(owner);
			setElementType(type);
			setElementId(id);
			// A negative count is clamped to zero, which leaves the list empty.
			setItemCount(Math.Max(0, number));
			Prefix = "btnsNav";
			hasVisible = false;
			hasEnable = false;
			for (int i = 0; i < getItemCount(); ++i) {
				CPLLCSDKUIXButton button = new CPLLCSDKUIXButton {
					index = i,
					icon = @"img-002",
					text = "NAVIGATION",
					hasNavigation = true,
					navigation = string.Format(@"page-{0:D3}", (i + 1)),
				};
				// For i = 0 the button is named "Navigation001", navigates to "page-001" and takes
				// id + 0, so the list uses consecutive ids starting at id.
				Buttons.Add(new CPLLCSDKExtensionUIButton(getOwner(), string.Format("Navigation{0:D3}", (i + 1)), id + i, button) {
					usePress = false,
					hasSequence = false,
					hasVisible = false,
					hasEnable = false,
				});
			}

        }
		#endregion
		#region Base Implementations
		public override void Dispose() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListNavigation.Dispose " + GetType().Name + " done");
			foreach (var button in Buttons) button.Dispose();
		}
		public override void Link(bool isTesting = false) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListNavigation.Link {1} - {2}", new object[] { Id, GetType().Name, isTesting }));
			base.Link(isTesting);

			foreach (var button in Buttons) {
				// The index is read once here, so each delegate reports its own button's position.
				int buttonIndex = button.Value.index;

				// Logging and exception callbacks are copied onto each button, so they must be set
				// on this element before Link runs.
				button.onConsole = onConsole;
				button.onException = onException;
				button.onButtonPressed = delegate () {
					handlePress(buttonIndex);
				};
			}
		}
		public override void establishAttributes() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListNavigation.establishAttributes " + GetType().Name + "");
			foreach (var button in Buttons) {
				// Attribute names are 1-based, so index 0 becomes "Label 1".
				button.establishAttributes(string.Format("Label {0}", button.Value.index + 1), "Label of the navigation button");
			}
		}
		public override void retrieveAttributes() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListNavigation.retrieveAttributes " + GetType().Name + "");
			foreach (var button in Buttons) {
				button.retrieveAttributes();
				// The configured text is copied into uiFeedback after the attributes are read, so
				// the two match.
				button.Value.uiFeedback = button.Value.text;
			}
		}
		public override void establishProperties() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListNavigation.establishProperties " + GetType().Name + "");
			foreach (var button in Buttons) {
				button.establishProperties();
			}
		}
		public override void establishActions() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListNavigation.establishActions " + GetType().Name + "");
			foreach (var button in Buttons) {
				button.establishActions();
			}
        }
		protected virtual void handlePress(int index) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListNavigation.handlePress {1} - {2}", new object[] { Id, GetType().Name, index }));
			onButtonPressed?.Invoke(index);
		}
		public override string createUI(int indent = UINestedPropertyIndent) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListNavigation.createUIDevice {1} - {2}", new object[] { Id, GetType().Name, indent }));
			StringBuilder sb = new StringBuilder();
			// Inactive buttons produce no UI and are not initialized, though they still get
			// attributes, properties and actions.
			foreach (var button in Buttons.Where(b => b.Value.active)) {
				sb.Append(button.createUI(indent));
			}
			return sb.ToString();
		}
		public override void initializeUI() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListNavigation.initializeUI " + GetType().Name + "");
			foreach (var button in Buttons.Where(b => b.Value.active)) {
				button.initializeUI();
			}
		}
		#endregion
	}
}
