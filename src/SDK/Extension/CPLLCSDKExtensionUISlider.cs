/*
 * Draws a numeric value control as a slider, optionally preceded by a segmented picker bound to
 * the same label and value, and optionally wrapped in a control group. It adds a Format property,
 * "N0" by default, which the slider's format attribute refers to. initializeUI and setFormat both
 * write Format into that property. Units of exactly "MIN" set isMinutes.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.UIX;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUISlider<T> : CPLLCSDKExtensionUIValue<T>
    {
        #region Fields
        private bool _isMinutes;
        private bool _useSegmented;
        private bool _useGroup = true;
        private string _format = "N0";
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUISlider(ICPLLCOwner owner, string type, int id, string units = "") : base(owner, type, id, "SGNS") // virtual constructor
        {
            Units = units;
            // Exact, case-sensitive comparison, so "min" leaves isMinutes false.
            isMinutes = (units == "MIN");
        }
        #endregion

        #region Properties
        public bool isMinutes
        {
            get { return _isMinutes; }
            set { _isMinutes = value; }
        }

        public bool useSegmented
        {
            get { return _useSegmented; }
            set { _useSegmented = value; }
        }

        public bool useGroup
        {
            get { return _useGroup; }
            set { _useGroup = value; }
        }

        public string Format
        {
            get { return _format; }
            set { _format = value; }
        }

        public string prFormat { get { return pr("Format"); } }
        #endregion

        #region System Methods
        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishProperties()");
            base.establishProperties(); // Defer
            // Registered after the base value properties. initializeUI and setFormat write to it.
            base.addProperty<string>(prFormat, null, null);
        }
        #endregion

        #region UI
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.createUI({indent}) {useSegmented} {useGroup}");

            // When grouped, both controls sit one tabIndent deeper than the group's begin and end
            // markers.
            int elementIndent = (useGroup) ? (indent + CPLLCSDKUIX.tabIndent) : indent;

            // When useSegmented is false every piece below adds an empty string, so only the
            // slider is emitted.
            string segmented = (!useSegmented) ? string.Empty : CPLLCSDKUIX.uiBeginOfLine(UIXComponentType.Segmented, elementIndent);
            // The two controls get distinct ids by appending "10" and "20" to Id, so they can
            // share one Id.
            segmented += (!useSegmented) ? string.Empty : CPLLCSDKUIX.uiId(Id + "10");
            segmented += (!useSegmented) ? string.Empty : CPLLCSDKUIX.uiLabel(prLabel);
            segmented += (!useSegmented) ? string.Empty : CPLLCSDKUIX.uiValue(prValue);
            segmented += (!useSegmented) ? string.Empty : uiCommon();
            segmented += (!useSegmented) ? string.Empty : CPLLCSDKUIX.uiEndofLine();

            string slider = CPLLCSDKUIX.uiBeginOfLine(UIXComponentType.Slider, elementIndent);
            slider += CPLLCSDKUIX.uiId(Id + "20");
            slider += CPLLCSDKUIX.uiLabel(prLabel);
            slider += CPLLCSDKUIX.uiValue(prValue);
            slider += CPLLCSDKUIX.uiFormat(prFormat);
            slider += uiCommon();
            slider += CPLLCSDKUIX.uiEndofLine();

            return  ((useGroup) ? CPLLCSDKUIX.uiControlGroupBegin(indent) : string.Empty) + segmented + slider + ((useGroup) ? CPLLCSDKUIX.uiControlGroupEnd(indent) : string.Empty);
        }

        public override void initializeUI()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.initializeUI() [{Format}]");

            base.initializeUI();
            // Applied after the base initialization, so the slider shows the current Format.
            setProperty(prFormat, Format);
        }

        /// <summary>
        /// Updates both the field and the live property, so a later initializeUI applies the same
        /// format again.
        /// </summary>
        public void setFormat(string format)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.setFormat({format})");

            Format = format;
            setProperty(prFormat, Format);
        }
        #endregion
    }
}
