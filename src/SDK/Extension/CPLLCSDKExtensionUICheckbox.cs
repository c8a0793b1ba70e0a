/*
 * Checkbox element holding a boolean value plus a secondary text line. The Description is kept
 * locally and pushed into its own property by initializeUI and setDescription, so
 * establishProperties must have created that property first.
 */
#region Using Directives

using Crestron.DeviceDrivers.EntityModel;

#endregion

namespace SOLNOTEC.SDK.Extension {
    public class CPLLCSDKExtensionUICheckbox : CPLLCSDKExtensionUIValue<bool> {
        private string mDescription = string.Empty;

        public CPLLCSDKExtensionUICheckbox(ICPLLCOwner owner, string type, int id, string description = "") :
                base(owner, type, id, "CB") {
            Description = description;
            // The checkbox gets no sequence action.
            hasSequence = false;
        }

        public string Description {
            get => mDescription;
            set => mDescription = value;
        }

        public string prSecondary => pr(sfSecondary);

        #region Implement Base

        public override void establishProperties() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [establishProperties]");
            base.establishProperties();
            addProperty<string>(prSecondary);
        }

        #endregion

        #region Implement UI

        /// <summary>
        /// The secondary label is bound to the description property, so description changes show up
        /// without rebuilding the UI.
        /// </summary>
        public override string createUI(int indent = UINestedPropertyIndent) {
            onConsole?.Invoke(string.Format("{0} --> [{1}] [createUI] indent {2}", Id, getElementType(), indent));
            return CPLLCSDKUIX.uiBeginOfLine("checkbox", indent) +
                   CPLLCSDKUIX.uiId(Id) +
                   CPLLCSDKUIX.uiLabel(prLabel) +
                   CPLLCSDKUIX.uiSecondaryLabel(prSecondary) +
                   CPLLCSDKUIX.uiValue(prValue) +
                   uiCommon() +
                   CPLLCSDKUIX.uiEndofLine();
        }

        public override void initializeUI() {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [initializeUI] " + Description);
            base.initializeUI();
            setProperty(prSecondary, Description);
        }

        public void setDescription(string description) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [setDescription] " + description);
            Description = description;
            setProperty(prSecondary, Description);
        }

        /// <summary>
        /// Sets the description before applying visibility and enabled state.
        /// </summary>
        public void updateUI(string description, bool visible = true, bool enabled = true) {
            onConsole?.Invoke(Id + " --> [" + getElementType() + "] [updateUI] " + description);
            setDescription(description);
            updateUI(visible, enabled);
        }

        #endregion
    }
}
