/*
 * Pairs a tri-state device with a shade entity that has lower, stop and raise controls plus a
 * timed auto mode. The constructor builds the localized button strings, sets Settings, creates a
 * CPLLCSDKDeviceTriState and registers ApplyConfigurationItems as the configuration callback. Link
 * wires logging into the tri-state SDK object. A configuration step that passes retrieves
 * attributes, builds actions and events, sets initial state, announces the definition change, and
 * requests a poll when the device supports it. Update and the UI hooks forward to the tri-state
 * SDK object.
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
    public class CPLLCSDKPairedShade : CPLLCSDKPlatformExtension
    {
        // private members

        private SOLNOTECTriStateDevice _device;
        private CPLLCSDKDeviceTriState _devicesdk;

        // public constructors
        /// <summary>SOLNOTEC SDK Paired Shade</summary>
        /// <param name="owner"></param>
        /// <param name="device">the device associated with pairing</param>
        /// <param name="testing">testing gets the client side test buttons ONLY!</param>
        public CPLLCSDKPairedShade(CPLLCSDKPlatform owner, SOLNOTECTriStateDevice device, bool testing = false) : base(owner, device.ID)
        {
            this.Device = device;
            _device = device;

            Base = this;
            Entity = this;

            _module = "CPLLCSDKPairedShade";
            isTesting = testing;
            Settings.isTesting = testing;

            UxCategory = DeviceUxCategory.Shade;

            Settings.ui = "ui:shade;";
            Settings.hasAuto = true;
            Settings.coverType = SOLNOTEC.BaseClass.CPLLCSDKShadeCoverType.Shade;
            Settings.uiTitle = CPLLCSDKStrings.SHADE;
            Settings.isDevice = true ;

            Settings.iconClose = "keyboard_arrow_down";
            Settings.textClose = CPLLCSDKStrings.SHADE_LOWER;
            // The resource label is spliced between single quotes, so it becomes the text field.
            // For example, a label X gives text:'X'.
            Settings.uiClose = "{func:'close',icon:'keyboard_arrow_down',text:'"+SOLNOTEC.SDK.Resources.CPLLCSDKStrings.SHADE_LOWER +   "',ui:'yellow'}";
            Settings.uiCloseFeedback = "{func:'close',icon:'keyboard_arrow_down',text:'"+SOLNOTEC.SDK.Resources.CPLLCSDKStrings.SHADE_LOWER +   "',ui:'yellow'}";
            // While the shade is closing, the tile shows a red stop button, and the same stop
            // entry is used while opening below.
            Settings.uiClosing = "{func:'stop',icon:'stop',text:'" + CPLLCSDKStrings.STOP + "',ui:'red'}";

            Settings.hasClose = true;

            Settings.iconStop = "stop";
            Settings.textStop = "Stop";
            // uiStop uses the literal text 'Stop', while the closing and opening entries take STOP
            // from resources.
            Settings.uiStop = "{func:'stop',icon:'stop',text:'Stop',ui:'red'}";

            Settings.uiOpening = "{func:'stop',icon:'stop',text:'" + SOLNOTEC.SDK.Resources.CPLLCSDKStrings.STOP + "',ui:'red'}";

            Settings.iconOpen = "keyboard_arrow_up";
            Settings.textOpen = CPLLCSDKStrings.SHADE_RAISE;
            Settings.uiOpen = "{func:'open',icon:'keyboard_arrow_up',text:'"+SOLNOTEC.SDK.Resources.CPLLCSDKStrings.SHADE_RAISE +   "',ui:'blue'}";
            Settings.uiOpenFeedback = "{func:'open',icon:'keyboard_arrow_up',text:'"+SOLNOTEC.SDK.Resources.CPLLCSDKStrings.SHADE_RAISE +   "',ui:'blue'}";

            Settings.hasOpen = true;

            Settings.uiAutoMinutes = "Minutes";
            Settings.uiAutoSeconds = "Seconds";

            Settings.promptScreen = true;
            Settings.promptFields = true;
            Settings.promptAuto = true;
            Settings.promptAutoSeconds = true;
            // The stop prompt follows the device's own hasStop, read from the constructor argument
            // at construction time.
            Settings.promptStop = device.hasStop;

            Settings.promptTransition = true;
            Settings.promptIcons = true;

            // "timer" is the default auto mode; uiAutoMinutes and uiAutoSeconds above label its
            // units.
            Settings.defAuto = "timer";

            // create the relay device
            _devicesdk = new CPLLCSDKDeviceTriState(Base, _device);
            // don't call the parent RaiseDefinitionChangedEvent(); until after the entity is created!


            _devicesdk.establishAttributes(new DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc(ApplyConfigurationItems));

            _devicesdk.establishProperties();

        }


        // public functions

        public override string ToString()
        {
            return "Paired Shade Entity :: " + _device.Name;
        }


        public override void updateDevice(SOLNOTECBaseDevice device)
        {
            onConsole?.Invoke("CPLLCSDKPairedShade: Update the shade device: " + _device.Name + " to new update device!");

            // A device of another type throws InvalidCastException here; the log line above prints
            // the old name.
            _device = (SOLNOTECTriStateDevice)device;
        }


        public override void Link()
        {

            onConsole?.Invoke(string.Format("\r\nModule: {0} linking device {1} - testing {2}\r\n",_module, _device.Name,isTesting));


            _name = _device.Name;

            _devicesdk.onConsole = toConsole;
            _devicesdk.onException = onException;
            _devicesdk.Link();

        }


        protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            onConsole?.Invoke(String.Format("\r\nModule: {0} applying ({1}) configuration item {2} - {3}\r\n",_module,_device.Name,action, stepId));


            // first call when initialized via the config portal
            if (stepId == "SDK")
            {
                return null;
            }

            // call the base CPLLCSDKPlatformExtension ApplyConfigurationItems
            base.ApplyConfigurationItems(action, stepId, values);

            if (eDict.Count == 0 )
            {
                _devicesdk.RetrieveAttributes();

                _devicesdk.establishActions();
                _devicesdk.establishEvents();

                // Unlike the outlet and input boolean pairings, no update call follows
                // handleInitialization here.
                _devicesdk.handleInitialization();

                base.RaiseDefinitionChangedEvent();
                onEnd();

                // Polling is requested only after the definition change and onEnd, and only when
                // the current device reports hasPolling.
                if (_device.hasPolling)
                {
                    _device.pollingUpdate();
                }

            }

            return handleApplyConfigurationItemsReturn();
        }



        public override void Update()
        {
            // Forwards to the lowercase update of the tri-state SDK object.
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
