#region Using Directives

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUICheckbox : CPLLCSDKExtensionUIValue<bool> {
        private string mDescription = string.Empty;

        public CPLLCSDKExtensionUICheckbox(ICPLLCOwner owner, string type, int id, string description = "") :
                base(owner, type, id, ab.et(-137953453)) {
            Description = description;
            hasSequence = false;
        }

        public string Description {
            get => mDescription;
            set => mDescription = value;
        }

        public string prSecondary => pr(ab.et(-137953430));

        #region Implement Base

        public override void establishProperties() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137970110));
            base.establishProperties();
            addProperty<string>(prSecondary);
        }

        #endregion

        #region Implement UI

        public override string createUI(int indent = 15) {
            onConsole?.Invoke(string.Format(ab.et(-137959309), Id, cbb(), indent));
            return CPLLCSDKUIX.uiBeginOfLine(ab.et(-137953438), indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiLabel(prLabel) +
                   CPLLCSDKUIX.uiSecondaryLabel(prSecondary) +
                   CPLLCSDKUIX.uiValue(prValue) +
                   uiCommon() +
                   CPLLCSDKUIX.uiEndofLine();
        }

        public override void initializeUI() {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137959221) + Description);
            base.initializeUI();
            setProperty(prSecondary, Description);
        }

        public void setDescription(string description) {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137953421) + description);
            Description = description;
            setProperty(prSecondary, Description);
        }

        public void updateUI(string description, bool visible = true, bool enabled = true) {
            onConsole?.Invoke(Id + ab.et(-137959165) + cbb() + ab.et(-137961076) + description);
            setDescription(description);
            updateUI(visible, enabled);
        }

        #endregion
    }
}
