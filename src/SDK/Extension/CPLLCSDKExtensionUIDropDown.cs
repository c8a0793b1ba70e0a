/*
 * Drop-down element holding a string value. Its settings come from the constructor argument or
 * else from the owner. retrieveAttributes takes either the saved value or the given one, depending
 * on the settings' save-state flag, and then refreshes the UI. The element is shown only while
 * _hasAvailable is true.
 */
#region Using Directives

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUIDropDown : CPLLCSDKExtensionUIValue<string> {
        public CPLLCSDKExtensionUIDropDown(ICPLLCOwner owner, string type, int id, CPLLCSDKDeviceSettings settings = null) :
                base(owner, type, id, "DD") {
            setSettings(settings ?? owner?.Settings);
            Value = string.Empty;
        }

        public CPLLCSDKDeviceSettings Settings {
            get => getSettings();
            set => setSettings(value);
        }

        #region Implement Attributes

        public override void establishAttributes() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishAttributes]");
            // Delegates to the string overload with an empty string.
            establishAttributes("");
        }

        #endregion

        #region Methods

        public void retrieveAttributes(string value) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [retrieveAttributes] value = {2} useSaveState = {3}", Id, getElementType(), value, getSettings()?.useSaveState));
            // The saved value is used only when settings exist and useSaveState is true, with the
            // given value as fallback; in every other case the given value is used directly.
            Value = getSettings() != null && getSettings().useSaveState ? getSaved<string>(ioSave, value) : value;
            updateUI(true, true);
        }

        public void select(string value) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [select(" + value + ")]");
            handleValue(value);
        }

        #endregion

        #region Implement UI

        public override string createUI(int indent = UINestedPropertyIndent) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [createUI] indent {2}", Id, getElementType(), indent));
            return CPLLCSDKUIX.uiBeginOfLine("dropdown-input", indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiLabel(prLabel) +
                   CPLLCSDKUIX.uiValue(prValue) +
                   uiCommon() +
                   CPLLCSDKUIX.uiEndofLine();
        }

        /// <summary>
        /// The value is pushed first. Visibility is then forced off while _hasAvailable is false,
        /// whatever the caller asked for.
        /// </summary>
        public override void updateUI(bool visible = true, bool enabled = true) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [updateUI] visible = {2} enabled = {3} hasAvailable = {4} value = {5}", Id, getElementType(), visible, enabled, _hasAvailable, Value));
            setProperty(prValue, Value);
            base.updateUI(visible && _hasAvailable, enabled);
        }

        #endregion
    }
}
