/*
 * Presents a device holding a list of buttons to the Crestron driver entity model, fixing its UI
 * settings in the constructor and handing the work to a CPLLCSDKDeviceButtonList. Presses travel
 * both ways. The wrapper reports a pressed index through onButtonPressed, and ButtonPressed
 * forwards that index to the device with its values; press lets other code push a press into the
 * wrapper. Configuration finishes as in the other paired extensions, but without a polling step.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using Crestron.DeviceDrivers.SDK.EntityModel;
namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedButtonList : CPLLCSDKPlatformExtension
    {
        private SOLNOTECListButtonsDevice _device;
        private CPLLCSDKDeviceButtonList _sdkDevice;

        /// <summary>
        /// Chains to the full constructor with item "False", no parameters or example, and
        /// CPLLCSDKExtensionUIButtonList.cMaximum as the button count.
        /// </summary>
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, bool testing = false)
        : this (owner, device, "False", null, null, CPLLCSDKExtensionUIButtonList.cMaximum, testing)
        {
        }
        public CPLLCSDKPairedButtonList(CPLLCSDKPlatform owner, SOLNOTECListButtonsDevice device, string item, string[] parameters = null, string example = null, int number = CPLLCSDKExtensionUIButtonList.cMaximum, bool testing = false)
        : base(owner, device.ID)
        {
            this.Device = device;
            _device = device;
            Base = this;
            Entity = this;
            _module = "CPLLCSDKPairedButtonList";
            // Settings load
            isTesting = testing;
            Settings.isTesting = testing;
            UxCategory = DeviceUxCategory.Other;
            Settings.ui = "CriSecureRoomList";
            Settings.coverType = "CriSecureRoomList";
            Settings.uiTitle = "Rooms";
            Settings.iconClose = "fal-fw fa-sign-out";
            Settings.isDevice = true;
            Settings.useSaveState = true;
            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = false;
            Settings.promptPin = true;
            Settings.promptAuto = false;
            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;
            Settings.promptIcons = true;
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false;
            Settings.defRoom = true;
            Settings.defTileOnly = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;

            // item and number go straight to the wrapper. Base must already be this object here,
            // because the wrapper is given it.
            _sdkDevice = new CPLLCSDKDeviceButtonList(Base, _device, item, number);
            // Parameters and Example are overwritten only when supplied, so a null argument leaves
            // whatever the wrapper already holds.
            if (parameters != null) { _sdkDevice.Parameters = parameters; }
            if (example != null) { _sdkDevice.Example = example; }
            _sdkDevice.establishAttributes(ApplyConfigurationItems);
            _sdkDevice.establishProperties();
        }

        public override string ToString() => $"Mapping_List_Buttons: {_device.Name}";

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke($"Mapping_List_Buttons [{_device.Name}]: Updated From Joins");
            // The cast throws InvalidCastException unless the argument is a list-buttons device;
            // _sdkDevice is not given the new object.
            _device = (SOLNOTECListButtonsDevice)device;
        }

        public override void Link()
        {
            onConsole?.Invoke($"{ _module} [{_device.Name}]: Linking[{isTesting}]");
            _name = _device.Name;
            _sdkDevice.onConsole = toConsole;
            _sdkDevice.onException = onException;
            // Must be set before _sdkDevice.Link so that presses reported during or after linking
            // reach ButtonPressed.
            _sdkDevice.onButtonPressed = (x) => ButtonPressed(x);
            _sdkDevice.Link();
        }
        private void ButtonPressed(int index)
        {
            onConsole?.Invoke($"{ _module} [{_device.Name}]: Button Pressed[{index}]");
            // The values for this index are read from the wrapper at press time and passed,
            // together with the index, to the device.
            _device.setPress(index, _sdkDevice.getValues(index));
        }
        public void press(int index)
        {
            onConsole?.Invoke($"{ _module} [{_device.Name}]: Link Icon Pressed[{index}]");
            // Drives the wrapper from outside, the opposite direction to ButtonPressed; the index
            // is passed on with no range check here.
            _sdkDevice.press(index);
        }
        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue?> values)
        {
            onConsole?.Invoke($"{_module} [{_device.Name}]: Apply Config Action[{action}] StepID[{stepId}]");
            if (stepId == "skipStepId") { return null; }

            base.ApplyConfigurationItems(action, stepId, values);
            // When eDict is empty after the base handler, the wrapper's attributes, actions,
            // events and initialization are completed before the definition change is raised and
            // onEnd runs. No poll follows for this device type.
            if (eDict.Count == 0)
            {
                _sdkDevice.RetrieveAttributes();
                _sdkDevice.establishActions();
                _sdkDevice.establishEvents();
                _sdkDevice.handleInitialization();
                RaiseDefinitionChangedEvent();
                onEnd();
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
