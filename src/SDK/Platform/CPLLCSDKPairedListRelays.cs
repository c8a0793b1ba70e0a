/*
 * Presents a base device as a list of relays on a room page. The constructor configures Settings,
 * builds a CPLLCSDKDeviceListRelays from the list type string item and a slot count, and registers
 * ApplyConfigurationItems as the configuration callback. setRelay fills slots by index through the
 * SDK object, and Link wires logging into it. A configuration step that passes builds actions,
 * events and initial states before announcing the definition change. Unlike the single-device
 * pairings, it never requests polling.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Helper;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedListRelays : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECBaseDevice _device;
        /// <summary>
        /// Holds the slots that setRelay fills; created once in the constructor.
        /// </summary>
        private CPLLCSDKDeviceListRelays _devicesdk;

        // public constructors
        public CPLLCSDKPairedListRelays(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, string item, int number = CPLLCSDKExtensionUIListRelays.cMaximum, bool testing = false) : base(owner, device.ID)
        {
            this.Device = device;
            _device = device;

            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedListRelays";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Other;

            // The list title comes from the '+name+' placeholder in the ui string, while uiTitle
            // below is fixed to the device name known at construction.
            Settings.ui = "ui:list;ui-title:'+name+'";
            // The caller's item string is stored as coverType and is also passed to the SDK
            // object.
            Settings.coverType = item;

            Settings.uiTitle = device.Name;

            Settings.iconClose = "remove";

            Settings.isDevice = true;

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
            Settings.defHome = false; // default to false, but can change in the configuration
            Settings.defRoom = true;  // LISTS go to room pages - do not set to false!
            Settings.defTileOnly = false;

            Settings.hasActions = true;
            Settings.hasEvents = true;

            // create the relay device

            _devicesdk = new CPLLCSDKDeviceListRelays(Base, _device, item, number );

            // don't call the parent RaiseDefinitionChangedEvent(); until after the configuration is loaded!


            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            _devicesdk.establishProperties();

        }


        // public functions

        public override string ToString()
        {
            return "Paired List Relays Entity :: " + _device.Name;
        }


        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedList: Update the lock device: " + _device.Name + " to new update device!");

            // There is no cast, so any SOLNOTECBaseDevice is accepted. Only this field changes,
            // and the SDK object is not told of the change here.
            _device = device;
        }


        public override void Link()
        {

            onConsole?.Invoke(String.Format("\r\nModule: {0} linking device {1} - testing {2}\r\n", _module, _device.Name, isTesting));


            _name = _device.Name;

            _devicesdk.onConsole = toConsole;
            _devicesdk.onException = onException;
            _devicesdk.Link();

        }

        /// <summary>
        /// Forwards one slot assignment. relay may be null, which the log tolerates through
        /// relay?.Name. No range check on index is done here.
        /// </summary>
        public void setRelay(int index, SOLNOTECRelayDevice relay)
        {
            onConsole?.Invoke(String.Format("\r\nModule: {0} linking device {1} - index {2} - to relay {3}\r\n", _module, _device.Name, index, relay?.Name));

            _devicesdk.setRelay(index, relay);
        }

        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(String.Format("\r\nModule: {0} applying ({1}) configuration item {2} - {3}\r\n", _module, _device.Name, action, stepId));


            // first call when initialized via the config portal
            if (stepId == "SDK")
            {
                return null;
            }

            // call the base CPLLCSDKPlatformExtension ApplyConfigurationItems
            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0 )
            {
                ////////////////////////////////////////
                // create the various stubs

                _devicesdk.RetrieveAttributes();

                _devicesdk.establishActions();

                _devicesdk.establishEvents();

                // set initial states...
                _devicesdk.handleInitialization();

                // Announced only after the stubs and initial states exist, as the constructor's
                // note requires.
                base.RaiseDefinitionChangedEvent();
                onEnd();
            }

            // The result comes from the shared helper whether or not the setup above ran.
            return handleApplyConfigurationItemsReturn();
        }



        public override void Update()
        {

            _devicesdk.update();

        }

        public override void onInitialize()
        {
            _devicesdk.updateUIInitialize();
        }

        public override void onUpdate()
        {
            _devicesdk.updateUI();
        }

    }
}
