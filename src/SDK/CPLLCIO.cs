/*
 * Builds a device driver's step-by-step configuration definition and keeps a keyed, typed
 * attribute store alongside it. Setup code calls addStep and then the add or establish methods.
 * Each item lands in the most recently added step and usually registers an attribute under the
 * same id in the shared dictionary. Update copies incoming configuration values into those
 * attributes by declared type, and the get methods read them back. storeSaved runs the other way:
 * it updates an attribute and notifies the configuration controller once isRestored is set. Static
 * helpers edit item lists, push single values, format parameter descriptions and detect a test
 * marker file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK
{
    /// <summary>
    /// An instance owns one configuration definition, whose steps and items grow only through the
    /// add and establish methods. The attribute dictionary given to the constructor is the same
    /// object these methods write into and the get methods read from.
    /// </summary>
    public class CPLLCIO
    {
        #region CONSTRUCTOR

        /// <summary>
        /// Optional sink for diagnostic text. Every use checks for null first, so leaving it unset
        /// just drops the output.
        /// </summary>
        public Action<string> onConsole;
        /// <summary>
        /// Optional handler for failures caught in Update and storeSaved. It receives a context
        /// label and the exception; when it is unset, those failures are swallowed silently.
        /// </summary>
        public Action<string, Exception> onException;

        /// <summary>
        /// Incoming controller args, set only by the second constructor. Its transport items,
        /// lookups and logger are copied into _ArgsUpdated.
        /// </summary>
        DataDrivenConfigurationControllerArgs _Args;
        /// <summary>
        /// The args exposed through Args. They are built around _Definition, so the steps and items
        /// added later belong to the definition these args were created with.
        /// </summary>
        DataDrivenConfigurationControllerArgs _ArgsUpdated;
        /// <summary>
        /// Starts with empty item and step lists and no first step. addStep and
        /// createConfigurationItem are the only places that fill it.
        /// </summary>
        ConfigurationStepsDefinition _Definition;
        /// <summary>
        /// Keyed by configuration item id. Each add method replaces any entry with the same id, so
        /// the last registration decides the attribute's generic type.
        /// </summary>
        Dictionary<string, ICPLLCAttribute> attributes;


        /// <summary>
        /// Builds the args from a model and id with no transport items, condition lookup or
        /// transformation lookup. isRestored is set true here, so storeSaved can notify a
        /// controller right away.
        /// </summary>
        public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, string model, string id, IComponentLogger logger)
        {
            try
            {
                this._Args = null;
                this.attributes = attributes;
                this.isRestored = true;

                this._Definition = new ConfigurationStepsDefinition()
                {
                    Items = new List<ConfigurationItemDefinition>(),
                    Steps = new List<ConfigurationStepDefinition>(),
                    FirstStep = null
                };
                this._ArgsUpdated = new DataDrivenConfigurationControllerArgs(
                    model, id, this._Definition, null, null, null, logger
                );
            }
            catch (Exception) { /* null exceptions possible in test environment */ }
        }

        /// <summary>
        /// Unlike the other constructor, this one leaves isRestored false, so storeSaved only
        /// updates local values until the first Update call. A null cfg throws here because nothing
        /// catches it.
        /// </summary>
        public CPLLCIO(Dictionary<string, ICPLLCAttribute> attributes, DataDrivenConfigurationControllerArgs cfg)
        {
            this._Args = cfg;
            this.attributes = attributes;
            this._Definition = new ConfigurationStepsDefinition()
            {
                Items = new List<ConfigurationItemDefinition>(),
                Steps = new List<ConfigurationStepDefinition>(),
                FirstStep = null
            };
            this._ArgsUpdated = new DataDrivenConfigurationControllerArgs(
                this._Args.DeviceModel,
                this._Args.ControllerId,
                this._Definition,
                this._Args.TransportConfigurationItems,
                this._Args.ConditionLookup,
                this._Args.TransformationLookup,
                this._Args.Logger
            );
        }

        /// <summary>
        /// Returns the rebuilt args rather than the ones passed in, so a controller created from
        /// them sees this instance's definition.
        /// </summary>
        public DataDrivenConfigurationControllerArgs Args { 
            get { 
                return this._ArgsUpdated; 
            } 
        }

        /// <summary>
        /// Fallback controller for storeSaved when no controller is passed to it. It stays null
        /// until a caller sets it.
        /// </summary>
        public DataDrivenConfigurationController ConfigurationController { get; set; }

        #endregion

        #region UPDATE AND DUMP FUNCTIONS

        /// <summary>
        /// Applies a batch of incoming values. Every Changed flag is cleared first, keys that were
        /// never registered are skipped, and each known key is converted according to its
        /// attribute's Type. A Type outside the listed cases leaves the attribute untouched. Any
        /// exception ends the loop, is reported through onException, and leaves isRestored as it
        /// was.
        /// </summary>
        public void Update(IDictionary<string, DriverEntityValue?> values)
        {
            try
            {
                // First, reset the "Changed" boolean
                foreach (var attribute in attributes) attribute.Value.Changed = false;
                    
                // Then, iterate over the attributes which are available in values
                foreach (var attribute in values)
                {
                    // Keys without an attribute are ignored, such as the ids added by addURL or
                    // addMessageBox, which create no attribute.
                    if (!attributes.ContainsKey(attribute.Key)) continue;

                    switch (attributes[attribute.Key].Type)
                    {
                        case PropertyTypes.String:
                            this.Update<string>(attribute.Key, attribute.Value);
                            break;

                        case PropertyTypes.Double:
                            this.Update<double>(attribute.Key, attribute.Value);
                            break;

                        // All three integer widths map to long. These attributes must therefore
                        // have been registered as long, as addNumber does; any other generic type
                        // makes the cast in Update<T> fail.
                        case PropertyTypes.Int16:
                        case PropertyTypes.Int32:
                        case PropertyTypes.Int64:
                            this.Update<long>(attribute.Key, attribute.Value);
                            break;

                        case PropertyTypes.Boolean:
                            this.Update<bool>(attribute.Key, attribute.Value);
                            break;
                    }

                }

                // Raise a flag so we only store the user preferences from this step forward.
                this.isRestored = true;

                // Then, list the updated attributes
                foreach (string key in this.attributes.Keys.OrderBy((a) => a))
                    if (onConsole != null) onConsole(string.Format("{0}", this.attributes[key]));
            }
            catch (Exception ex)
            {
                if (onException != null) onException("Update", ex);
            }
        }

        /// <summary>
        /// Converts one value into T in three tries: read directly as T, then read as a string and
        /// parsed with the invariant culture, then read as a double and converted to T. For
        /// example, a long attribute given the string 12 becomes 12. The string 1.5 throws a
        /// FormatException, which is logged and leaves the old value. If no try matches, the
        /// attribute keeps its previous value.
        /// </summary>
        private void Update<T>(string key, DriverEntityValue? value)
        {
            // The cast sits outside the try. An attribute registered with a different generic type
            // therefore throws to the catch in Update, which abandons the rest of the batch.
            SOLNOTECAttribute<T> att = (SOLNOTECAttribute<T>) this.attributes[key];
            // A missing value clears only string attributes to empty; numbers and booleans keep
            // whatever they held before.
            if (!value.HasValue) {
                if (typeof(T) == typeof(string)) att.Value = (T) (object) string.Empty;
                return;
            }

            try
            {
                if (value.Value.TryGetValue<T>(out T v))
                {
                    att.Value = v;
                    return;
                }

                if (value.Value.TryGetValue<string>(out string vString) && vString != null)
                {
                    att.Value = (T)Convert.ChangeType(vString, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }

                // Convert.ChangeType rounds a double to the nearest integer with ties to even, so
                // for a long attribute 2.6 becomes 3 and 2.5 becomes 2.
                if (value.Value.TryGetValue<double>(out double vDouble))
                {
                    att.Value = (T)Convert.ChangeType(vDouble, typeof(T), System.Globalization.CultureInfo.InvariantCulture);
                    return;
                }
            }
            catch (Exception ex) {
                // Conversion errors are written to onConsole with the key, the raw value and the
                // target type name rather than passed to onException, and Update carries on with
                // the next key.
                if (onConsole != null) onConsole(string.Format("{0}: ERROR! {1} --> {2}", key, value.Value, typeof(T).Name));
            }
        }

        /// <summary>
        /// Prints every attribute in key order, the same listing Update ends with, without changing
        /// any state.
        /// </summary>
        public void Dump()
        {
            foreach (string key in this.attributes.Keys.OrderBy((a) => a))
                if (onConsole != null) onConsole(string.Format("{0}", this.attributes[key]));
        }
        #endregion

        #region SUPPORT STEPS

        /// <summary>
        /// Appends a step and links it after the previous last step through NextStep, so steps run
        /// in the order they were added; the first step added also becomes FirstStep. Every item
        /// method called afterwards files its item under this step, so a step must exist before any
        /// item is added.
        /// </summary>
        public ConfigurationStepDefinition addStep(string step)
        {
            if (_Definition.Steps.Count == 0) _Definition.FirstStep = step;

            ConfigurationStepDefinition result = new ConfigurationStepDefinition()
            {
                Items = new List<string>(),
                StepId = step,
                NextStep = null
            };
            _Definition.Steps.Add(result);

            int count = _Definition.Steps.Count;
            // For example, adding A, then B, then C leaves FirstStep as A, A.NextStep as B,
            // B.NextStep as C and C.NextStep null.
            if (count == 1) _Definition.FirstStep = step;
            else _Definition.Steps[count - 2].NextStep = step;

            return result;
        }

        /// <summary>
        /// Opens its own step and adds the host and port items to it. In both calls the fifth
        /// string argument binds to the overloads that take a usage context, not a required flag.
        /// </summary>
        public void establishIP(string ipAddress, int ipPort)
        {
            this.addStep("DEVICE_IPADDRESS");
            this.addString("IP_ADDRESS", "HOST", "HOST", ipAddress, "DEVICE_IP_CREDENTIALS");

            ConfigurationItemDefinition fld = this.addNumber("IP_PORT", "DEVICE_IP_PORT",
                                                            "DEVICE_IP_PORT", ipPort, "DEVICE_IP_PORT_DESCRIPTION");
            // The port item is limited to 1 through 65535, the valid TCP and UDP port range.
            fld.MaxValue = 65535;
            fld.MinValue = 1;
        }

        /// <summary>
        /// Builds the address step first, then adds the username and password items into that same
        /// step, because items always go to the last step added.
        /// </summary>
        public void establishIP(string ipAddress, int ipPort, string username, string password)
        {
            this.establishIP(ipAddress, ipPort);
            this.addString("IP_USERNAME", "DEVICE_IP_USERNAME", "DEVICE_IP_USERNAME", username, "DEVICE_IP_USERNAME_DESCRIPTION");
            this.addString("IP_PASSWORD", "DEVICE_IP_PASSWORD", "DEVICE_IP_PASSWORD", password, "DEVICE_IP_PASSWORD_DESCRIPTION");
        }

        /// <summary>
        /// Adds a serial step whose items use the seven-argument createConfigurationItem overloads:
        /// the long one for baud, data bits and stop bits, and the string one for the rest. In
        /// those overloads the title doubles as the description, Persistent follows the required
        /// flag, and the fourth argument is the usage context. Only the port item is required and
        /// editable; the others are read-only with fixed choice lists.
        /// </summary>
        public void establishSerial(long baud = 9600, long databits = 8, long stopbits = 1, string parity = "None")
        {
            this.addStep("DEVICE_SERIAL");
            this.createConfigurationItem("RS232_PORT", "SERIAL_PORT", string.Empty, "Port", true, false, new string[0]);
            this.createConfigurationItem("RS232_TYPE", "SERIAL_TYPE", "rs232", "RS232.RS485_DESC", false, true, new string[2] { "rs232", "rs485" });
            // The baud value is written as its decimal text, so the default 9600 gives a current
            // value of 9600, which matches one of the listed choices. Nothing here checks that a
            // passed value is in the list.
            this.createConfigurationItem("RS232_BAUD", "RS232.BAUD", baud, "RS232.BAUD_DESC", false, true, new string[]
            {
                "1200",
                "2400",
                "4800",
                "9600",
                "19200",
                "38400",
                "57600",
                "115200"
            });
            this.createConfigurationItem("RS232_DATA_BITS", "RS232.DATA_BITS", databits, "RS232.DATA_BITS_DESC", false, true, new string[1] { "8" });
            this.createConfigurationItem("RS232_STOP_BITS", "RS232.STOP_BITS", stopbits, "RS232.STOP_BITS_DESC", false, true, new string[2] { "1", "2" });
            this.createConfigurationItem("RS232_PARITY", "RS232.PARITY", parity, "RS232.PARITY_DESC", false, true, new string[3] { "None", "Odd", "Even" });
            this.createConfigurationItem("RS232_PACING", "RS232.PACING", "None", "RS232.PACING_DESC", false, true, new string[1] { "None" });
            this.createConfigurationItem("RS232_PROTOCOL", "RS232.PROTOCOL", "None", "RS232.PROTOCOL_DESC", false, true, new string[1] { "None" });
        }

        /// <summary>
        /// Opens a dedicated step, then adds the URL items through addLM. On a second call in the
        /// same instance the step is still added, but addLM returns early, so the step stays empty.
        /// </summary>
        public void establishLM(string url = "https://SOLNOTEC.example")
        {
            this.addStep("DEVICE_LM");
            this.addLM(url);
        }


        #endregion

        #region UTILITIES / ADDITIONAL OPTIONS

        /// <summary>
        /// Set by the first addLM call and never reset, so the LM items are added at most once per
        /// instance.
        /// </summary>
        bool refresh = false;

        /// <summary>
        /// Logs the call and the guard state. On the first call only, it adds a URL display item
        /// and an empty, optional string item into the current step.
        /// </summary>
        public void addLM(string URL = "https://SOLNOTEC.example")
        {
            if (this.onConsole != null ) this.onConsole(string.Format("addLM({0}) refresh: {1}", URL, refresh));

            if (refresh == true) return; else refresh = true;

            addURL(
                "DEVICE_GIT", 
                "DEVICE_GIT_TITLE", 
                "DEVICE_GIT_DESCRIPTION",
                URL,
                "DEVICE_GIT_DISPLAY"
            );

            // Fix for acting as if LM URL is available on Webconfig interface, disable acceptance
            // of this type of input, and let the web config overrides assist in values which should
            // be called out on the device level, compared to scope
            addString(
                "LM_ACCEPTS_INCOMING",
                "LM_ACCEPTS_INCOMING",
                "LM_ACCEPTS_INCOMING",
                string.Empty,
                false,
                false
            );
        }

        /// <summary>
        /// Adds a display-only URL item whose value is the literal text given here. Like every
        /// addURL item it has no attribute entry, so Update and the get methods do not see it.
        /// </summary>
        public void addCrestronIcons()
        {
            addURL(
                "CRESTRON_ICONS",
                "CRESTRON_ICONS",
                "CRESTRON_ICONS_DESCRIPTION",
                "DEVICE_IP_ICONS_URI",
                "CRESTRON_ICONS_DISPLAY"
            );
        }

        /// <summary>
        /// Adds the home and room screen booleans, each registered as a bool attribute and shown as
        /// ON or OFF.
        /// </summary>
        public void addScreen(bool home = false, bool room = true, bool dummy = false)
        {
            addBoolean("IL.ADD_HOME", "SCREENS.ADD_TO_HOME_SCREEN", "SCREENS.ADD_TO_HOME_SCREEN_DESCRIPTION", home);
            addBoolean("IL.ADD_ROOM", "SCREENS.ADD_TO_ROOM_SCREEN", "SCREENS.ADD_TO_ROOM_SCREEN_DESCRIPTION", room);
        }

        /// <summary>
        /// Registers IL.ADD_CLICK. If this runs before addMissingUI, that method leaves the id and
        /// its value alone.
        /// </summary>
        public void addClick(bool click = true)
        {
            addBoolean("IL.ADD_CLICK", "IL.ADD_CLICK", "IL.ADD_CLICK_DESCRIPTION", click);
        }

        /// <summary>
        /// ADD_ONLY_ROOM_SCREEN is also one of the ids addMissingUI fills in when absent, so
        /// calling this first keeps the value given here.
        /// </summary>
        public void addTileOnly(bool onlyTile = false)
        {
            addBoolean("ADD_ONLY_ROOM_SCREEN", "ADD_ONLY_ROOM_SCREEN", "ADD_ONLY_ROOM_SCREEN_DESC", onlyTile);
        }

        public void addFeedback(bool feedback = false)
        {
            addBoolean("IL.ADD_FEEDBACK", "IL.ADD_FEEDBACK", "IL.ADD_FEEDBACK_DESCRIPTION", feedback);
        }

        /// <summary>
        /// The id is always IL.AUTO_ whatever text is, so a second call replaces the attribute and
        /// adds another item with the same id. text also feeds the title and the lower-cased
        /// description, so it must not be null. The saved auto-close time is registered alongside
        /// as a hidden long that starts at 5.
        /// </summary>
        public void addAuto(string text, bool auto = false)
        {
            addBoolean("IL.AUTO_", "IL.AUTO " + text, "IL.AUTO_" + text.ToLower() + "_DESCRIPTION", auto);
            addSaveAutoClose();
        }

        /// <summary>
        /// Both times are plain integer items without bounds. They register long attributes, so
        /// read them with getLong.
        /// </summary>
        public void addTransition(int open = 5, int close = 5)
        {
            addNumber("IL.OPEN_TIMES", "IL.OPEN_TIME", "IL.OPEN_TIME_DESCRIPTION", open);
            addNumber("IL.CLOSE_TIMES", "IL.CLOSE_TIME", "IL.CLOSE_TIME_DESCRIPTION", close);
        }

        public void addStop(bool stop = false)
        {
            addBoolean("IL.ADD_STOP", "IL.ADD_STOP", "IL.ADD_STOP_DESCRIPTION", stop);
        }

        /// <summary>
        /// Adds the title item only when the title is non-empty after a leading caret is removed;
        /// for example, a lone ^ becomes empty and nothing is added.
        /// </summary>
        public void addControlsTitle(string title)
        {
            string checkedTitle = checkTranslation(title);
            if (!string.IsNullOrEmpty(checkedTitle))
            {
                addString(
                    "NORMALLY_SHOW_CONTROLS_TITLE",
                    "CONTROLS_TITLE",
                    "CONTROLS_TITLE_DESC",
                    checkedTitle,
                    true,
                    false
                );
            }
        }

        /// <summary>
        /// Each of the three parts is added independently, and only when its text is non-empty
        /// after checkTranslation. The ids are fixed and only text varies the titles and
        /// descriptions: with text UP, the icon title becomes UPCONTROLS_OPEN_ICON and the UI title
        /// becomes UP CONTROLS_UI. A second call replaces the attributes but adds more items with
        /// the same ids.
        /// </summary>
        public void addControlsOpen(string icon, string text, string ui, string uiFeedback)
        {
            string checkedIcon = checkTranslation(icon);
            string checkedUi = checkTranslation(ui);
            string checkedUiFeedback = checkTranslation(uiFeedback);

            if (!string.IsNullOrEmpty(checkedIcon))
            {
                addString(
                    "CONTROLS_OPEN_ICON_",
                    text + "CONTROLS_OPEN_ICON",
                    "CONTROLS_ICON_DESC_" + text,
                    checkedIcon,
                    true,
                    false
                );
            }
            if (!string.IsNullOrEmpty(checkedUi))
            {
                addString(
                    "CONTROLS_OPEN_UI_",
                    text + " CONTROLS_UI",
                    "CONTROLS_UI_DESC_" + text + " CONTROLS_UI_DESC",
                    checkedUi,
                    true,
                    false
                );
            }
            if (!string.IsNullOrEmpty(checkedUiFeedback))
            {
                addString(
                    "CONTROLS_OPEN_UI_FEEDBACK_",
                    text + "FEEDBACK_UI",
                    "FEEDBACK_UI_DESC_" + text,
                    checkedUiFeedback,
                    true,
                    false
                );
            }
        }

        /// <summary>
        /// Same pattern as addControlsOpen with CLOSE ids. The descriptions, UI titles and feedback
        /// titles match the open and stop variants; only the ids and the icon titles differ.
        /// </summary>
        public void addControlsClose(string icon, string text, string ui, string uiFeedback)
        {
            string checkedIcon = checkTranslation(icon);
            string checkedUi = checkTranslation(ui);
            string checkedUiFeedback = checkTranslation(uiFeedback);

            if (!string.IsNullOrEmpty(checkedIcon))
            {
                addString(
                    "CONTROLS_CLOSE_ICON_",
                    text + "CONTROLS_CLOSE_ICON",
                    "CONTROLS_ICON_DESC_" + text,
                    checkedIcon,
                    true,
                    false
                );
            }
            if (!string.IsNullOrEmpty(checkedUi))
            {
                addString(
                    "CONTROLS_CLOSE_UI_",
                    text + " CONTROLS_UI",
                    "CONTROLS_UI_DESC_" + text + " CONTROLS_UI_DESC",
                    checkedUi,
                    true,
                    false
                );
            }
            if (!string.IsNullOrEmpty(checkedUiFeedback))
            {
                addString(
                    "CONTROLS_CLOSE_UI_FEEDBACK_",
                    text + "FEEDBACK_UI",
                    "FEEDBACK_UI_DESC_" + text,
                    checkedUiFeedback,
                    true,
                    false
                );
            }
        }

        /// <summary>
        /// Same pattern again with STOP ids, added into whichever step is current when it is
        /// called.
        /// </summary>
        public void addControlsStop(string icon, string text, string ui, string uiFeedback)
        {
            string checkedIcon = checkTranslation(icon);
            string checkedUi = checkTranslation(ui);
            string checkedUiFeedback = checkTranslation(uiFeedback);

            if (!string.IsNullOrEmpty(checkedIcon))
            {
                addString(
                    "CONTROLS_STOP_ICON_",
                    text + "CONTROLS_STOP_ICON",
                    "CONTROLS_ICON_DESC_" + text,
                    checkedIcon,
                    true,
                    false
                );
            }
            if (!string.IsNullOrEmpty(checkedUi))
            {
                addString(
                    "CONTROLS_STOP_UI_",
                    text + " CONTROLS_UI",
                    "CONTROLS_UI_DESC_" + text + " CONTROLS_UI_DESC",
                    checkedUi,
                    true,
                    false
                );
            }
            if (!string.IsNullOrEmpty(checkedUiFeedback))
            {
                addString(
                    "CONTROLS_STOP_UI_FEEDBACK_",
                    text + "FEEDBACK_UI",
                    "FEEDBACK_UI_DESC_" + text,
                    checkedUiFeedback,
                    true,
                    false
                );
            }
        }

        /// <summary>
        /// Strips one leading caret and nothing else: ^HELLO gives HELLO, HELLO stays HELLO, ^^X
        /// gives ^X, and null or empty gives an empty string.
        /// </summary>
        public static string checkTranslation(string data)
        {
            // This checks to see if the translated string was specified by looking at the first character.
            if (string.IsNullOrEmpty(data)) { return string.Empty; }
            if (data[0] != '^') { return data; }
            return data.Substring(1);
        }

        /// <summary>
        /// The enable switch always starts off, whatever the arguments. Zero for min or max means
        /// no bound, because addNumber only sets non-zero limits; with all defaults the item is 0
        /// with no range.
        /// </summary>
        public void addPolling(int seconds = 0, int min = 0, int max = 0)
        {
            // For compatibility, any driver which uses polling now has an enabling option.
            addBoolean("ENABLE_POLLING", "POLLING_ENABLE", "POLLING_ENABLE_DESC", false);

            // The polling parameters are here too.
            addNumber("POLLING_SECONDS", "POLLING_SECONDS", "POLLING_SECONDS_DESC", seconds, min, max);
        }

        /// <summary>
        /// Normalises the device's polling values before adding them. The minimum is at least 1,
        /// the maximum is at least the minimum, and a period outside that range falls back to the
        /// minimum. For example, min 5, max 60 and seconds 2 give 5, while min 0, max 0 and seconds
        /// 30 give min 1, max 1 and seconds 1. Both bounds are therefore non-zero and always set on
        /// the item. device must not be null.
        /// </summary>
        public void addPolling(SOLNOTECBaseDevice device)
        {
            this.onConsole?.Invoke(string.Format("Polling, in withDevice: {0} | {1} | {2}", device.pollingSeconds, device.pollingMin, device.pollingMax));

            // Set the polling options
            int pollMin = Math.Max(1, device.pollingMin);
            int pollMax = Math.Max(pollMin, device.pollingMax);
            int pollSeconds = (device.pollingSeconds < pollMin || device.pollingSeconds > pollMax ? pollMin : device.pollingSeconds);
            this.addPolling(pollSeconds, pollMin, pollMax);
        }

        /// <summary>
        /// The pin code starts empty, with required taken from the argument; the timeout is a
        /// required integer defaulting to 10. Both go into the current step.
        /// </summary>
        public void addPinCode(bool isRequired = false)
        {
            this.addString("PIN_CODE_REQUIRED", "PLPC_REQUIRED", "PLPC_REQUIRED_DESC", string.Empty, isRequired);
            this.addNumber("PIN_CODE_TIMEOUT", "PLPC_TIMEOUT", "PLPC_TIMEOUT_DESC", 10, true, false);
        }

        #endregion

        #region SAVED DEVICE
        /// <summary>
        /// <para>Set this boolean to denote when the user calibration can be taken into account</para>
        /// </summary>
        public bool isRestored
        {
            // True from the first constructor on. With the args constructor it stays false until
            // the first Update, and until then storeSaved only changes local values.
            get; private set;
        }

        /// <summary>
        /// addData registers a fresh attribute and a hidden DATABASE item. The cast then seeds that
        /// attribute with start, so getSaved returns it before any Update arrives.
        /// </summary>
        public void addSaved<T>(string key, T start)
        {
            this.addData<T>(key, start);
            ((SOLNOTECAttribute<T>) this.attributes[key]).Value = start;
        }

        /// <summary>
        /// Returns the stored value for key, or value when no attribute exists. An attribute
        /// registered with another type throws InvalidCastException.
        /// </summary>
        public T getSaved<T>(string key, T value)
        {
            return this.getValue<T>(key, value);
        }

        /// <summary>
        /// Records a value locally and pushes it to the controller only when it differs from the
        /// stored one. The push is skipped before isRestored is set, or when neither the argument
        /// nor ConfigurationController supplies a controller. A missing key or an attribute of a
        /// different type makes att null; then no local value is kept, and the value is pushed
        /// whenever those other checks pass.
        /// </summary>
        public void storeSaved<T>(string key, T value, DataDrivenConfigurationController controller = null)
        {
            try
            {
                SOLNOTECAttribute<T> att = this.attributes.TryGetValue(key, out var v) ? v as SOLNOTECAttribute<T> : null;

                // Repeating the current value returns here with no log and no push, so storing
                // true twice notifies at most once. A value stored while isRestored is false is
                // kept locally, so storing that same value again later also returns here and is
                // not pushed then either.
                if (att != null && Equals(att.Value, value)) {
                    return;
                }

                if (att != null)
                {
                    // Set the internal value so we aren't updating the entity twice
                    att.Value = value;
                }


                onConsole?.Invoke(string.Format("storeSave('{0}') <-- {1} {2}", key, value, isRestored));

                if (!this.isRestored) {
                    return;
                }

                DataDrivenConfigurationController ddcc = controller ?? this.ConfigurationController;
                if (ddcc == null) {
                    return;
                }

                // The value goes out as a single-entry list through the shared entity converter.
                // Any exception is passed to onException together with the key.
                ddcc.NotifyValuesChanged(new List<KeyValuePair<string, DriverEntityValue?>>
                {
                    new KeyValuePair<string, DriverEntityValue?>(key, SOLNOTECEntityConvert.toValue(value))
                });
            }
            catch (Exception ex) {
                if (this.onException != null) this.onException("storeSave() --> ERROR: "+key, ex);
            }
        }

        /// <summary>
        /// Each addSave method registers a hidden persistent entry with a fixed key, type and start
        /// value. The matching update method must pass the same type, because storeSaved looks the
        /// attribute up by that type.
        /// </summary>
        public void addSaveEnabled()
        {
            this.addSaved<bool>("SAVED_DEVICE_ENABLED", true);
        }

        public void addSavePinCode()
        {
            this.addSaved<string>("SAVED_PIN_CODE", string.Empty);
        }

        public void addSaveState()
        {
            this.addSaved<bool>("SAVED_STATE",false);
        }

        public void addSaveAutoClose()
        {
            this.addSaved<long>("SAVED_AUTO_CLOSE_TIME", 5);
        }

        /// <summary>
        /// If addSaveEnabled has not registered the key yet, this can still reach the controller
        /// but keeps no local copy.
        /// </summary>
        public void updateSaveEnabled(bool state)
        {
            this.storeSaved("SAVED_DEVICE_ENABLED", state);
        }

        public void updateSavePinCode(string code)
        {
            this.storeSaved("SAVED_PIN_CODE", code);
        }

        public void updateSaveState(bool state)
        {
            this.storeSaved("SAVED_STATE",state);
        }

        /// <summary>
        /// The parameter stays long because T is inferred from it and must match the long attribute
        /// registered by addSaveAutoClose.
        /// </summary>
        public void updateSaveAutoClose(long units)
        {
            this.storeSaved("SAVED_AUTO_CLOSE_TIME",units);
        }

        /// <summary>
        /// A series of commonly used parameters which drivers send via addMissingUI, which will
        /// automatically tune off inputs that aren't regularly used and don't need to show up.
        /// </summary>
        public void addMissingUI(bool home = false, bool room = true, bool click = false, bool feedback = false, bool tile = false)
        {
            // Each id is added only when nothing has registered it yet, so earlier addScreen,
            // addClick, addFeedback or addTileOnly calls win. Items added this way are hidden
            // DATABASE booleans formatted as True or False, unlike addBoolean's ON or OFF, and
            // their attributes are not seeded with the value.
            addIfMissing("IL.ADD_HOME", home);
            addIfMissing("IL.ADD_ROOM", room);
            addIfMissing("IL.ADD_CLICK", click);
            addIfMissing("IL.ADD_FEEDBACK", feedback);
            addIfMissing("ADD_ONLY_ROOM_SCREEN", tile);
        }

        /// <summary>
        /// Checks only the attribute dictionary, not the definition items, so an id that has an
        /// item but no attribute is added again.
        /// </summary>
        private void addIfMissing<T>(string id, T value)
        {
            if (!this.attributes.ContainsKey(id))
            {
                addData<T>(id, value);
            }
        }

        /// <summary>
        /// Registers DEVICE_IP_USERNAME and DEVICE_IP_PASSWORD, which differ from the IP_USERNAME
        /// and IP_PASSWORD ids that establishIP uses. udesc and pdesc become the item descriptions,
        /// and required applies to both.
        /// </summary>
        public void addLogin(string username = "", string password = "", string udesc = "Username", string pdesc = "Password", bool required = true)
        {
            addString("DEVICE_IP_USERNAME", "DEVICE_IP_USERNAME", udesc, username, required);
            addString("DEVICE_IP_PASSWORD", "DEVICE_IP_PASSWORD", pdesc, password, required);
        }

        #endregion

        #region OPTIONAL ITEMS

        /// <summary>
        /// Shared by every instance and used only by addDevelopedBy as the item's description and
        /// value.
        /// </summary>
        static string developedByDescription = "LICENSE https://SOLNOTEC.example";
        static string developedByValue = "https://SOLNOTEC.example";

        /// <summary>
        /// Opens a step holding only a message box item, which has no value, type or attribute.
        /// </summary>
        public void establishLMRequired()
        {
            addStep("REQUIRED_INFO");
            addMessageBox("REQUIRED_INFO", "LM_INFO", "LM_PROVIDE_URL_DESCRIPTION");
        }

        /// <summary>
        /// Opens its own step so the developed-by item is not filed under whatever step came
        /// before.
        /// </summary>
        public void establishDevelopedBy()
        {
            addStep("DEVELOPED_BY");
            addDevelopedBy();
        }

        public void addDevelopedBy()
        {
            addURL(
                "DEVELOPED_BY",
                "DEVELOPED_BY",
                developedByDescription,
                developedByValue,
                "DEVICE_GIT_DISPLAY"
            );
        }
        #endregion

        #region CONFIGURATION ADD METHODS

        /// <summary>
        /// Registers a bool attribute that already holds value with Changed cleared, and shows the
        /// value as ON or OFF; for example, true gives a default and current value of ON.
        /// </summary>
        public ConfigurationItemDefinition addBoolean(string id, string title, string description, bool value, bool required = true, bool masked = false)
        {
            this.attributes[id] = new SOLNOTECAttribute<bool>(id)
            {
                Value = value,
                Changed = false
            };

            return this.createConfigurationItem(
                id, title, description, value ? "ON" : "OFF", "Boolean", "USER_CHOICE", required, masked
            );
        }

        /// <summary>
        /// Both this overload and the inner call register a long attribute, the second replacing
        /// the first. A bound of zero is treated as unset, so min 0 with max 100 sets only MaxValue
        /// 100.
        /// </summary>
        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, int min, int max, bool required = true, bool masked = false)
        {
            this.attributes[id] = new SOLNOTECAttribute<long>(id);
            ConfigurationItemDefinition dest = this.addNumber(id, title, description, value, required, masked);
            if (max != 0) dest.MaxValue = max;
            if (min != 0) dest.MinValue = min;
            return dest;
        }

        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, bool required = true, bool masked = false)
        {
            this.attributes[id] = new SOLNOTECAttribute<long>(id);
            return this.createConfigurationItem(
                id, title, description, string.Format("{0}", value), "integer", "USER_CHOICE", required, masked
            );
        }

        /// <summary>
        /// Used by establishIP. The item is always required and unmasked, and its usage context
        /// comes from the caller.
        /// </summary>
        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value, string usage)
        {
            this.attributes[id] = new SOLNOTECAttribute<long>(id);
            return this.createConfigurationItem(
                id, title, description, string.Format("{0}", value), "integer", usage, true, false
            );
        }

        public ConfigurationItemDefinition addNumber(string id, string title, string description, int value)
        {
            this.attributes[id] = new SOLNOTECAttribute<long>(id);
            return this.createConfigurationItem(
                id, title, description, string.Format("{0}", value), "integer", "USER_CHOICE", true, false
            );
        }

        /// <summary>
        /// Always required and unmasked; the usage string becomes the item's usage context.
        /// </summary>
        public ConfigurationItemDefinition addString(string id, string title, string description, string value, string usage)
        {
            this.attributes[id] = new SOLNOTECAttribute<string>(id);
            return this.createConfigurationItem(
                id, title, description, value, "string", usage, true, false
            );
        }

        /// <summary>
        /// secret drives both the attribute's isMasked flag and the item's Masked flag, keeping the
        /// two in step.
        /// </summary>
        public ConfigurationItemDefinition addString(string id, string title, string description, string value, bool required = true, bool secret = false)
        {
            this.attributes[id] = new SOLNOTECAttribute<string>(id) { isMasked = secret };

            return this.createConfigurationItem(
                id, title, description, value, "string", "USER_CHOICE", required, secret
            );
        }

        /// <summary>
        /// The description is generated from names by describeParameters, and getParameters later
        /// splits the value on |.
        /// </summary>
        public ConfigurationItemDefinition addParameters(string id, string title, string[] names, string example, string value = "", bool required = false)
        {
            if (this.onConsole != null) this.onConsole(string.Format("addParameters('{0}') --> len: {1}", id, names?.Length));
            this.attributes[id] = new SOLNOTECAttribute<string>(id);

            return this.createConfigurationItem(
                id, title, CPLLCIO.describeParameters(names, example), value, "string", "USER_CHOICE", required, false
            );
        }

        /// <summary>
        /// Numbers the names from 1 and builds three parts: a comma list of placeholders, one
        /// placeholder = name line per name, and an optional example. For names host and port with
        /// example a|b, the result is {1}, {2}&lt;br/&gt;Replaceable parameters:&lt;br/&gt;{1} =
        /// host&lt;br/&gt;{2} = port, then the example text and a final break. Null names counts as
        /// zero and gives only the fixed text.
        /// </summary>
        public static string describeParameters(string[] names, string example)
        {
            int count = names?.Length ?? 0;

            string start = string.Join(", ", Enumerable.Range(1, count).Select((int index) => string.Format("{{{0}}}", index)));
            string items = string.Join("<br/>", Enumerable.Range(1, count).Select((index) => string.Format("{{{0}}} = {1}", index, names[index - 1])));
            string ex = string.IsNullOrEmpty(example) ? string.Empty : "E.g.: " + example + "</br>";
            return start + "<br/>Replaceable parameters:<br/>" + items + ex + "<br/>";
        }

        /// <summary>
        /// Splits the stored string on | into at most count pieces, so the last piece keeps any
        /// extra separators, then trims each piece and pads with empty strings. For example, a |
        /// b|c with count 2 gives a and b|c, and x with count 3 gives x, empty, empty. A count of
        /// zero or less returns an empty array, a missing key gives all empty strings, and a
        /// non-string attribute throws InvalidCastException.
        /// </summary>
        public string[] getParameters(string id, int count)
        {
            this.onConsole?.Invoke(string.Format("getParameters('{0}', {1})", id, count));
            string[] input = this.getString(id)?.Split(new char[] { '|' }, Math.Max(1, count)) ?? new string[0];
            string[] output = new string[Math.Max(0, count)];

            for (int i = 0; i < output.Length; i++) output[i] = i < input.Length ? input[i].Trim() : string.Empty;
            return output;
        }

        /// <summary>
        /// Picks the value type from T's simple name: string maps to string, the three integer
        /// widths to integer, and bool to Boolean. Any other type, such as double, stays string.
        /// The private overload then registers the attribute again and adds the hidden item.
        /// </summary>
        public ConfigurationItemDefinition addData<T>(string id, T value)
        {
            this.attributes[id] = new SOLNOTECAttribute<T>(id);

            string usage = "string";
            switch (typeof(T).Name)
            {
                case "String": usage = "string"; break;
                case "Int16":
                case "Int32":
                case "Int64": usage = "integer"; break;
                case "Boolean": usage = "Boolean"; break;
            }


            return this.addData<T>(id, value, usage);
        }

        /// <summary>
        /// Adds a non-required item in the DEVICE_CODE_VERSION context with a display override. It
        /// creates no attribute, so Update skips its key.
        /// </summary>
        public ConfigurationItemDefinition addURL(string id, string title, string description, string value, string display)
        {
            onConsole?.Invoke("addURL :: "+id);
            ConfigurationItemDefinition item = createConfigurationItem(id, title, description, value, "string", "DEVICE_CODE_VERSION", false, false);
            item.CurrentValueDisplayOverride = display;
            return item;
        }

        /// <summary>
        /// Only id, title, description and usage are set. The item goes into the current step
        /// without an attribute.
        /// </summary>
        public ConfigurationItemDefinition addMessageBox(string id, string title, string description)
        {
            ConfigurationItemDefinition result = new ConfigurationItemDefinition()
            {
                Id = id,
                Title = title,
                Description = description,
                UsageContext = "USER_CHOICE"
            };
            return this.createConfigurationItem(result);
        }

        /// <summary>
        /// Builds a persistent item whose default and current values are the same text. It leaves
        /// the attribute dictionary alone, so each caller registers its own attribute.
        /// </summary>
        private ConfigurationItemDefinition createConfigurationItem(string id, string title, string description, string value, string valuetype, string usage, bool required, bool masked)
        {
            ConfigurationItemDefinition result = new ConfigurationItemDefinition()
            {
                Id = id,
                Title = title,
                Description = description,
                Persistent = true,
                Required = required,
                DefaultValue = value,
                CurrentValue = value,
                UsageContext = usage,
                ValueType = valuetype,
                Masked = masked
            };

            return this.createConfigurationItem(result);
        }

        /// <summary>
        /// Hidden entries use the DATABASE context, have an empty title and description, and are
        /// never required. The value is formatted with string.Format, so a bool true becomes True
        /// and a long 5 becomes 5.
        /// </summary>
        private ConfigurationItemDefinition addData<T>(string id, T value, string valueType)
        {
            this.attributes[id] = new SOLNOTECAttribute<T>(id);
            ConfigurationItemDefinition result = new ConfigurationItemDefinition()
            {
                Id = id,
                Title = string.Empty,
                Description = string.Empty,
                Persistent = true,
                Required = false,
                DefaultValue = string.Format("{0}", value),
                CurrentValue = string.Format("{0}", value),
                UsageContext = "DATABASE",
                ValueType = valueType
            };

            return this.createConfigurationItem(result);
        }

        /// <summary>
        /// Used by establishSerial for numeric settings. It registers a long attribute, reuses the
        /// title as the description, and ties Persistent to required, so the optional serial items
        /// are not persistent.
        /// </summary>
        private ConfigurationItemDefinition createConfigurationItem(string id, string title, long value, string usage, bool required, bool readonlyitem, string[] optionalValues)
        {
            this.attributes[id] = new SOLNOTECAttribute<long>(id);

            ConfigurationItemDefinition result = new ConfigurationItemDefinition()
            {
                Id = id,
                Title = title,
                Description = title,
                Persistent = required,
                Required = required,
                DefaultValue = string.Format("{0}", value),
                CurrentValue = string.Format("{0}", value),
                ReadOnly = readonlyitem,
                UsageContext = usage,
                ValueType = "integer",
                AvailableValues = optionalValues
            };

            return this.createConfigurationItem(result);
        }

        /// <summary>
        /// The string counterpart of the overload above, registering a string attribute. An empty
        /// optionalValues array, as for the port, passes an empty list of choices.
        /// </summary>
        private ConfigurationItemDefinition createConfigurationItem(string id, string title, string value, string usage, bool required, bool readonlyitem, string[] optionalValues)
        {
            this.attributes[id] = new SOLNOTECAttribute<string>(id);

            ConfigurationItemDefinition result = new ConfigurationItemDefinition()
            {
                Id = id,
                Title = title,
                Description = title,
                Persistent = required,
                Required = required,
                DefaultValue = value,
                CurrentValue = value,
                ReadOnly = readonlyitem,
                UsageContext = usage,
                ValueType = "string",
                AvailableValues = optionalValues
            };

            return this.createConfigurationItem(result);
        }

        /// <summary>
        /// Every item path ends here: the item joins the flat list and its id joins the last step.
        /// addStep must therefore be called first; otherwise the index is -1 and the call throws.
        /// Adding the same id twice leaves two items in the list and the id twice in the step.
        /// </summary>
        private ConfigurationItemDefinition createConfigurationItem(ConfigurationItemDefinition item)
        {
            this._Definition.Items.Add(item);
            this._Definition.Steps[this._Definition.Steps.Count - 1].Items.Add(item.Id);      
            return item;
        }

        #endregion

        #region FILLIN 

        /// <summary>
        /// Shared by all instances; fillIn sets it to the last list it was given.
        /// </summary>
        static List<ConfigurationItemDefinition> itemStore = null;

        /// <summary>
        /// For each item, asks a FillIns built over this assembly for a value under the item's id.
        /// When it returns non-empty text, that text becomes both the default and the current
        /// value. Find returns the first item with that id, so with duplicate ids only the first
        /// one changes. An exception stops the loop and is printed to the console, and earlier
        /// changes stay in place.
        /// </summary>
        public static void fillIn(List<ConfigurationItemDefinition> items)
        {
            try
            {
                itemStore = items;
                FillIns fill = new FillIns(Assembly.GetExecutingAssembly(), string.Empty);
                foreach (ConfigurationItemDefinition item in items)
                {
                    string fillin = fill.getParameter(item.Id, string.Empty);
                    if (string.IsNullOrEmpty(fillin)) continue;
                    ConfigurationItemDefinition store = items.Find((i) => i.Id == item.Id);
                    store.DefaultValue = fillin;
                    store.CurrentValue = fillin;
                }
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("CPLLCIO.Fillin() Error: " + ex.Message);
                CrestronConsole.PrintLine("CPLLCIO.Fillin() Error: " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Overwrites the current and default value of the first item with the given id; an unknown
        /// id is ignored.
        /// </summary>
        public static void ForceValue(List<ConfigurationItemDefinition> items, string key, string value)
        {
            ConfigurationItemDefinition fill = items.Find((i) => i.Id == key);
            if (fill == null) return;

            fill.CurrentValue = value;
            fill.DefaultValue = value;
        }

        /// <summary>
        /// Pushes one string value for key to the controller. Any failure, including a null
        /// controller, is printed to the console and swallowed.
        /// </summary>
        public static void SaveValue(DataDrivenConfigurationController controller, string key, string value = "")
        {
            try
            {
                List<KeyValuePair<string, DriverEntityValue?>> values = new List<KeyValuePair<string, DriverEntityValue?>>();
                values.Add(new KeyValuePair<string, DriverEntityValue?>(key, new DriverEntityValue(value)));
                controller.NotifyValuesChanged(values);
            }
            catch (Exception)
            {
                CrestronConsole.PrintLine("CPLLCIO.fillInSaveValue() Error: key: " + key + " = " + value);
            }
        }

        /// <summary>
        /// Passes value as both arguments of the localized label.
        /// </summary>
        public static DriverEntityAvailableValue CreateAvailableValue(string key, string value)
        {
            DriverEntityLocalizedString label = new DriverEntityLocalizedString(value, value);
            return new DriverEntityAvailableValue(key, label, false);
        }

        /// <summary>
        /// Reports whether a marker file exists, named after the assembly's simple name, which is
        /// the part of FullName before the first comma. For an assembly named Driver the path is
        /// \User\TEST_Driver_TEST. Any exception is printed and gives false.
        /// </summary>
        public static bool isTesting()
        {
            try
            {
                string[] assemblymv = System.Reflection.Assembly.GetExecutingAssembly().FullName.Split(',');
                FileInfo file = new FileInfo(@"\User\TEST_" + assemblymv[0] + "_TEST");
                return file.Exists;
            }
            catch (Exception ex)
            {
                CrestronConsole.PrintLine("CPLLCIO.getAssemblyModelId() Error: " + ex.Message);
                CrestronConsole.PrintLine("CPLLCIO.getAssemblyModelId() Error: " + ex.StackTrace);
            }

            return false;
        }

        #endregion

        #region VALUE RECOVERY
        /// <summary>
        /// Casts the stored attribute to the generic attribute of T and converts its value to T; a
        /// missing key returns defaultTo. An attribute registered with a different type throws
        /// InvalidCastException. For example, reading a number item as int fails because addNumber
        /// registers long.
        /// </summary>
        public T getValue<T>(string key, T defaultTo)
        {
            return this.attributes.ContainsKey(key) ? (T)Convert.ChangeType(((SOLNOTECAttribute<T>)this.attributes[key]).Value, typeof(T)) : (T)Convert.ChangeType(defaultTo, typeof(T));
        }

        /// <summary>
        /// Each typed getter returns a fixed default for a missing key and throws
        /// InvalidCastException when the key was registered with another type. addNumber ids need
        /// getLong, and addBoolean ids need getBool.
        /// </summary>
        public string getString(string key)
        {
            return this.attributes.ContainsKey(key) ? ((SOLNOTECAttribute<string>) this.attributes[key]).Value : string.Empty;
        }

        public long getLong(string key)
        {
            return this.attributes.ContainsKey(key) ? ((SOLNOTECAttribute<long>) this.attributes[key]).Value : 0;
        }

        /// <summary>
        /// Short-circuit evaluation makes a missing key read as false, so the cast only runs for
        /// known keys.
        /// </summary>
        public bool getBool(string key )
        {
            return this.attributes.ContainsKey(key) && ((SOLNOTECAttribute<bool>) this.attributes[key]).Value;
        }

        /// <summary>
        /// Double attributes come only from addData or addSaved with a double type. Update fills
        /// them and this getter reads them, and ids of any other type throw as above.
        /// </summary>
        public double getDouble(string key)
        {
            return this.attributes.ContainsKey(key) ? ((SOLNOTECAttribute<double>) this.attributes[key]).Value : 0.0;
        }
        #endregion
    }
}
