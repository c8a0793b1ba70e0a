/*
 * Pairs a relay device with the platform as a switch-style sensor whose ON and OFF states use the
 * close and open settings. The constructor fills in the settings, then creates a relay SDK object
 * over the stored device and has it establish attributes and properties. Link wires the console
 * and exception callbacks into the SDK before linking it. Once a configuration pass leaves no
 * errors, ApplyConfigurationItems finishes the SDK setup. Update and onUpdate pass straight to the
 * SDK.
 */
using System;
using System.Collections.Generic;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;

namespace SOLNOTEC.SDK.Platform
	{
	public class CPLLCSDKPairedBinarySensor : CPLLCSDKPlatformExtension
		{
		SOLNOTECRelayDevice device;

		CPLLCSDKDeviceRelay sdk;

		public CPLLCSDKPairedBinarySensor( CPLLCSDKPlatform owner, SOLNOTECRelayDevice device, bool testing = false, string textOn = null, string textOff = null )
			: base( owner, device.ID )
			{
			// Switch
			Device = device;
			// The device must be stored before setSDK, which reads it back through getDevice.
			setDevice( device );

			Base = this;
			Entity = this;

			_module = "SOLNOTEC.SDK.Platform.CPLLCSDKPairedBinarySensor";

			// Device Attributes
			isTesting = testing;
			Settings.isTesting = testing;

			// SDKPaired Runtime SDKDevice Settings - Configuration Properties
			UxCategory = DeviceUxCategory.Sensor;

			// Device Settings
			Settings.ui = "switch";
			Settings.hasAuto = false;
			Settings.hasActions = false;
			Settings.hasFeedbackActions = false;
			Settings.eatClick = true;

			// UIX Fixed Attributes
			Settings.coverType = "switch";				// "switch" "door" "dim" "motion" "programmableMomentary" "scene" "stateless" "window" "programmableSteady"
			Settings.uiTitle = "name";

			Settings.iconClose = "stream";
			Settings.textClose = "ON";
			Settings.uiClose = "ON";
			Settings.uiCloseFeedback = "ON";
			Settings.hasClose = true;

			Settings.iconOpen = "stream-slash";
			Settings.textOpen = "OFF";
			Settings.uiOpen = "OFF";
			Settings.uiOpenFeedback = "OFF";
			Settings.hasOpen = true;

			// ** Override text if supplied
			if( !string.IsNullOrEmpty( textOn ) )
				{
				// A supplied textOn replaces all three ON strings and textOff all three OFF
				// strings; null or empty keeps the defaults.
				Settings.textClose = textOn;
				Settings.uiClose = textOn;
				Settings.uiCloseFeedback = textOn;
				}

			if( !string.IsNullOrEmpty( textOff ) )
				{
				Settings.textOpen = textOff;
				Settings.uiOpen = textOff;
				Settings.uiOpenFeedback = textOff;
				}

			// Base Device - Device Setting Overrides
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
			Settings.defHome = false;
			Settings.defRoom = true;
			Settings.defTileOnly = true;
			Settings.defAuto = "0";

			// SDK Process and Interface ...
			setSDK( new CPLLCSDKDeviceRelay( Base, getDevice() ) );

			// Attributes come before properties, and configuration changes to them come back
			// through ApplyConfigurationItems.
			getSDK().establishAttributes( ApplyConfigurationItems );
			getSDK().establishProperties();
			}

		SOLNOTECRelayDevice getDevice()
			{
			return device;
			}

		void setDevice( SOLNOTECRelayDevice value )
			{
			device = value;
			}

		CPLLCSDKDeviceRelay getSDK()
			{
			return sdk;
			}

		void setSDK( CPLLCSDKDeviceRelay value )
			{
			sdk = value;
			}

		/// <summary>
		/// The Relay: prefix plus the device name keeps the item id and name in step.
		/// </summary>
		public override string ToString()
			{
			// Force unique item_id and name syncronization
			return "Relay:" + getDevice().Name;
			}

		public override void updateDevice( SOLNOTECBaseDevice device )
			{
			onConsole?.Invoke( "updateDevice" + " " + getDevice().Name + "->" + "New backing instance" );

			// The cast throws InvalidCastException if the new instance is not a relay device; only
			// the stored reference changes here.
			setDevice( (SOLNOTECRelayDevice)device );
			}

		public override void Link()
			{
			// The name is synced from the device first. The SDK gets its console and exception
			// callbacks before it links, so whatever it reports while linking reaches the
			// platform.
			onConsole?.Invoke( $"{_module}.Link: {getDevice().Name} [isTesting:{isTesting}]" );

			// Sync Name
			_name = getDevice().Name;

			// debug setup
			getSDK().onConsole = toConsole;

			// Setup Exception Action
			getSDK().onException = onException;

			getSDK().Link();
			}

		protected override ConfigurationItemErrors ApplyConfigurationItems( DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values )
			{
			onConsole?.Invoke( $"{_module}.ApplyConfigurationItems: [{getDevice().Name}] {action} > {stepId}" );

			if( stepId == IOController.getAlerts() )
				// Ignore Alerts
				return default;

			// fills in driverValues
			base.ApplyConfigurationItems( action, stepId, values );

			// Runs only when the base pass recorded no errors. Attributes, actions and events are
			// set up, then initialization, an update, a definition-changed event and onEnd;
			// polling starts last, and only for devices that poll.
			if( eDict.Count == 0 )
				{
				getSDK().RetrieveAttributes();
				getSDK().establishActions();
				getSDK().establishEvents();

				getSDK().handleInitialization();

				getSDK().update();
				RaiseDefinitionChangedEvent();

				onEnd();

				if( getDevice().hasPolling )
					getDevice().pollingUpdate();
				}

			return handleApplyConfigurationItemsReturn();
			}

		public override void Update()
			{
			// ** Direct transit

			getSDK().update();
			}

		/// <summary>
		/// Initial UI state goes through updateUIInitialize and later changes through updateUI.
		/// </summary>
		public override void onInitialize()
			{
			getSDK().updateUIInitialize();
			}

		public override void onUpdate()
			{
			// ** Direct transit

			getSDK().updateUI();
			}
		}
	}
