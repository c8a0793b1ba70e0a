/*
 * Holds the private string constants of CPLLCSDKDeviceCover: its log tag, property names, UI
 * action names and the event description texts for opened, opening, closing and closed.
 */
namespace SOLNOTEC.SDK.Device
{
    public partial class CPLLCSDKDeviceCover
    {
        //log tag
        private const string cLogTag = "[CPLLCSDKDeviceCover]";

        //properties
        private const string cIsRoot = "isRoot";
        private const string cAvailableStates = "availableStates";

        //ui actions
        private const string cGoOpen = "goOpen";
        private const string cGoClose = "goClose";
        private const string cGoToggle = "goToggle";

        //event descriptions
        private const string cCloseOpen = "Opened";
        private const string cCloseOpening = "Opening";
        private const string cCloseClosing = "Closing";
        private const string cCloseClose = "Closed";
    }
}
