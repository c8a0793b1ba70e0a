#region Using Directives

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUIDropDown : CPLLCSDKExtensionUIValue<string> {
        public CPLLCSDKExtensionUIDropDown(ICPLLCOwner owner, string type, int id, CPLLCSDKDeviceSettings settings = null) :
                base(owner, type, id, ab.et(-137953566)) {
            ann(settings ?? owner?.Settings);
            Value = string.Empty;
        }

        public CPLLCSDKDeviceSettings Settings {
            get => caz();
            set => ann(value);
        }

        #region Implement Attributes

        public override void establishAttributes() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137970149));
            establishAttributes(ab.et(-137962057));
        }

        #endregion

        #region Methods

        public void retrieveAttributes(string value) {
            onConsole?.Invoke(string.Format(ab.et(-137953539), Id, cbb(), value, caz()?.useSaveState));
            Value = caz() != null && caz().useSaveState ? getSaved<string>(ioSave, value) : value;
            updateUI(true, true);
        }

        public void select(string value) {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137954007) + value + ab.et(-137983243));
            handleValue(value);
        }

        #endregion

        #region Implement UI

        public override string createUI(int indent = 15) {
            onConsole?.Invoke(string.Format(ab.et(-137959309), Id, cbb(), indent));
            return CPLLCSDKUIX.uiBeginOfLine(ab.et(-137953992), indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiLabel(prLabel) +
                   CPLLCSDKUIX.uiValue(prValue) +
                   uiCommon() +
                   CPLLCSDKUIX.uiEndofLine();
        }

        public override void updateUI(bool visible = true, bool enabled = true) {
            onConsole?.Invoke(string.Format(ab.et(-137953969), Id, cbb(), visible, enabled, _hasAvailable, Value));
            setProperty(prValue, Value);
            base.updateUI(visible && _hasAvailable, enabled);
        }

        #endregion
    }
}
