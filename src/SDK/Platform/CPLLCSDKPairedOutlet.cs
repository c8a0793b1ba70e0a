/*
 * Pairs a relay device with a power outlet entity, drawn as an On/Off toggle tile titled with the
 * localized power string. The constructor sets Settings, builds a CPLLCSDKDeviceRelay around the
 * device and registers ApplyConfigurationItems as the configuration callback. Link hands the
 * logging callbacks to the relay SDK object. A configuration step that passes retrieves
 * attributes, builds actions and events, sets and pushes initial state, announces the definition
 * change, then requests a poll if the device supports polling. Update and the UI hooks forward to
 * the relay SDK object.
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
    public class CPLLCSDKPairedOutlet : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECRelayDevice _device;
        /// <summary>
        /// Built once in the constructor from _device and not rebuilt by updateDevice.
        /// </summary>
        private CPLLCSDKDeviceRelay _devicesdk;

        // public constructors
        /// <summary>SOLNOTEC SDK Paired Outlet</summary>
        /// <param name="owner"></param>
        /// <param name="device">the device associated with pairing</param>
        /// <param name="testing">testing gets the client side test buttons ONLY!</param>
        public CPLLCSDKPairedOutlet(CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false) : base(owner, device.ID)
        {
            this.Device = device;
            _device = device;

            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedOutlet";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Outlet;

            Settings.ui = "ui:tile;ui-selected:true;";
            Settings.coverType = "toggle";
            // Unlike the input boolean pairing, the title is a fixed resource string rather than
            // the '+name+' placeholder.
            Settings.uiTitle = CPLLCSDKStrings.POWER;

            Settings.isDevice = true;

            Settings.iconClose = "lightbulb_outline";
            Settings.textClose = "On";
            Settings.uiClose = "{func:'close',icon:'lightbulb_outline',text:'On',ui:'blue'}";
            // As in the other toggle pairings, close is the On function and open is the Off
            // function. The two differ in their ui value: 'blue' for On and 'blue-grey lighten-1'
            // for Off.
            Settings.uiCloseFeedback = "{func:'close',icon:'lightbulb_outline',text:'On',ui:'blue'}";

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
            // Read once at construction, so a device swapped in later through updateDevice does
            // not change this prompt.
            Settings.promptPolling = _device.hasPolling;

            Settings.promptIcons = true;

            Settings.defClick = true;
            Settings.defFeedback = false;
            Settings.defHome = false; // default to false, but can change in the configuration
            Settings.defRoom = true;
            Settings.defTileOnly = true;

            Settings.defAuto = "close"; // must be the function name (close, open, and/or stop)

            // outlets should use pulse when they don't have relay feedback to ports - this is default for output ports in SOLNOTEC Entry Module!
            Settings.useOnlyFeedback = false;
            Settings.forceFeedback = false;

            Settings.hasActions = true;
            Settings.hasEvents = true;


            // create the relay device
            _devicesdk = new CPLLCSDKDeviceRelay(Base, _device);
            // don't call the parent RaiseDefinitionChangedEvent(); until after the entity is created!


            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            _devicesdk.establishProperties();

        }


        // public functions

        public override string ToString()
        {
            return "Paired Outlet Entity :: " + _device.Name;
        }


        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedOutlet: Update the power relay device: " + _device.Name + " to new update device!");

            // A device of another type throws InvalidCastException here; the log line above still
            // prints the old name.
            _device = (SOLNOTECRelayDevice)device;
        }


        public override void Link()
        {

            onConsole?.Invoke( String.Format("\r\nModule: {0} linking device {1} - testing {2}\r\n", _module, _device.Name, isTesting ));


            // The name is refreshed from the current device before the SDK object links.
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

            // Any entry left in eDict by the base apply skips the whole setup, and only the return
            // helper runs.
            if (eDict.Count == 0)
            {
                // if call to ApplyConfigurationItems has no errors...
                _devicesdk.RetrieveAttributes();
                _devicesdk.establishActions();
                _devicesdk.establishEvents();

                _devicesdk.handleInitialization();
                // The outlet pushes a state update right after initialization, as the input
                // boolean pairing does and the shade pairing does not.
                _devicesdk.update();


                base.RaiseDefinitionChangedEvent();
                onEnd();

                // hasPolling is checked again here against the current _device, so it can differ
                // from the promptPolling value captured in the constructor.
                if (_device.hasPolling)
                {
                    _device.pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();

        }


        // --------- devicesdk funcs -------------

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
