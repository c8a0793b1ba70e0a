namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceLight
    {
        // action parameter names
        private const string ATTR_LEVEL = "level";
        /// <summary>
        /// Each value here is the key the platform sees, so changing a string changes which
        /// parameter, property or action it matches.
        /// </summary>
        private const string ATTR_CDFUNC = "commandFunction";

        // property names: the temperature range and the relative ranges of hue, saturation and intensity
        private const string ATTR_TEMP = "ATTR_TEMP";
        private const string attr_HUE = "attr_HUE";
        private const string attr_SAT = "attr_SAT";
        private const string attr_INT = "attr_INT";

        // units
        private const string UNITS_MS = "ms";
        private const string UNITS_KELVIN = "K";

        // action names
        private const string ACTIONLIGHTSUBCAT_ON = "ON";
        private const string ACTIONLIGHTSUBCAT_OFF = "OFF";
        /// <summary>
        /// Action names are matched by these exact strings, so keep the case as written.
        /// </summary>
        private const string ACTION_RUNUPDOWN = "RUNUPDOWN";
        private const string ACTION_RUNDOWNUP = "RUNDOWNUP";
        private const string ACTION_RUNTEMPUPDOWN = "RUNTEMPUPDOWN";
        private const string ACTION_RUNTEMPDOWNUP = "RUNTEMPDOWNUP";
    }
}
