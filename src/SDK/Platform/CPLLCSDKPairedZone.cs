/*
 * Presents a relay device as a door or zone sensor tile. The closed and opened states get feedback
 * text and door icons but empty command strings. Click, pin, auto and polling prompts are off,
 * events are on, and actions are off. The constructor builds a CPLLCSDKDeviceRelay over the device
 * with ApplyConfigurationItems as its callback, and Link routes logging and exception handlers
 * into it. A configuration apply that leaves eDict empty runs the relay control's attributes,
 * actions, events, initialization and update steps, raises a definition change and starts polling
 * where the device supports it.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedZone : CPLLCSDKPlatformExtension 
    {
        /// <summary>
        /// Replaced by updateDevice; _deviceControl keeps being used without being rebuilt.
        /// </summary>
        private SOLNOTECRelayDevice _device;
        private CPLLCSDKDeviceRelay _deviceControl;
        /// <summary>
        /// Serves as the log prefix, the coverType, the tile title and the ToString prefix.
        /// </summary>
        private const string ModuleName_Paired_Zone_Sensor = "CPLLCSDKPairedZone";
        private const string ServiceAPI_Image_Door_Closed = "sensor_door";
        private const string ServiceAPI_Image_Door_Open = "meeting_room";
        private const string ServiceAPI_Configuration_Device = "ui:tile;ui-selected:true;";
        private const string UpdatedFromJoins = ": Updated From Joins";
        private const string FmtLinking = "{0} [{1}]: Linking[{2}]";
        private const string FmtApplyConfigItems = "{0} [{1}]: Apply Config Action[{2}] StepID[{3}]";
        /// <summary>
        /// Applies for this stepId return null before any configuration is applied.
        /// </summary>
        private const string SkipStepId = "skipStepId";

        /// <summary>
        /// The testing flag is copied to both isTesting and Settings.isTesting.
        /// </summary>
        public CPLLCSDKPairedZone(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            Device = device;                                // External assignment Needed
            _device = device;                               // External assignment Needed

            Base = this;                                    // This plugin
            Entity = this;                                  // This plugin

            _module = ModuleName_Paired_Zone_Sensor;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = ServiceAPI_Configuration_Device;
            Settings.hasAuto = false;

            Settings.coverType = ModuleName_Paired_Zone_Sensor;
            // Unlike an outlet, the tile title here is the module name itself.
            Settings.uiTitle = ModuleName_Paired_Zone_Sensor;

            Settings.iconClose = ServiceAPI_Image_Door_Closed;
            Settings.textClose = "Closed";
            // Both command strings are empty, so only the feedback texts "Closed" and "Opened"
            // describe the state.
            Settings.uiClose = string.Empty;
            Settings.uiCloseFeedback = "Closed";

            Settings.iconOpen = ServiceAPI_Image_Door_Open;
            Settings.textOpen = "Opened";
            Settings.uiOpen = string.Empty;
            Settings.uiOpenFeedback = "Opened";

            Settings.promptScreen = true;             //If Screen Prompt is true 
            Settings.promptClick = false;                   //If Click Prompt is true
            Settings.promptFields = true;
            Settings.promptPin = false;                     //If Pin prompt is true
            Settings.promptAuto = false;                //If Auto Prompt is true
            Settings.promptAutoSeconds = false;             //If Auto Minue/Seconds Prompt is true
            Settings.promptFeedback = false;                //If Feedback Prompt is true
            Settings.promptTileOnly = false;                //If Tile Only Promp is true (Shades)  
            // The prompt is fixed off whatever device.hasPolling says, yet ApplyConfigurationItems
            // still calls pollingUpdate when the device has polling.
            Settings.promptPolling = false;                 //If polling is available.
            Settings.promptIcons = true;                    //If Needs Icons

            Settings.defClick = false;                      //Default at create.
            Settings.defFeedback = false;                   //Default at create.
            Settings.defHome = false;                       //Default at create.
            Settings.defRoom = true;                        //Default at create.
            Settings.defTileOnly = true;                    //Default at create.
            Settings.defAuto = "None";                     //Default at create.

            // Events are enabled while actions and feedback actions are disabled, matching a
            // sensor that reports state but takes no commands.
            Settings.hasEvents = true;
            Settings.hasActions = false;
            Settings.hasFeedbackActions = false;
            Settings.eatClick = true;

            // Created after all Settings are filled, from Base, which is this plugin.
            _deviceControl = new CPLLCSDKDeviceRelay(Base, _device);

            // Hands ApplyConfigurationItems to the relay control so configuration applies come
            // back through this class; establishProperties follows it.
            _deviceControl.establishAttributes(ApplyConfigurationItems);

            _deviceControl.establishProperties();
        }

        public override string ToString()
        {
            // No separator is added, so a device named "Door" gives "CPLLCSDKPairedZoneDoor".
            return ModuleName_Paired_Zone_Sensor + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // Logs the old device's name, since the swap happens on the next line.
            onConsole?.Invoke("SOLNOTEC " + _device.Name + UpdatedFromJoins);

            // The cast throws InvalidCastException for any device that is not a
            // SOLNOTECRelayDevice.
            _device = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(FmtLinking, ModuleName_Paired_Zone_Sensor, _device.Name, isTesting));
            // _name is taken from the current device at each link.
            _name = _device.Name;

            // The callbacks are set before Link, so output raised during linking goes through this
            // plugin's handlers.
            _deviceControl.onConsole = toConsole;
            _deviceControl.onException = onException;

            _deviceControl.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {

            // Every call is logged, including skipped ones.
            onConsole?.Invoke(string.Format(FmtApplyConfigItems, ModuleName_Paired_Zone_Sensor, _device.Name, action, stepId));

            // Returns before the base class sees the values, so the setup chain below does not
            // run.
            if (stepId == SkipStepId) { return null; }

            base.ApplyConfigurationItems(action, stepId, values);
            // Setup runs only when eDict is empty after the base call; any other case goes
            // straight to the base return handling.
            if (eDict.Count == 0)
            {
                _deviceControl.RetrieveAttributes();

                _deviceControl.establishActions();

                _deviceControl.establishEvents();

                _deviceControl.handleInitialization();

                _deviceControl.update();

                // Raised after the relay control has its actions, events, initialization and first
                // update.
                RaiseDefinitionChangedEvent();

                onEnd();

                // The polling update comes last, and only for devices with polling.
                if (_device.hasPolling) { _device.pollingUpdate(); }
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            // Update, onInitialize and onUpdate each forward to the relay control without extra
            // work.
            _deviceControl.update();
        }

        public override void onInitialize()
        {
            _deviceControl.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _deviceControl.updateUI();
        }
    }
}
