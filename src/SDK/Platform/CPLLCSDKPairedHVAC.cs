/*
 * Presents an HVAC device to the Crestron driver entity model through a CPLLCSDKDeviceHVAC. The
 * constructor turns off the auto, click, field, feedback, tile, polling and icon prompts, keeping
 * the screen and PIN prompts and the room default. Configuration, linking and UI refresh follow
 * the same path as the other paired extensions. Polling devices get a first poll once eDict is
 * empty.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedHVAC : CPLLCSDKPlatformExtension
    {
        private CPLLCHVACDevice _device;
        private CPLLCSDKDeviceHVAC _sdkDevice;

        public CPLLCSDKPairedHVAC(CPLLCSDKPlatform owner, CPLLCHVACDevice device, bool testing = false)
            : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedHVAC";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Hvac;
            // coverType takes the device's name at construction; a later change through
            // updateDevice does not alter it.
            Settings.coverType = _device.Name;
            Settings.hasAuto = false;
            Settings.isDevice = true;
            Settings.useSaveState = false;
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = true;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = false;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = false;
            
            // Base and Entity already point at this object, since the wrapper is given Base.
            // Attributes are registered with ApplyConfigurationItems before properties.
            _sdkDevice = new CPLLCSDKDeviceHVAC(Base, _device);
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"Paired HVAC: {_device.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"HVAC Platform [{_device.Name}]: Updated From Joins");
            // The cast throws InvalidCastException for any non-HVAC device; the wrapper keeps its
            // original object.
            _device = (CPLLCHVACDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            // Set before Link so the wrapper can log and raise exceptions while linking.
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            _sdkDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            // Returns null for "skipStepId" before the base handler runs.
            if (stepId == "skipStepId") { return null; }
            
            base.ApplyConfigurationItems(action, stepId, values);
            // When eDict is empty, attributes, actions, events and initialization finish first.
            // The definition change and onEnd follow, then one poll if hasPolling is true.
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
