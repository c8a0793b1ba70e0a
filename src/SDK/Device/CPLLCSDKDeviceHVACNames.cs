/*
 * Names of the HVAC device's properties and relay actions, kept as private constants. Several of
 * them equal the common UI property names that the owner creates ("UI", "isScreen", "UIButton",
 * "UIValue", "UICommand").
 */
using SOLNOTEC.SDK.JoinMap;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceHVAC
    {
        // properties (the UI ones are the common properties of the owner)
        private const string DevicePropIsLicensed = "Licensed";
        private const string DevicePropRelaysName = "Relays";
        private const string DevicePropInteractiveUi = "UI";
        private const string DevicePropMiniUi = "isScreen";
        private const string DevicePropMiniUiState = "UIButton";
        private const string DevicePropConstraintsSlider = "UIValue";
        private const string DevicePropConstraintsWheel = "UICommand";
        /// <summary>
        /// The cover type name comes from the shared constant, so it matches the property that the
        /// owner's establishPropertiesMain creates.
        /// </summary>
        private const string DevicePropCoverType = SOLNOTECProperties.cover_type;

        // relay output actions
        private const string ActionRelaysName = "RelaysOnOff";
        private const string ActionRelaysOnName = "RelaysOn";
        private const string ActionRelaySingleName = "RelaySingle";
    }
}
