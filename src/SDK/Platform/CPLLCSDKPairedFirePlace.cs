/*
 * Presents a gas fireplace as an on/off device to the Crestron driver entity model through a
 * CPLLCSDKDeviceFirePlace. The constructor maps On and Off onto the close and open Settings slots
 * with flame icons. It enables the field, PIN, auto, seconds, tile and icon prompts. The rest
 * follows the shared paired-extension path: Link wires and links the wrapper,
 * ApplyConfigurationItems completes setup once eDict is empty, Update passes on state, and
 * onInitialize and onUpdate refresh the UI.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedFirePlace : CPLLCSDKPlatformExtension
    {
        private SOLNOTECFirePlaceDevice _device;
        private CPLLCSDKDeviceFirePlace _sdkDevice;

        public CPLLCSDKPairedFirePlace(CPLLCSDKPlatform owner, SOLNOTECFirePlaceDevice device, bool testing = false)
            : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedFirePlace";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Fireplace;
            Settings.ui = "CriSecureFireplace";
            // coverType and uiTitle are fixed strings here, not taken from the device.
            Settings.coverType = "Firepip - Gas";
            Settings.uiTitle = "Fire-Pip Gas";
            Settings.isDevice = true;
            Settings.iconClose = "fal-fw fa-fire-flame-curved";
            Settings.textClose = "On";
            Settings.uiClose = "On";
            Settings.uiCloseFeedback = "On";
            Settings.hasClose = true;
            Settings.iconOpen = "fal-fw fa-fire-flame-curved-slash";
            Settings.textOpen = "Off";
            Settings.uiOpen = "Off";
            Settings.uiOpenFeedback = "Off";
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            // The auto prompt also offers seconds.
            Settings.promptAutoSeconds = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            // There is no polling prompt, yet a device with hasPolling still gets a first poll
            // after configuration.
            Settings.promptPolling = false;
            Settings.promptIcons = true;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = false;
            Settings.defAuto = "true";
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;

            // Created only after Base and Entity refer to this object. Attributes register
            // ApplyConfigurationItems before properties are set up.
            _sdkDevice = new CPLLCSDKDeviceFirePlace(Base, _device);
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"Paired Fireplace: {_device.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Fireplace Platform [{_device.Name}]: Updated From Joins");
            // Casting to the fireplace type throws InvalidCastException for other devices; only
            // this field is updated.
            _device = (SOLNOTECFirePlaceDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            // Wired before Link so logging and exceptions are live while linking.
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            _sdkDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            // The "skipStepId" step returns null and leaves the base handler uncalled.
            if (stepId == "skipStepId") { return null; }
            
            base.ApplyConfigurationItems(action, stepId, values);
            // Setup completes only once eDict is empty after the base handler. It ends with onEnd
            // and, when hasPolling is true, one pollingUpdate.
            if (eDict.Count == 0)
            {
                _sdkDevice.RetrieveAttributes();
                _sdkDevice.establishActions();
                _sdkDevice.establishEvents();
                _sdkDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                if (_device.hasPolling)
                {
                    _device.pollingUpdate();
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            // Pushes state through the wrapper's update; onUpdate handles the UI side.
            _sdkDevice.update();
        }

        public override void onInitialize()
        {
            _sdkDevice.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _sdkDevice.updateUI();
        }
    }


}
