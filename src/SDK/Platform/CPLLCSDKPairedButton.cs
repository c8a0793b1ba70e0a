/*
 * Presents a button device to the Crestron driver entity model as a sensor-category paired
 * extension. The constructor fixes the Settings prompts and defaults, then wraps the device in a
 * CPLLCSDKDeviceButton and registers ApplyConfigurationItems as that wrapper's configuration
 * callback. Link wires logging and exceptions into the wrapper before linking it, Trigger fires
 * its event, and onInitialize and onUpdate pass UI refreshes to it.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButton : CPLLCSDKPlatformExtension
    {
        private SOLNOTECButtonDevice _device;
        private CPLLCSDKDeviceButton _sdkDevice;

        public CPLLCSDKPairedButton(CPLLCSDKPlatform owner, SOLNOTECButtonDevice device, bool testing = false)
            : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;
            // Base and Entity must refer to this object before the CPLLCSDKDeviceButton is built,
            // because that constructor receives Base.
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedButton";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Sensor;
            Settings.ui = "false";
            Settings.isDevice = true;
            // A non-empty coverType already held in Settings is kept; otherwise it becomes
            // "false". textClose then copies whichever value results.
            Settings.coverType = string.IsNullOrEmpty(Settings.coverType) ? "false" : Settings.coverType;
            Settings.textClose = Settings.coverType;
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = true;
            Settings.defAuto = "true";
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.hasClick = true;
            Settings.hasTileOnly = true;
            Settings.hasPin = false;

            _sdkDevice = new CPLLCSDKDeviceButton(Base, _device);
            // Attributes come first, with ApplyConfigurationItems as the callback, then
            // properties; actions and events are set up only once a configuration pass completes.
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"Paired Buttton: {_device.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Button Platform [{_device.Name}]: Updated From Joins");
            // Only this field changes; _sdkDevice keeps the object it got at construction. Passing
            // any other device type makes the cast throw InvalidCastException.
            _device = (SOLNOTECButtonDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            // The callbacks are set before _sdkDevice.Link so anything logged or thrown while
            // linking already reaches this extension.
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            _sdkDevice.Link();
        }

        public override void Trigger(string user)
        {
            onConsole?.Invoke($"Button Platform [{_device.Name}]: Trigger (Prompt) [{user}");
            _sdkDevice.triggerEvent();
            
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            // A "skipStepId" step returns null at once, skipping the base handler and all setup.
            if (stepId == "skipStepId") { return null; }
            
            base.ApplyConfigurationItems(action, stepId, values);
            // Setup runs only when eDict is empty after the base handler. Attributes are read
            // back, actions and events are declared and initialization is handled; only then is
            // the definition change raised and onEnd called. A polling device gets one poll last.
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
