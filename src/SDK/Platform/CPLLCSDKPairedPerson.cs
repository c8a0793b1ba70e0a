/*
 * Shows a relay device as a presence sensor tile that only displays state. The constructor sets
 * feedback-only Settings, builds a CPLLCSDKDeviceRelay and registers ApplyConfigurationItems as
 * the configuration callback. Link then wires logging into the relay SDK object. A configuration
 * step that passes retrieves attributes, builds actions and events, pushes initial state,
 * announces the definition change, and requests a poll when the device supports it. Update and the
 * UI hooks forward to the relay SDK object.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Helper;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedPerson : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECRelayDevice _device;
        private CPLLCSDKDeviceRelay _devicesdk;

        // public constructors
        /// <summary>SOLNOTEC SDK Paired Person</summary>
        /// <param name="owner"></param>
        /// <param name="device">the device associated with pairing</param>
        /// <param name="testing">testing gets the client side test buttons ONLY!</param>
        public CPLLCSDKPairedPerson(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;

            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedPerson";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = "ui:tile;ui-selected:true;";

            Settings.hasAuto = false;

            Settings.coverType = "present";

            // The title is a fixed string here, not the '+name+' placeholder used by the input
            // boolean pairing.
            Settings.uiTitle = "SOLNOTEC";

            Settings.iconClose = "person_outline";
            // The close side is labelled Away and the open side is labelled Present.
            Settings.textClose = "Away";
            // Empty uiClose and uiOpen leave no command buttons. Only the feedback entries, whose
            // func is 'ignore', show state with a person icon.
            Settings.uiClose = "";
            Settings.uiCloseFeedback = "{func:'ignore', icon:'person'}";

            Settings.iconOpen = "person";
            Settings.textOpen = "Present";
            Settings.uiOpen = "";
            Settings.uiOpenFeedback = "{func:'ignore', icon:'person'}";

            Settings.promptScreen = true;
            Settings.promptClick = false;
            Settings.promptFields = true;
            Settings.promptPin = false;
            Settings.promptAuto = false;
            Settings.promptAutoSeconds = false;

            Settings.promptFeedback = false;
            Settings.promptTileOnly = false;
            Settings.promptPolling = false;

            Settings.promptIcons = true;

            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defHome = false; // default to false, but can change in the configuration
            Settings.defRoom = true;
            Settings.defTileOnly = true;

            // defAuto names the close function even though hasAuto and promptAuto are both false,
            // so no auto prompt is offered for it.
            Settings.defAuto = "close";

            Settings.hasEvents = true;
            Settings.hasActions = false; // there are no actions to perform for this device
            Settings.hasFeedbackActions = false; // the actions to perfrom on presence devices is to enter a detected time code!

            // empty url = stop propogation
            Settings.eatClick = true;

            // create the relay device
            _devicesdk = new CPLLCSDKDeviceRelay(Base, _device);
            // don't call the parent RaiseDefinitionChangedEvent(); until after the entity is created!


            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            _devicesdk.establishProperties();

        }


        // public functions

        public override string ToString()
        {
            return "Paired Person Entity :: " + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedPerson: Update the power relay device: " + _device.Name + " to new update device!");

            // A device of another type throws InvalidCastException here; the log line above prints
            // the old name.
            _device = (SOLNOTECRelayDevice)device;
        }


        public override void Link()
        {

            onConsole?.Invoke( String.Format("\r\nModule: {0} linking device {1} - testing {2}\r\n", _module, _device.Name, isTesting ));


            _name = _device.Name;

            _devicesdk.onConsole = toConsole;
            _devicesdk.onException = onException;
            _devicesdk.Link();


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

            if (eDict.Count == 0)
            {
                ////////////////////////////////////////
                // create the various stubs

                _devicesdk.RetrieveAttributes();

                // establishActions still runs here even though Settings.hasActions was set to
                // false in the constructor.
                _devicesdk.establishActions();

                _devicesdk.establishEvents();


                _devicesdk.handleInitialization();
                _devicesdk.update();

                // Raised only after actions, events and the initial update exist; onEnd follows.
                base.RaiseDefinitionChangedEvent();
                onEnd();

                // Polling is requested last, and only when the current device reports hasPolling.
                if (_device.hasPolling)
                {
                    _device.pollingUpdate();
                }
            }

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
