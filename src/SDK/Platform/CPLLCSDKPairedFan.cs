/*
 * Presents an on/off fan to the Crestron driver entity model through a CPLLCSDKDeviceFan. The
 * constructor reuses the close and open Settings slots for On and Off and enables auto and the
 * click, PIN and tile prompts. It shows the polling prompt only for polling devices. Link wires
 * the wrapper's callbacks, ApplyConfigurationItems completes setup when eDict is empty, Update
 * passes state to the wrapper, and onInitialize and onUpdate refresh its UI.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedFan : CPLLCSDKPlatformExtension
    {
        private SOLNOTECFanDevice _device;
        private CPLLCSDKDeviceFan _sdkDevice;

        public CPLLCSDKPairedFan(CPLLCSDKPlatform owner, SOLNOTECFanDevice device, bool testing = false)
            : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedFan";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Fan;
            Settings.ui = "CriSecureFan";
            Settings.coverType = "CriSecureFan";
            Settings.uiTitle = "Fan";
            Settings.isDevice = true;
            Settings.iconClose = "fal-fw fa-fan";
            // The close slot carries On and the open slot carries Off, each with matching icon,
            // text and feedback labels.
            Settings.textClose = "On";
            Settings.uiClose = "On";
            Settings.uiCloseFeedback = "On";
            Settings.hasClose = true;
            Settings.iconOpen = "fal-fw fa-fan-table";
            Settings.textOpen = "Off";
            Settings.uiOpen = "Off";
            Settings.uiOpenFeedback = "Off";
            Settings.hasOpen = true;
            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = false;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            // Follows the device: the polling prompt shows only when hasPolling is true, the same
            // flag that triggers the first poll after configuration.
            Settings.promptPolling = device.hasPolling;
            Settings.promptIcons = false;            
            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = false;
            Settings.defAuto = "true";
            // Neither feedback-only nor forced feedback is used, and no saved state is kept for
            // this fan.
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            Settings.useSaveState = false;
            Settings.hasAuto = true;

            // Base and Entity already point at this object. The wrapper's attributes take
            // ApplyConfigurationItems as their callback.
            _sdkDevice = new CPLLCSDKDeviceFan(Base, _device);
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"Paired Fan: {_device.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Fan Platform [{_device.Name}]: Updated From Joins");
            // Only this field is swapped; an argument of another type makes the cast throw
            // InvalidCastException.
            _device = (SOLNOTECFanDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            // Set before Link so the wrapper's logging and exception reporting work during
            // linking.
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            _sdkDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            // Returns null for "skipStepId" without invoking the base handler.
            if (stepId == "skipStepId") { return null; }
            
            base.ApplyConfigurationItems(action, stepId, values);
            // Nothing further happens unless eDict is empty after the base call. Then attributes,
            // actions, events and initialization finish before the definition change, onEnd and
            // any poll.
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
            // The state update goes to the wrapper's update; the UI refresh is separate, in
            // onUpdate.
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
