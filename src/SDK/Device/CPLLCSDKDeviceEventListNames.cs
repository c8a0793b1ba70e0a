using SOLNOTEC.SDK.JoinMap;

namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceEventList
    {
        //log tag
        private const string cLogTag = "[CPLLCSDKDeviceEventList]";

        //properties (the common ones of the owner) and the icon attribute
        private const string cIcon = "IconCover";
        /// <summary>
        /// This shares the owner's header-view property key, so `updateValues` writes the owner's
        /// own header.
        /// </summary>
        private const string cTitle = SOLNOTECProperties.ext_header_view;
        private const string cEnabled = "UI";

        //ui action and page
        private const string cTest = "test";
        private const string cStatus = "Status";
    }
}
