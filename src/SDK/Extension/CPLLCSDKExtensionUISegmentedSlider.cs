/*
 * Draws a value control as a segmented picker whose id, label and value are bound to inherited
 * properties. establishProperties checks the available values against maxSegments. If there are
 * more than five, it reports this through onException with a null exception and then carries on
 * into the base setup anyway.
 */
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.SDK.UIX;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUISegmentedSlider<T> : CPLLCSDKExtensionUIValue<T>
    {

        #region Constants
        public const int maxSegments = 5;
        public const string sSlider = "SGSL";
        #endregion

        #region Constructors
        public CPLLCSDKExtensionUISegmentedSlider(ICPLLCOwner owner, string type, int id, string units=null) : base(owner, type, id, sSlider) // virtual constructor
        {
            Units = units;
        }
        #endregion

        #region System Methods
        public override void establishProperties()
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.establishProperties() {_available.Count}");
            // With six available values this reports once and still defers to the base, so the
            // extra values are not removed.
            if (_available.Count > maxSegments)
            {
                onException?.Invoke($"CPLLCSDKExtensionUISegmentedSlider {Id} {getElementType()}: Maximum available values is {_available.Count} and maximum is {maxSegments}.", null);
            }
            base.establishProperties(); // Defer
        }
        #endregion

        #region UI
        public override string createUI(int indent = UINestedPropertyIndent)
        {
            onConsole?.Invoke($"{Id}: {getElementType()}.createUI({indent})");

            // Builds one line in this order: the segmented component, then its id, label, value
            // and the shared attributes from uiCommon, then the end of the line.
            string str = CPLLCSDKUIX.uiBeginOfLine(UIXComponentType.Segmented, indent);
            str += CPLLCSDKUIX.uiId(Id);
            str += CPLLCSDKUIX.uiLabel(prLabel);
            str += CPLLCSDKUIX.uiValue(prValue);
            str += uiCommon();
            str += CPLLCSDKUIX.uiEndofLine();

            return str;
        }
        #endregion
    }
}
