using System;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;
using System.Collections.Generic;

namespace SOLNOTEC.SDK.Extension {

    /// <summary>
    /// Modern Forms SDK Extension UI base infrastructure used by SDK Extensions to handle UX elements and behavior.
    /// </summary>
    public class CPLLCSDKExtensionUIBase : IDisposable {
        /// <summary>
        /// Returns the console action only while the owner is testing or no owner is set; otherwise
        /// callers get null and log nothing.
        /// </summary>
        public Action<string> onConsole {
            get { return getOwner()?.isTesting ?? true ? consoleAction : null; }
            set { consoleAction = value; }
        }
        /// <summary>
        /// Exception handler
        /// </summary>
        public Action<string /* title */, Exception /* e */> onException {
            get { return exceptionAction; }
            set { exceptionAction = value; }
        }
        internal Action<string /* message */> consoleAction;
        private Action<string /* title */, Exception /* e */> exceptionAction;
        protected ICPLLCOwner owner;
        protected SOLNOTEC.BaseClass.SOLNOTECBaseDevice device;
        protected CPLLCSDKDeviceSettings settings;
        private int elementId;
        private string elementType;
        private bool isList;
        private int itemCount;
        private bool testing;
        private bool hasEvents;
        private bool initialized;
        private bool hasActions;
        private bool flag5;
        /// <summary>
        /// Subclasses replace this in their constructors; Id and every pr name are built from it.
        /// </summary>
        private string prefix = "solnotecSDKextensionUI_"; // Prefix for UI element ids
        private bool visibleSupported = true; // Control if it supports visible
        private bool enableSupported = true; // Control if it supports enable
        public CPLLCSDKExtensionUIBase() {
        }
        internal ICPLLCOwner getOwner() { return owner; }
        internal void setOwner(ICPLLCOwner value) { owner = value; }
        internal SOLNOTEC.BaseClass.SOLNOTECBaseDevice getBaseDevice() { return device; }
        internal void setBaseDevice(SOLNOTEC.BaseClass.SOLNOTECBaseDevice value) { device = value; }
        internal CPLLCSDKDeviceSettings getSettings() { return settings; }
        internal void setSettings(CPLLCSDKDeviceSettings value) { settings = value; }
        internal int getElementId() { return elementId; }
        internal void setElementId(int value) { elementId = value; }
        internal string getElementType() { return elementType; }
        internal void setElementType(string value) { elementType = value; }
        internal bool getIsList() { return isList; }
        internal void setIsList(bool value) { isList = value; }
        internal int getItemCount() { return itemCount; }
        internal void setItemCount(int value) { itemCount = value; }
        internal bool getTesting() { return testing; }
        internal void setTesting(bool value) { testing = value; }
        internal bool getHasEvents() { return hasEvents; }
        internal void setHasEvents(bool value) { hasEvents = value; }
        internal bool getInitialized() { return initialized; }
        internal void setInitialized(bool value) { initialized = value; }
        internal bool getHasActions() { return hasActions; }
        internal void setHasActions(bool value) { hasActions = value; }
        internal bool getFlag5() { return flag5; }
        internal void setFlag5(bool value) { flag5 = value; }
        public const string sfLabel = "L";
        public const string sfSecondary = "S";
        public const string sfStatusIcon = "SI";
        public const string sfIcon = "I";
        public const string sfValue = "N";
        public const string sfToggle = "T";
        public const string sfRange = "R";
        public const string sfAvailable = "A";
        public const string sfButtonLabel = "BL";
        public const string sfFormat = "F";
        public const string sfError = "ER";
        public const string sfColor = "C";
        public const string sfLine1 = "1";
        public const string sfLine2 = "2";
        public const string sfLine3 = "3";
        public const string sfVisible = "V";
        public const string sfEnable = "E";
        public const string cArgs = "args";
        public const int UINestedPropertyIndent = 15; // default indent of nested UI elements
        public string Prefix {
            get { return prefix; }
            protected set { prefix = value; }
        }
        /// <summary>
        /// setting this to false will skip visible for this ui element and might be default disabled
        /// </summary>
        public bool hasVisible {
            get { return visibleSupported; }
            set { visibleSupported = value; }
        }
        /// <summary>
        /// setting this to false will skip enable for this ui element and might be default visible
        /// </summary>
        public bool hasEnable {
            get { return enableSupported; }
            set { enableSupported = value; }
        }
        /// <summary>
        /// A defined if here to build the element properties when you need to allow it to be easier to bind
        /// </summary>
        public string Id { get { return $"{Prefix}_id_p{getElementId()}"; } }
        /// <summary>
        /// A defined id for visible since this is a common need
        /// </summary>
        public string prVisible { get { return pr("Visible"); } }
        /// <summary>
        /// A defined id for enabke since this is a common need
        /// </summary>
        public string prEnable { get { return pr("Enable"); } }
        public virtual void Link(bool isTesting = false) {
            onConsole?.Invoke($"[CPLLCSDKExtensionUI.{Id}] [{getElementType()}] Linked --> ({isTesting})");
            // Only records the flag; console output is gated on the owner's isTesting, not on
            // this.
            setTesting(isTesting);
        }
        /// <summary>
        /// Name, Title and NameBase all read the element type string, and Name and Title also write
        /// it.
        /// </summary>
        public virtual string Name {
            get { return getElementType(); }
            set { setElementType(value); }
        }
        public string Title { get { return getElementType(); } set { setElementType(value); } }
        public string NameBase { get { return getElementType(); } }
        internal string uiOwnerName() { return getElementType(); }
        public virtual void Dispose() {
        }
        public virtual void establishAttributes() {

        }
        public virtual void retrieveAttributes() {

        }
        public virtual void establishActions() {

        }
        public virtual void establishEvents() {

        }
        public virtual void initializeUI() {

        }
        public virtual void updateDeviceValues() {

        }
        /// <summary>
        /// For example, with the default prefix and element id 3, Id is
        /// "solnotecSDKextensionUI__id_p3", and pr("Visible") appends "Visible" to that.
        /// </summary>
        public string pr(string suffix) {
            return $"{Id}{suffix}";
        }
        /// <summary>
        /// Friendly name for type and text when they need to stack
        /// (e.g. "Button" + "Test" -> "Button Test"; "Button" + "Button Test" -> "Button Test")
        /// </summary>
        public static string friendlyName(string type, string text) {
            // Null and surrounding whitespace are treated alike, so (null, " On ") gives "On".
            type = type?.Trim() ?? string.Empty;
            text = text?.Trim() ?? string.Empty;

            if (type.Length == 0) { return text; }
            if (text.Length == 0 || string.Equals(type, text, StringComparison.OrdinalIgnoreCase)) { return type; }
            if (text.StartsWith(type + " ", StringComparison.OrdinalIgnoreCase)) { return text; }

            return type + " " + text;
        }
        public static string setCommand(string property) {
            if (string.IsNullOrEmpty(property)) { return property; }
            // For example, "value" becomes "setValue"; null or empty input is returned unchanged.
            return $"set{char.ToUpper(property[0])}{property.Substring(1)}";
        }
        /// <summary>
        /// All three must hold; a missing owner counts as inactive instead of throwing.
        /// </summary>
        protected bool isActive => getOwner() != null && getOwner().isLicensed && getOwner().isEnabled;
        /// <summary>
        /// Add a property to the owning device
        /// </summary>
        /// <param name="name">Name of property</param>
        /// <param name="range">Range of property</param>
        /// <param name="avail">Available values of property</param>
        /// <returns>The created property</returns>
        protected SOLNOTECProperty<T> addProperty<T>(string name, string range = null, string avail = null) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addProperty], handler = {name}");
            // Assigning through the indexer replaces any property already stored under this name.
            var result = new SOLNOTECProperty<T>(getOwner(), name, range, avail);
            getOwner().Properties[name] = result;
            return result;
        }
        /// <summary>
        /// Set the value of a property
        /// </summary>
        /// <param name="name">Name of property to set</param>
        /// <param name="value">Value to set</param>
        protected void setProperty<T>(string name, T value) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [setProperty(name = {name}, value = {value})]");
            // Names not yet added are ignored. T must match the type used in addProperty, or the
            // cast throws.
            if (!getOwner().Properties.ContainsKey(name)) { return; }
            ((SOLNOTECProperty<T>)getOwner().Properties[name]).Value = value;
        }
        /// <summary>
        /// Get the value of a property
        /// </summary>
        /// <param name="name">Name of property to get</param>
        /// <returns></returns>
        protected T getProperty<T>(string name) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [getProperty] handler = {name}");
            // Missing names yield default(T) rather than an error.
            if (!getOwner().Properties.ContainsKey(name)) { return default(T); }
            return ((SOLNOTECProperty<T>)getOwner().Properties[name]).Value;
        }
        /// <summary>
        /// Add an action for this device with UI semantics. Any additions to Ui *must* adhere to an address and value pair format to add any additional actions and this action only covers the core format.
        /// You must guard passing action_parameters for this kind of action
        /// </summary>
        /// <param name="name">Name of the action</param>
        /// <param name="handler">Implementation</param>
        protected SOLNOTECAction addUIAction(string name, Action handler) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addUIAction], handler = {name}");
            SOLNOTECAction.Remove(getOwner(), name);
            var result = SOLNOTECAction.UI(getOwner(), name);
            // Handler exceptions are reported through onException and do not leave the action
            // callback.
            result.onExecuted += (address, args) => {
                try {
                    onConsole?.Invoke($"{Id} --> [{getElementType()}] [UI ({name})] Fired");
                    handler();
                } catch(Exception e) {
                    onException?.Invoke($"{Id} --> [{getElementType()}] [UI ({name})] Fired", e);
                }
            };
            return result;
        }
        /// <summary>
        /// Add an action for this device with UI semantics. Any additions to Ui *must* adhere to an address and value pair format to add any additional actions and this action only covers the core format.
        /// This version is identical to the previous one but it also has args != null so either can be used
        /// </summary>
        /// <param name="name">Name of the action</param>
        /// <param name="handler">Implementation</param>
        protected SOLNOTECAction addUIArgsAction(string name, Action<List<string>> handler) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addUIAction], handler = {name}");
            SOLNOTECAction.Remove(getOwner(), name);
            // Declares action_parameters as a string array; getArgs reads that same key back.
            getOwner().Actions[name] = new SOLNOTECAction(getOwner(), name, name);
            getOwner().Actions[name].AddParameter<string[]>("action_parameters");
            getOwner().Actions[name].Create();
            getOwner().Actions[name].onExecuted += (address, args) => {
                try {
                    onConsole?.Invoke($"{Id} --> [{getElementType()}] [UI ({name})] Fired");
                    handler(getArgs(args));
                } catch(Exception e) {
                    onException?.Invoke($"{Id} --> [{getElementType()}] [UI ({name})] Fired", e);
                }
            };
            return getOwner().Actions[name];
        }
        /// <summary>
        /// Add an action for a single value property with UI semantics. Any additions to Ui *must* adhere to an address and value pair format to add any additional actions and this action only covers the core format. Set{X} will must have been created first
        /// </summary>
        /// <param name="property">Name of the property</param>
        /// <param name="handler">Implementation</param>
        protected SOLNOTECAction addSetAction<T>(string property, Action<T> handler) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addSetAction] property = {property}");
            // For example, property "level" registers the action "setLevel".
            var name = setCommand(property);
            SOLNOTECAction.Remove(getOwner(), name);
            var result = SOLNOTECAction.set<T>(getOwner(), name);
            result.onExecuted += (address, args) => {
                try {
                    // A missing "value" argument throws here; the failure goes to onException and
                    // the handler is not called.
                    var value = args["value"].GetValue<T>();
                    onConsole?.Invoke($"{Id} --> [{getElementType()}] [set{property}] handler == {value}");
                    handler?.Invoke(value);
                } catch (Exception e ){
                    onException?.Invoke($"{Id} --> [{getElementType()}] [Action {property}", e);
                }
            };
            return result;
        }
        /// <summary>
        /// Add a sequenced action for this device
        /// </summary>
        /// <param name="name">Name of the action</param>
        /// <returns>The created action</returns>
        protected SOLNOTECAction addSequenceAction(string name, string friendly, Action handler) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addSequenceAction] name = {name} friendlyName = {friendly}");
            SOLNOTECAction.Remove(getOwner(), name);
            var result = SOLNOTECAction.SQ(getOwner(), name, friendly);
            result.onExecuted += (address, args) => {
                try {
                    onConsole?.Invoke($"{Id} --> [{getElementType()}] [UI ({name})] Fired");
                    handler();
                } catch( Exception e) {
                    onException?.Invoke($"Error: {Id} --> [{getElementType()}] [{setCommand(name)}]", e);
                }
            };
            return result;
        }
        /// <summary>
        /// Add a sequenced action for this device
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="name">Name of the action</param>
        /// <returns>The created action</returns>
        protected SOLNOTECAction addSequenceAction<T>(string name, string friendly, string parameter, Action<T> handler, string units = default, string range = default, string available = default) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addSequenceAction] name = {name} friendlyName = {friendly} parameter = {parameter}");
            SOLNOTECAction.Remove(getOwner(), name);
            var result = SOLNOTECAction.get<T>(getOwner(), name, friendly, parameter, units, range, available);
            result.onExecuted += (address, args) => {
                try {
                    // The parameter is required: if it is absent, the handler doesn't run and the
                    // failure goes to onException.
                    T value = args[parameter].GetValue<T>();
                    onConsole?.Invoke($"{Id} --> [{getElementType()}] [{name}] == {value}");
                    handler?.Invoke(value);
                } catch (Exception e) {
                    onException?.Invoke($"{Id} --> [{getElementType()}] [{name}", e);
                }
            };
            return result;
        }
        /// <summary>
        /// Add a sequenced action for this device
        /// </summary>
        /// <param name="name">Name of the action</param>
        /// <param name="parameter1">Name of the first parameter</param>
        /// <param name="parameter2">Name of the second parameter</param>
        /// <returns>The created action</returns>
        protected SOLNOTECAction addSequenceAction<T1, T2>(string name, string friendly, string parameter1, string parameter2, Action<T1, T2> handler, T2 missing, string available1 = default, string range2 = default) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addSequenceAction] name = {name} friendlyName = {friendly} parameter1 = {parameter1} parameter2 = {parameter2}");
            SOLNOTECAction.Remove(getOwner(), name);
            var result = new SOLNOTECAction(getOwner(), name, friendly);
            getOwner().Actions[name] = result;
            result.AddParameter<T1>(parameter1, default, default, available1);
            // The second parameter may be omitted; its value then falls back to missing, while the
            // first stays required.
            result.AddParameter<T2>(parameter2, range2, default, default, false, true);
            result.Create(true);
            result.onExecuted += (address, args) => {
                try {
                    T1 value1 = args[parameter1].GetValue<T1>();
                    T2 value2 = args.ContainsKey(parameter2) ? args[parameter2].GetValue<T2>() : missing;
                    onConsole?.Invoke($"{Id} --> [{getElementType()}] [{name}] == {value1} {value2}");
                    handler?.Invoke(value1, value2);
                } catch (Exception e) {
                    onException?.Invoke($"{Id} --> [{getElementType()}] [{name}", e);
                }
            };
            return result;
        }
        /// <summary>
        /// Remove an action from this device
        /// </summary>
        /// <param name="name">Name of the action</param>
        protected void removeAction(string name) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [removeAction] name = {name}");
            SOLNOTECAction.Remove(getOwner(), name);
        }
        /// <summary>
        /// Remove the named property
        /// </summary>
        /// <param name="name">Name of property to remove</param>
        protected void removeProperty(string name) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [removeProperty] name = {name}");
            if (!getOwner().Properties.ContainsKey(name)) { return; }
            getOwner().Properties[name].Remove();
            getOwner().Properties.Remove(name);
        }
        /// <summary>
        /// Add an event for this device
        /// </summary>
        /// <param name="name">Name of the event</param>
        /// <param name="friendly">Friendly name of the event</param>
        /// <returns>The created event</returns>
        protected SOLNOTECEvent addEvent(string name, string friendly) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addEvent] name = {name} friendlyName = {friendly}");
            SOLNOTECEvent.Remove(getOwner(), name);
            getOwner().Events[name] = new SOLNOTECEvent(getOwner(), name, friendly, true);
            return getOwner().Events[name];
        }
        /// <summary>
        /// Remove an event from this device
        /// </summary>
        /// <param name="name">Name of the event</param>
        protected void removeEvent(string name) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [removeEvent] name = {name}");
            SOLNOTECEvent.Remove(getOwner(), name);
        }
        /// <summary>
        /// Raise an event from this device
        /// </summary>
        /// <param name="name">Name of the event</param>
        protected void raiseEvent(string name) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [raiseEvent] name = {name}");
            // Raising an event that was never added does nothing.
            if (getOwner().Events.ContainsKey(name)) {
                getOwner().Events[name].Trigger();
            }
        }
        /// <summary>
        /// Setup an element specific saved property
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <param name="start"></param>
        protected void addSaved<T>(string name, T start) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addSaved] {name}, start = {start}");
            getOwner().Configuration.addSaved<T>(name, start);
        }
        /// <summary>
        /// Get an element specific saved value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <returns></returns>
        protected T getSaved<T>(string name, T value) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [getSaved] {name}");
            return getOwner().Configuration.getSaved<T>(name, value);
        }
        /// <summary>
        /// Store an element specific saved value
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name"></param>
        /// <param name="value"></param>
        protected void storeSaved<T>(string name, T value) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [storeSaved] {name}, value = {value}");
            // Uses the owner's ConfigurationController, or its Base's when that is null.
            getOwner().Configuration.storeSaved<T>(name, value, getOwner().ConfigurationController ?? getOwner().Base?.ConfigurationController);
        }
        /// <summary>
        /// Setup an element specific parameter
        /// </summary>
        protected void addParameters(string id, string title, string[] names, string example, string value = "", bool required = false) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [addParameters] {id}");
            getOwner().Configuration.addParameters(id, title, names, example, value, required);
        }
        /// <summary>
        /// Get an element specific parameter value
        /// </summary>
        protected string[] getParameters(string id, int count) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [getParameters] {id}, {count}");
            return getOwner().Configuration.getParameters(id, count);
        }
        /// <summary>
        /// Helper to get an argument as text for UI experiences
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static List<string> getArgs(IDictionary<string, DriverEntityValue> args) {
            List<string> result = new List<string>();
            // Returns an empty list when there are no args or no action_parameters entry.
            if (args == null || !args.ContainsKey("action_parameters")) { return result; }
            List<string> value_list_string;
            List<long> value_list_long;
            string value_string;
            var parameter = args["action_parameters"]; // the parameter addUIArgsAction declares
            // Tried in order: string list, long list, single string, single long, then ToString as
            // the fallback. For example, a long list of 5 and 10 gives "5" and "10".
            if(parameter.TryGetValueAsList<string>(out value_list_string) && value_list_string != null) {
                return value_list_string;
            } else if(parameter.TryGetValueAsList<long>(out value_list_long) && value_list_long != null) {
                foreach(var item in value_list_long) {
                    result.Add($"{item}");
                }
                return result;
            } else if(parameter.TryGetValue<string>(out value_string) && value_string != null) {
                result.Add(value_string);
                return result;
            } else if(parameter.TryGetValue<long>(out var value_long)) {
                result.Add($"{value_long}");
                return result;
            } else {
                result.Add(parameter.ToString());
                return result;
            }
        }

        /// <summary>
        /// Helper to create common UI elements to attach to the end with any others happening first
        /// </summary>
        /// <returns></returns>
        protected string uiCommon() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [uiCommon] hasVisible = {hasVisible} hasEnable = {hasEnable}");
            // Visible comes before Enable, and each is omitted when its flag is false.
            return (hasVisible ? CPLLCSDKUIX.uiVisible(prVisible) : string.Empty) + (hasEnable ? CPLLCSDKUIX.uiEnabled(prEnable) : string.Empty);
        }
        public virtual void establishProperties() {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [establishProperties] hasVisible = {hasVisible} hasEnable = {hasEnable}");
            // Each supported flag starts as true.
            if (hasVisible) {addProperty<bool>(prVisible).Value = true;}
            if(hasEnable) { addProperty<bool>(prEnable).Value = true; }
        }
        public virtual string createUI(int indent) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [createUI] indent {indent}");
            return string.Empty;
        }
        public virtual void updateUI(bool visible = true, bool enabled = true) {
            onConsole?.Invoke($"{Id} --> [{getElementType()}] [updateUI] visible = {visible} enabled = {enabled}");
            // Unsupported flags are skipped because their properties were never added.
            if (hasVisible) { this.setProperty(prVisible, visible); }
            if(hasEnable) { this.setProperty(prEnable, enabled); }
        }
    }
}
