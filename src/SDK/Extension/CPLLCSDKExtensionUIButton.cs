/*
 * Wraps one button description as a driver UI element. The constructor binds it to an owner and
 * writes the element Id onto the button; the lifecycle hooks then register label and icon
 * properties, a sequence action, a press command and a press event, all named from that Id. Every
 * route into a press (the sequence action, the UI command, or press()) ends in handlePress, which
 * does nothing unless the owner is licensed and enabled. createUI writes a line that refers to the
 * same ids, so those registrations must exist for the generated UI to work.
 */
using System;
using System.Collections.Generic;
namespace SOLNOTEC.SDK.Extension {
    /// <summary>
    /// Modern Forms SDK Extension UI support for button UI elements.
    /// </summary>
    public class CPLLCSDKExtensionUIButton : CPLLCSDKExtensionUIBase {
        public const int totalIDs = 1; // The number of controls used in this UI Element
        public Action onButtonPressed;
        public Action<List<string>> onButtonArgs;
        private CPLLCSDKUIXButton _button;
        /// <summary>
        /// A null type falls back to the button's text. The button itself must not be null, because
        /// the other constructor writes its id.
        /// </summary>
        public CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string type, int id, CPLLCSDKUIXButton button) : this(owner, type ?? button.text, id, button, "solnotecSDKextensionUI_Button") {
        }
        /// <summary>
        /// Subclasses use this overload to pass their own prefix, which changes every id the
        /// element generates.
        /// </summary>
        protected CPLLCSDKExtensionUIButton(ICPLLCOwner owner, string type, int id, CPLLCSDKUIXButton button, string prefix) {
            setOwner(owner);
            setSettings(owner?.Settings);
            setElementType(type);
            setElementId(id);
            Prefix = prefix;
            _button = button;
            // Prefix and element id must be set before this line because Id is built from them.
            // For example, the default prefix with id 3 gives
            // "solnotecSDKextensionUI_Button_id_p3".
            Value.id = Id;
        }
        public CPLLCSDKUIXButton Value {
            get { return _button; }
            set { _button = value; }
        }
        /// <summary>
        /// Only adds the " [Use Press for Email]" suffix to the sequence action's friendly name.
        /// </summary>
        private bool _usePress = true;
        public bool usePress {
            get { return _usePress; }
            set { _usePress = value; }
        }
        /// <summary>
        /// When true, the event is named "... Pressed"; when false, it is named "... Feedback".
        /// </summary>
        private bool _usePressed = true;
        public bool usePressed {
            get { return _usePressed; }
            set { _usePressed = value; }
        }
        /// <summary>
        /// When set, the element type is left out of the sequence action's friendly name.
        /// </summary>
        private bool _ignoreType;
        public bool ignoreType {
            get { return _ignoreType; }
            set { _ignoreType = value; }
        }
        private bool _useText;
        public bool useText {
            get { return _useText; }
            set { _useText = value; }
        }
        private bool _hasSequence = true;
        public bool hasSequence {
            get { return _hasSequence; }
            set { _hasSequence = value; }
        }
        /// <summary>
        /// Controls both whether the event is registered and whether triggerEvent raises it.
        /// </summary>
        private bool _hasEvent = true;
        public bool hasEvent {
            get { return _hasEvent; }
            set { _hasEvent = value; }
        }
        private bool _triggerOnPress = true;
        public bool triggerOnPress {
            get { return _triggerOnPress; }
            set { _triggerOnPress = value; }
        }

        public string prLabel { get { return pr("Label"); } }
        public string prIcon { get { return pr("Icon"); } }
        /// <summary>
        /// The command and the event share the Id as their name because actions and events are kept
        /// in separate owner collections.
        /// </summary>
        public string caCommand { get { return Id; } }
        /// <summary>
        /// setCommand upper-cases the first letter, so "solnotec..." becomes "setSolnotec...".
        /// </summary>
        public string caSequence { get { return setCommand(Id); } }
        public string ceEvent { get { return Id; } }
        public override string ToString() {
            return Value.ToString();
        }
        /// <summary>
        /// Non-empty actionParameters selects the command that carries arguments and enables the
        /// onButtonArgs callback.
        /// </summary>
        private bool hasArgs => !string.IsNullOrEmpty(Value.actionParameters);

