/*
 * Represents one list-item button that renders a single "buttonItem" UI line and passes presses on
 * to two optional callbacks. The constructor stores the owner, type and id, and uses the type
 * string as the first label, while Source and ItemLabel are rendered as given. establishProperties
 * registers the label property, and establishActions re-registers the command named by Id when
 * hasAction is true. initializeUI or setLabel push Label into the label property, and each press
 * reaches handleSelect, which notifies callers only while the element is active.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension {

	public class CPLLCSDKExtensionUIListButton : CPLLCSDKExtensionUIBase {
		#region Constants
		public const int totalIDs = 1;
		#endregion
		#region Delegates
		/// <summary>
		/// Both callbacks are optional; handleSelect calls onButtonPressed first and then
		/// onButtonArgs with the action's arguments.
		/// </summary>
		public Action onButtonPressed;
		public Action<List<string>> onButtonArgs;
		#endregion
		#region Constructors
		public CPLLCSDKExtensionUIListButton(ICPLLCOwner owner, string type, int id, string source, string itemLabel) {
			setOwner(owner);
			setElementType(type);
			setElementId(id);
			Prefix = "btnList";
			// The label starts as the element type, and only initializeUI or setLabel write it to
			// the UI property.
			Label = type;
			Source = source;
			ItemLabel = itemLabel;
		}
		#endregion
		#region Read-Write Properties
		private string _Label;
		public string Label {
			get { return _Label; }
            set { _Label = value; }
		}
		private string _Source;
		public string Source {
			get { return _Source; }
            set { _Source = value; }
		}
		private string _ItemLabel;
		public string ItemLabel {
			get { return _ItemLabel; }
            set { _ItemLabel = value; }
		}
		private bool _hasAction = true;
		public bool hasAction {
			get { return _hasAction; }
            set { _hasAction = value; }
		}
		/// <summary>
		/// Defaults to an empty JSON object, and createUI emits it only when hasAction is true.
		/// </summary>
		private string _ActionParameters = "{}";
		public string ActionParameters {
			get { return _ActionParameters; }
            set { _ActionParameters = value; }
		}
		/// <summary>
		/// A null or empty Navigation drops both navigation fields in createUI, so
		/// NavigationParameters has no effect without it.
		/// </summary>
		private string _Navigation;
		public string Navigation {
			get { return _Navigation; }
            set { _Navigation = value; }
		}
		private string _NavigationParameters;
		public string NavigationParameters {
			get { return _NavigationParameters; }
            set { _NavigationParameters = value; }
		}
		#endregion
		#region Read-Only Properties
		public string prLabel {
			get { return pr("label"); }
		}
		/// <summary>
		/// The action command name is the element Id itself, so establishActions and createUI name
		/// the same action.
		/// </summary>
		public string caCommand {
			get { return Id; }
		}
		#endregion
		#region Base Implementations
		public override void Dispose() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListButton.Dispose " + GetType().Name + " done");
		}
		public override void establishProperties() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListButton.establishProperties " + GetType().Name + " - " + Source);
			base.establishProperties();
			addProperty<string>(prLabel);
		}
		public override void establishActions() {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListButton.establishActions {1} - {2}", new object[] { Id, GetType().Name, hasAction }));
			// The command is removed before the conditional add, so a later call with hasAction
			// false leaves it unregistered.
			removeAction(caCommand);
			if (hasAction) addUIArgsAction(caCommand, handleSelect);
		}
		protected virtual void handleSelect(List<string> args) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListButton.handleSelect {1} - {2}", new object[] { Id, GetType().Name, isActive }));
			// Presses on an inactive element are dropped, and neither callback runs.
			if (!isActive) return;
			onButtonPressed?.Invoke();
			onButtonArgs?.Invoke(args);
		}
		public override string createUI(int indent = UINestedPropertyIndent) {
			onConsole?.Invoke(string.Format("{0} CPLLCSDKExtensionUIListButton.createUI {1} - {2}", new object[] { Id, GetType().Name, indent }));
			// Navigation "page-002" adds both the navigation field and its parameters, while an
			// empty Navigation emits neither.
			bool isNavigation = !string.IsNullOrEmpty(Navigation);
			return CPLLCSDKUIX.uiBeginOfLine("buttonItem", indent) +
			CPLLCSDKUIX.uiId(Id) +
			CPLLCSDKUIX.uiLabel(prLabel) +
			CPLLCSDKUIX.uiSource(Source) +
			CPLLCSDKUIX.uiItemLabel(ItemLabel) +
			(hasAction ? CPLLCSDKUIX.uiAction(caCommand) : string.Empty) +
			(hasAction ? CPLLCSDKUIX.uiActionParameters(ActionParameters) : string.Empty) +
			(isNavigation ? CPLLCSDKUIX.uiNavigation(Navigation) : string.Empty) +
			(isNavigation ? CPLLCSDKUIX.uiNavigationParameters(NavigationParameters) : string.Empty) +
			uiCommon() +
			CPLLCSDKUIX.uiEndofLine(true);
		}
		public override void initializeUI() {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListButton.initializeUI " + GetType().Name + " - " + Label);
			setProperty(prLabel, Label);
		}
		public void setLabel(string label) {
			onConsole?.Invoke(Id + " CPLLCSDKExtensionUIListButton.setLabel " + GetType().Name + " - " + label);
			Label = label;
			// Both the stored Label and the UI property are updated, so a later initializeUI
			// writes the same text again.
			setProperty(prLabel, Label);
		}
		#endregion
	}
}
