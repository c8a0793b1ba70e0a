/*
 * Wraps a relay device as a two-button On/Off sensor tile in the Crestron entity model. The
 * constructor fills Settings, builds a CPLLCSDKDeviceRelay around the device and registers
 * ApplyConfigurationItems as its configuration callback, so later configuration steps come back
 * here. Link must run to hand the console and exception callbacks to the relay SDK object. Once a
 * configuration step passes, setup runs in a fixed order: attributes, actions and events, initial
 * state, a definition-changed event, then polling. Update, onInitialize and onUpdate simply
 * forward to the relay SDK object.
 */
using System;
using System.Collections.Generic;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Resources;

using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel.Helper;

namespace SOLNOTEC.SDK.Platform
{
    public class CPLLCSDKPairedInputBoolean : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECRelayDevice _device;
        /// <summary>
        /// Created once in the constructor and never replaced; every later method forwards to it.
        /// </summary>
        private CPLLCSDKDeviceRelay _devicesdk;

        // public constructors
        /// <summary>SOLNOTEC SDK Paired Input Boolean Sensor</summary>
        /// <param name="owner"></param>
        /// <param name="device">the device associated with pairing</param>
        /// <param name="testing">testing gets the client side test buttons ONLY!</param>
        public CPLLCSDKPairedInputBoolean(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base (owner, device.ID)
        {
            this.Device = device;
            _device = device;

            // Base and Entity both point at this instance, and Base is what the relay SDK object
            // is constructed with below.
            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedInputBoolean";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Sensor;

            Settings.ui = "ui:tile;ui-selected:true;";

            Settings.hasAuto = false;
            Settings.coverType = "toggle";
            Settings.uiTitle = "'+name+'"; // this allows for overriding the device name in the client side!

            Settings.isDevice = true;

            Settings.iconClose = "add";
            Settings.textClose = "On";
            // The close function carries the On label and the open function carries the Off label,
            // so the func names, not the texts, decide which button is which.
            Settings.uiClose = "{func:'close',icon:'add',text:'On',ui:'blue'}";
            Settings.uiCloseFeedback = "{func:'close',icon:'add',text:'On',ui:'blue'}";

            Settings.hasClose = true;

            Settings.iconOpen = "remove";
            Settings.textOpen = "Off";
            Settings.uiOpen = "{func:'open',icon:'remove',text:'Off',ui:'blue-grey lighten-1'}";
            Settings.uiOpenFeedback = "{func:'open',icon:'remove',text:'Off',ui:'blue-grey lighten-1'}";

            Settings.hasOpen = true;

            Settings.promptScreen = true;
            Settings.promptClick = true;
            Settings.promptFields = true;
            Settings.promptPin = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;

            Settings.promptFeedback = false;
            Settings.promptTileOnly = true;
            Settings.promptPolling = false;

            Settings.promptIcons = true;

            Settings.defClick = true;
            Settings.defFeedback = false;

            Settings.defHome = false; // default to false, but can change in the configuration
            Settings.defRoom = true;  // set to FALSE for any sensor entity that should not be linked to a device.
            Settings.defTileOnly = true;

            // With the mapping above, "close" selects the On button as the auto function.
            Settings.defAuto = "close"; // use the button function names

            // create the relay device
            _devicesdk = new CPLLCSDKDeviceRelay(Base, _device);


            // The delegate points at this class's override, so configuration steps for the
            // attributes registered here are routed back to ApplyConfigurationItems.
            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            _devicesdk.establishProperties();
        }


        // public functions

        public override string ToString()
        {
            return "Paired Input Boolean Entity :: " + _device.Name;
        }


        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedInputBoolean: Update the input boolean device: " + _device.Name + " to new update device!");

            // A device that is not a SOLNOTECRelayDevice throws InvalidCastException here. The log
            // line above prints the old name, and neither Device nor _devicesdk is given the new
            // device.
            _device = (SOLNOTECRelayDevice)device;
        }


        public override void Link()
        {

            onConsole?.Invoke(String.Format("\r\nModule: {0} linking device {1} - testing {2}\r\n", _module, _device.Name, isTesting ));


            // _name is refreshed from the device on every link, before the SDK object links.
            _name = _device.Name;

            // The callbacks are handed over before Link, so messages raised while linking reach
            // this entity.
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
                // Returning null before the base call leaves this step unapplied and builds
                // nothing.
                return null;
            }

            // call the base CPLLCSDKPlatformExtension ApplyConfigurationItems
            base.ApplyConfigurationItems(action, stepId, values);

            // eDict is read right after the base apply; any entry in it skips all of the setup
            // below, and only the return helper runs.
            if (eDict.Count == 0)
            {
                ////////////////////////////////////////
                // create the various stubs

                _devicesdk.RetrieveAttributes();

                _devicesdk.establishActions();

                _devicesdk.establishEvents();


                _devicesdk.handleInitialization();

                _devicesdk.update();

                // The definition change is raised only after actions, events and the initial
                // update are in place; onEnd then closes the step.
                base.RaiseDefinitionChangedEvent();
                onEnd();

                // Polling is requested last, after the definition change has been announced.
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
