/*
 * Exposes a lock device through the entity model as a lock-category entity. The constructor turns
 * off the stop feature on the device itself, trims the UI properties, builds a CPLLCSDKDeviceLock
 * and registers ApplyConfigurationItems as its configuration callback. Link passes the logging
 * callbacks to it. A configuration step that passes builds actions and events and announces the
 * definition change. Trigger fires a named event on demand.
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
    public class CPLLCSDKPairedLock : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECLockDevice _device;
        private CPLLCSDKDeviceLock _devicesdk;

        // public constructors
        public CPLLCSDKPairedLock(CPLLCSDKPlatform owner, SOLNOTECLockDevice device, bool testing = false) : base(owner, device.ID)
        {
            this.Device = device;
            _device = device;

            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedLock";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Lock;


            // this will cause the config to break if a consumer instance does not contain all of the schema info
            // so do NOT use this in the library platform!
            Settings.hasUi = false;
            Settings.hasActions = true;
            Settings.hasEvents = true;

            // This writes to the shared device object, not to Settings, so any other holder of the
            // same device sees hasStop as false. It is set before the SDK object is built from the
            // device.
            _device.hasStop = false;

            // remove other unavailable properities in the UI
            removePropertiesUI();


            _devicesdk = new CPLLCSDKDeviceLock(Base, _device);
            // don't call the parent RaiseDefinitionChangedEvent(); until after the entity is created!


            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            _devicesdk.establishProperties();

        }


        // public functions

        public override string ToString()
        {
            return "Paired Lock Entity :: " + _device.Name;
        }

        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedLock: Update the lock device: " + _device.Name + " to new update device!");

            // A device of another type throws InvalidCastException here; the log line above prints
            // the old name.
            _device = (SOLNOTECLockDevice)device;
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
        /// Unlike the relay pairings, this calls the capitalised Update of the SDK object, and this
        /// class has no onInitialize or onUpdate override.
        /// </summary>
        public override void Update()
        {
            _devicesdk.Update();
        }


        public override void Trigger(string user)
        {
            onConsole?.Invoke("CPLLCSDKPairedLock: Update the lock device: " + _device.Name + " user defined update triggered for: " + user);

            // A key with no matching event is ignored, with nothing logged beyond the line above.
            // For example, Trigger("guest") does nothing if Events has no "guest" entry.
            if (Events.ContainsKey(user))
            {
                Events[user].Trigger();
            }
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
                _devicesdk.RetrieveAttributes();
                _devicesdk.establishActions();
                _devicesdk.establishEvents();

                _devicesdk.handleInitialization();


                base.RaiseDefinitionChangedEvent();
                onEnd();

                // Polling is requested only after the definition change and onEnd, and only if the
                // current device supports it.
                if (_device.hasPolling)
                {
                    _device.pollingUpdate();
                }
            }

            return handleApplyConfigurationItemsReturn();
        }

    }



}