        public override void Dispose() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [Dispose]");
            base.Dispose();
        }
        /// <summary>
        /// This is an overload rather than an override. It stores a configuration string under Id,
        /// which retrieveAttributes reads back.
        /// </summary>
        public void establishAttributes(string title, string help, string value = "", bool required = false) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [establishAttributes] noAttributes = {Value.noAttributes}");
            if (Value.noAttributes) { return; }
            getOwner().Configuration.addString(Id, title, help, value, required);
        }
        public override void retrieveAttributes() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [retrieveAttributes] noAttributes = {Value.noAttributes}");
            if (Value.noAttributes) { return; }
            Value.text = getOwner().Configuration.getString(Id);
            Value.uiText = Value.text;
            // An empty or missing configured text marks the button inactive.
            Value.active = !string.IsNullOrEmpty(Value.text);
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [retrieveAttributes] UiText result = {Value.text} enabled = {Value.active}");
        }
        public override void establishProperties() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [establishProperties]");
            base.establishProperties();
            // The label starts empty and is filled from uiText by initializeUI.
            addProperty<string>(prLabel).Value = string.Empty;
            addProperty<string>(prIcon).Value = Value.icon;
        }
        public override void establishActions() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [establishActions] usePress = {hasSequence} hasArgs = {hasArgs}");
            // The action is removed even when hasSequence is false, so switching it off drops an
            // earlier registration.
            removeAction(caSequence);
            if (hasSequence) {
                // With type "Button", text "Test" and usePress true, this gives "Button Test [Use
                // Press for Email]". With ignoreType set, it gives "Test [Use Press for Email]".
                var friendly = friendlyName(ignoreType ? string.Empty : getElementType(), Value.text) + (usePress ? " [Use Press for Email]" : string.Empty);
                addSequenceAction(caSequence, friendly, () => handlePress(new List<string>()));
            }
            if (hasArgs) {
                addUIArgsAction(caCommand, handlePress);
            } else {
                addUIAction(caCommand, () => handlePress(new List<string>()));
            }
        }
        protected virtual void handlePress(List<string> args) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [handlePress] isActive = {isActive}");
            // Without a licensed, enabled owner, no callback runs and no event is raised.
            if (!isActive) { return; }
            onButtonPressed?.Invoke();
            // onButtonPressed always fires, but onButtonArgs fires only when the button declares
            // action parameters.
            if (hasArgs) {
                onButtonArgs?.Invoke(args);
            }
            if (triggerOnPress) { 
                triggerEvent(); 
            }
        }
        /// <summary>
        /// you may use this for simplicity from Template as an alternative
        /// This version does not have a way to pass along arguments to match the one above
        /// </summary>
        public void press() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [press]");
            handlePress(new List<string>());
        }
        public override void establishEvents() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [establishEvents] usePressed = {usePressed} hasEvent = {hasEvent}");
            removeEvent(ceEvent);
            if(!hasEvent) { return; }

            // This text appears only in the Feedback name. The cleaned uiFeedback is used in
            // preference to the plain text.
            var text = string.IsNullOrEmpty(Value.uiFeedback) ? Value.text : CPLLCSDKUIX.cleanIt(Value.uiFeedback);
            var name = friendlyName(getElementType(), Value.text);
            var friendly = useText ? $"{name} Pressed" : $"{getElementType()} Pressed";
            // If usePressed is false and the text is "Test", the event is "Button Feedback for
            // 'Test'". With empty text, name equals the type and the event is "Button Feedback".
            addEvent(ceEvent, usePressed ? friendly : name == getElementType() ? $"{getElementType()} Feedback" : $"{getElementType()} Feedback for '{text}'");
        }
        public void triggerEvent() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [triggerEvent] =={hasEvent}");
            // Checks isActive again, so calling this directly is still gated by licensing and
            // enablement.
            if (!isActive) { return; }
            if (hasEvent) { raiseEvent(ceEvent); }
        }
        public override string createUI(int indent = UINestedPropertyIndent) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [createUI] indent= {indent} hasAction = {Value.hasAction} hasNavigation = {Value.hasNavigation}");
            // The ids written here must match the properties and command registered earlier.
            // Visible and enable are appended last through uiCommon.
            return CPLLCSDKUIX.uiBeginOfLine("uiPlugin", indent) + CPLLCSDKUIX.uiId(Id) + CPLLCSDKUIX.uiLabel(prLabel) + CPLLCSDKUIX.uiIcon(prIcon) +  uiActionAttributes("guiButton") + uiNavigationAttributes() + uiCommon() + CPLLCSDKUIX.uiEndofLine(true);
        }

        protected string uiActionAttributes(string attribute) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [uiActionAttributes] hasAction = {Value.hasAction}");
            if (!Value.hasAction) { return string.Empty; }
            // The command name is the same caCommand that establishActions registers, so pressing
            // the button in the UI fires that action.
            return CPLLCSDKUIX.uiCommand(attribute,caCommand) + CPLLCSDKUIX.uiActionParameters(Value.actionParameters);
        }
        protected string uiNavigationAttributes() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [uiNavigationAttributes] hasNavigation = {Value.hasNavigation}");
            if (!Value.hasNavigation) { return string.Empty; }
            return CPLLCSDKUIX.uiNavigation(Value.navigation) + CPLLCSDKUIX.uiNavigationParameters(Value.navigationParameters);
        }
        public override void initializeUI() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [initializeUI] {Value.uiText} {Value.icon}");
            // setProperty silently skips names that are not registered, so establishProperties
            // must run first or these values are lost.
            this.setProperty(prLabel,Value.uiText);
            this.setProperty(prIcon,Value.icon);
        }
        public void setButton(string label, string icon) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [setButton] {label} {icon}");
            this.setProperty(prLabel, label);
            this.setProperty(prIcon, icon);
        }
        public void setLabel(string label) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [setLabel] {label}");
            this.setProperty(prLabel, label);
        }
        public void updateUI(string label, string icon, bool visible = true, bool enabled = true) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [updateUI] {label} {icon}");
            // Sets visibility and enable state first, then the label and icon.
            updateUI(visible, enabled);
            setButton(label, icon);
        }
    }
}
