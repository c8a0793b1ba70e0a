/*
 * Presents a door or garage door to the Crestron driver entity model through a
 * CPLLCSDKDeviceCover, with no UI of its own. It pushes a state update into the wrapper right
 * after configuration finishes. Both Update and onUpdate call the wrapper's Update.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedEntry : CPLLCSDKPlatformExtension
    {
        private SOLNOTECCoverDevice _device;
        private CPLLCSDKDeviceCover _sdkDevice;

        public CPLLCSDKPairedEntry(CPLLCSDKPlatform owner, SOLNOTECCoverDevice device, bool testing = false)
            : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedEntry";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            // Only the garagedoor category maps to Garage; every other cover category, curtains
            // included, is shown as a Door.
            UxCategory = (device.Category == SOLNOTECCoverCat.garagedoor) ? DeviceUxCategory.Garage : DeviceUxCategory.Door;
            Settings.hasUi = false;            
            Settings.isDevice = true;
            Settings.useSaveState = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;
            // Multi-state is enabled only when the device reports hasTransition.
            Settings.hasMultiState = device.hasTransition;
            // The property UI is removed before the wrapper is created and establishes its
            // properties.
            removePropertiesUI();

            _sdkDevice = new CPLLCSDKDeviceCover(Base, _device);
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"{_module}: {_device.Name} - {_device.Category}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Cover Platform [{_device.Name}]: Updated From Joins");
            // The cast throws InvalidCastException for anything but a cover device; the wrapper
            // still holds the original object.
            _device = (SOLNOTECCoverDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            // Callbacks are wired before Link so that linking can already log and report
            // exceptions.
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            _sdkDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            // A "skipStepId" step returns null and nothing else runs.
            if (stepId == "skipStepId") { return null; }
            
            base.ApplyConfigurationItems(action, stepId, values);
            if (eDict.Count == 0)
            {

                _sdkDevice.RetrieveAttributes();
                _sdkDevice.establishActions();
                _sdkDevice.establishEvents();
                _sdkDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
                // After onEnd, the wrapper's Update runs once, before the optional poll.
                _sdkDevice.Update();
                if(_device.hasPolling)
                {
                    _device.pollingUpdate();
                }
            }
            return handleApplyConfigurationItemsReturn();
        }

        public override void Update()
        {
            _sdkDevice.Update();
        }
        public override void onUpdate()
        {
            // onUpdate calls the same Update as Update, not a separate UI refresh.
            _sdkDevice.Update();
        }
    }


}
