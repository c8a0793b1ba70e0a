/*
 * Presents a relay device as a power outlet tile, with the relay's close side labelled and fed
 * back as "ON" and the open side as "OFF". The constructor fills the shared Settings, then builds
 * a CPLLCSDKDeviceRelay over the same device and hands it ApplyConfigurationItems as a callback.
 * Link routes this plugin's console and exception handlers into that relay control before linking
 * it. Each configuration apply that leaves eDict empty then runs the relay control's setup chain
 * and raises a definition change. Update, onInitialize and onUpdate forward straight to the relay
 * control.
 */
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedSwitch : CPLLCSDKPlatformExtension
    {
        /// <summary>
        /// Replaced by updateDevice; _deviceControl is not rebuilt when that happens.
        /// </summary>
        private SOLNOTECRelayDevice _device;
        private CPLLCSDKDeviceRelay _deviceControl;
        /// <summary>
        /// Used as the log prefix, the coverType, the device URL and the ToString prefix.
        /// </summary>
        private const string ModuleName_PlugPaired_Switch = "CPLLCSDKPairedSwitch";
        private const string ServiceAPI_Image_Power = "power_settings_new";
        private const string ServiceAPI_Image_Lamp = "lightbulb_outline";
        private const string ServiceAPI_Configuration_Device = "ui:tile;ui-selected:true;";
        private const string UpdatedFromJoins = ": Updated From Joins";
        private const string FmtLinking = "{0} [{1}]: Linking[{2}]";
        private const string FmtApplyConfigItems = "{0} [{1}]: Apply Config Action[{2}] StepID[{3}]";
        /// <summary>
        /// A stepId equal to this makes ApplyConfigurationItems return null without applying
        /// anything.
        /// </summary>
        private const string SkipStepId = "skipStepId";

        /// <summary>
        /// The testing flag is copied to both isTesting and Settings.isTesting so the plugin and
        /// its settings agree.
        /// </summary>
        public CPLLCSDKPairedSwitch(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false)
            : base(owner, device.ID)
        {
            Device = device;                                    // External assignment Needed
            _device = device;                                   // External assignment Needed

            Base = this;                                        // This plugin
            Entity = this;                                      // This plugin

            _module = ModuleName_PlugPaired_Switch;
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Outlet;

            Settings.ui = ServiceAPI_Configuration_Device;
            Settings.hasAuto = false;

            Settings.coverType = ModuleName_PlugPaired_Switch;
            Settings.uiTitle = "Power";

            Settings.isDevice = true;

            // The close side pairs the "ON" command with the lamp icon, and the open side below
            // pairs "OFF" with the power icon.
            Settings.iconClose = ServiceAPI_Image_Lamp;
            Settings.textClose = "Power";
            Settings.uiClose = "ON";
            Settings.uiCloseFeedback = "ON";
            Settings.hasClose = true;

            Settings.iconOpen = ServiceAPI_Image_Power;
            Settings.textOpen = "Power";
            Settings.uiOpen = "OFF";
            Settings.uiOpenFeedback = "OFF";
            Settings.hasOpen = true;

            Settings.hasClick = true;
            Settings.hasPin = true;
            Settings.hasTileOnly = true;

            Settings.uiAutoMinutes = "Minutes";
            Settings.uiAutoSeconds = "Seconds";

            Settings.promptScreen = true;    
            Settings.promptClick = true;  
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            // The polling prompt is shown only when the device reports polling support.
            Settings.promptPolling = device.hasPolling;
            Settings.promptIcons = true;

            device.URL = ModuleName_PlugPaired_Switch;

            // Built only after every Settings value and the device URL are set, from Base, which
            // is this plugin.
            _deviceControl = new CPLLCSDKDeviceRelay(Base, _device);

            // Passing ApplyConfigurationItems lets the relay control route configuration applies
            // back here; it runs before establishProperties.
            _deviceControl.establishAttributes(ApplyConfigurationItems);

            _deviceControl.establishProperties();
        }

        public override string ToString()
        {
            // No separator is added, so a device named "Lamp" gives "CPLLCSDKPairedSwitchLamp".
            return ModuleName_PlugPaired_Switch + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            // Logs the outgoing device's name, because _device is swapped only on the next line.
            onConsole?.Invoke("SOLNOTEC " + _device.Name + UpdatedFromJoins);

            // The cast throws InvalidCastException if the device is not a SOLNOTECRelayDevice.
            _device = (SOLNOTECRelayDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke(string.Format(FmtLinking, ModuleName_PlugPaired_Switch, _device.Name, isTesting));
            // _name is refreshed from the current device on every link.
            _name = _device.Name;

            // The handlers are assigned before Link, so any output the relay control raises while
            // linking reaches this plugin's handlers.
            _deviceControl.onConsole = toConsole;
            _deviceControl.onException = onException;

            _deviceControl.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            // Every call is logged, including those that are then skipped.
            onConsole?.Invoke(string.Format(FmtApplyConfigItems, ModuleName_PlugPaired_Switch, _device.Name, action, stepId));

            // The base class is not called and no setup runs for the skip step.
            if (stepId == SkipStepId) { return null; }

            base.ApplyConfigurationItems(action, stepId, values);
            // The setup chain runs only when eDict is empty after the base call; otherwise only
            // the base return handling applies.
            if (eDict.Count == 0)
            {
                _deviceControl.RetrieveAttributes();

                _deviceControl.establishActions();

                _deviceControl.establishEvents();

                _deviceControl.handleInitialization();

                _deviceControl.update();

                // The definition change is raised only after actions, events, initialization and
                // the first update are in place.
                RaiseDefinitionChangedEvent();

                onEnd();

                // A polling update is requested last, and only for devices that poll.
                if (_device.hasPolling) { _device.pollingUpdate(); }
            }

            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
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
