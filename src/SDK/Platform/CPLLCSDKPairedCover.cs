/*
 * Presents a shade or curtain with open, close and stop to the Crestron driver entity model
 * through a CPLLCSDKDeviceTriState. The constructor sets shade labels and icons and switches them
 * to curtain ones when the device is a curtain-category cover. It also ties the stop prompt to the
 * device's hasStop. ApplyConfigurationItems finishes setup once eDict is empty, Update passes
 * state to the wrapper's update, and onInitialize and onUpdate drive its UI refresh.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedCover : CPLLCSDKPlatformExtension
    {
        private SOLNOTECTriStateDevice _device;
        private CPLLCSDKDeviceTriState _sdkDevice;

        public CPLLCSDKPairedCover(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false)
            : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedCover";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = Definitions.DeviceUxCategory.Shade;
            Settings.ui = "CriSecureShadeCurtain";
            Settings.hasAuto = true;
            Settings.isDevice = true;
            Settings.coverType = "Shade";
            Settings.uiTitle = "Window Shade";
            Settings.iconClose = "fal-fw fa-window-arrow-up-right";
            Settings.textClose = "Close";
            Settings.uiClose = "Close";
            Settings.uiCloseFeedback = "Closed";
            Settings.uiClosing = "Closing";
            Settings.hasClose = true;
            Settings.iconStop = "fal-fw fa-pause";
            Settings.textStop = "Pause";
            Settings.uiStop = "Pause";
            Settings.uiOpening = "Opening";
            Settings.iconOpen = "fal-fw fa-window-arrow-down-left";
            Settings.textOpen = "Open";
            Settings.uiOpen = "Open";
            Settings.uiOpenFeedback = "Opened";
            Settings.hasOpen = true;

            // The as-cast yields null for a tri-state device that is not a cover device. The
            // null-conditional then compares null with curtain, which is false, so the shade
            // labels stay.
            if((device as SOLNOTECCoverDevice)?.Category == SOLNOTECCoverCat.curtain)
            {
                Settings.coverType = "Curtain";
                Settings.uiTitle = "Curtain";
                Settings.iconClose = "curtains_close_01-3";
                Settings.iconOpen = "curtains_open_01-3";
               
            }
            // Auto close is offered in both minutes and seconds; defAuto is a string here, not a
            // bool.
            Settings.uiAutoMinutes = "Close for # Minute(s)";
            Settings.uiAutoSeconds = "Close for # Second(s)";
            Settings.promptFields = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            // The stop prompt appears only for devices that report hasStop, although the stop
            // labels above are always set.
            Settings.promptStop = device.hasStop;
            Settings.promptIcons = true;
            Settings.defAuto = "true";

            // Built only after Base and Entity point at this object. Attributes are registered
            // with ApplyConfigurationItems as their callback before properties are set up.
            _sdkDevice = new CPLLCSDKDeviceTriState(Base, _device);
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"Paired Cover: {_device.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"TriState Platform [{_device.Name}]: Updated From Joins");
            // Replaces only this field, casting to the tri-state type; any other type throws
            // InvalidCastException.
            _device = (SOLNOTECTriStateDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            // Callbacks go in before Link so the wrapper can log and report exceptions while
            // linking.
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            _sdkDevice.Link();
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            // A "skipStepId" step returns null without calling the base handler.
            if (stepId == "skipStepId") { return null; }
            
            base.ApplyConfigurationItems(action, stepId, values);
            // Runs once the base handler leaves eDict empty; a polling device gets one
            // pollingUpdate after onEnd.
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
            // Passes state to the wrapper's update; the UI refresh is left to onUpdate.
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
