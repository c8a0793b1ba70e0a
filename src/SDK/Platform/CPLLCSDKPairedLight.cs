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
    /// <summary>
    /// Pairs a light device with its SDK wrapper. Unlike the relay-based entities, actions and
    /// events are set up in the constructor rather than after configuration succeeds.
    /// </summary>
    public class CPLLCSDKPairedLight : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECLightDevice _device;
        private CPLLCSDKDeviceLight _devicesdk;

        // public constructors
        /// <summary>SOLNOTEC SDK Paired Light</summary>
        /// <param name="owner"></param>
        /// <param name="device">the device associated with pairing</param>
        /// <param name="testing">testing gets the client side test buttons ONLY!</param>
        public CPLLCSDKPairedLight(CPLLCSDKPlatform owner, SOLNOTECLightDevice device, bool testing = false) : base(owner, device.ID)
        {
            this.Device = device;
            _device = device;

            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedLight";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Light;

            Settings.isSerial = false;  // default for light device is TRUE, set to FALSE so it gets rendered as a modern form light device!

            // Actions, Events - these go away later and becomes light buttons!
            Settings.hasActions = true;
            Settings.hasEvents = true;

            Settings.hasUi = false;   // has the two buttons...
            Settings.hasClick = false;
            Settings.hasTileOnly = false;
            Settings.hasPin = false;

            Settings.defHome = false; // default to false, but can change in the configuration
            Settings.defRoom = false;  // DO NOT create a room device for a light device! Use the Event Buttons control on the home page and in the room page!
            Settings.defClick = false;
            Settings.defFeedback = false;
            Settings.defTileOnly = false;


            // remove other unavailable properities in the UI
            removePropertiesUI();


            _devicesdk = new CPLLCSDKDeviceLight(this, _device);
            // don't call the parent RaiseDefinitionChangedEvent(); until after the entity is created!


            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            // Actions and events exist from construction on. ApplyConfigurationItems below never
            // rebuilds them and never raises a definition change.
            _devicesdk.establishActions();
            _devicesdk.establishEvents();
        }


        // public functions

        public override string ToString()
        {
            return "Paired Light Entity :: " + _device.Name;
        }


        public override void updateDevice(SOLNOTECBaseDevice device)
        {

            onConsole?.Invoke("CPLLCSDKPairedLight: Update the light device: " + _device.Name + " to new update device!");

            // The cast throws InvalidCastException for a device that is not a SOLNOTECLightDevice.
            // _devicesdk keeps its own state.
            _device = (SOLNOTECLightDevice)device;
        }


        public override void Link()
        {

            onConsole?.Invoke(String.Format("\r\nModule: {0} linking device {1} - dimmable {2} - color {3} - cct {4}\r\n", _module, _device.Name, _device.isDimmable, _device.isColor, _device.isCCT));

            // Errors from linking are routed to onException instead of propagating, so a failed
            // link does not stop the caller.
            try
            {
                _devicesdk.onConsole = toConsole;
                _devicesdk.onException = onException;
                _devicesdk.Link();
            }
            catch (Exception ex)
            {
                onException("Error Linking Paired Light :: ", ex);
            }

        }

        public override void onLicenseExpired()
        {
            onConsole?.Invoke("CPLLCSDKPairedLight: Update the light device: " + _device.Name + " to license expired");

            // Both license callbacks forward a single flag to the SDK device. Update below reads
            // isLicensed separately.
            _devicesdk.licenseStateChanged(false);
        }

        public override void onIsLicensed()
        {
            onConsole?.Invoke("CPLLCSDKPairedLight: Update the light device: " + _device.Name + " to now licensed!");

            _devicesdk.licenseStateChanged(true);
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


            // Initialisation here needs both an error-free pass and a polling device. A
            // non-polling light skips handleInitialization in this method.
            if (eDict.Count == 0 && _device.hasPolling)
            {
                //////////////////////////////////////////////////////////////////
                // if call to ApplyConfigurationItems has no errors...
                /////////////////////////////////////////////////////////

                _devicesdk.handleInitialization();

                _device.pollingUpdate();
            }


            return handleApplyConfigurationItemsReturn();

        }


        // --------- devicesdk funcs -------------


        public override void Update()
        {

            onConsole?.Invoke(String.Format("\r\nModule {0}: {1} Update: isLicensed {2} - isOn {3} - isAvailable {4}\r\n", _module, _device.Name, isLicensed, _device.isOn, _device.isAvailable));


            // When unlicensed, Update returns before the SDK device is touched. The log line above
            // is still written on every call.
            if (!isLicensed)
            {
                return;
            }

            // Update failures go to onException, so one bad refresh does not throw out of the
            // update loop.
            try
            {
                _devicesdk.Update();

            } catch (Exception ex)
            {
                onException("Error Updating Paired Light Entity :: ", ex);
            }


        }

    }
}
