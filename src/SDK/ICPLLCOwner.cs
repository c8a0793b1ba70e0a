/*
 * Contract that device logic and UI elements use to reach the entity they are attached to: its
 * settings, its property, action and event tables, its configuration values and flags, and the
 * calls that build its configuration and polling. CPLLCSDKExtensionBase implements it, and there
 * Configuration, Attributes and UIDef return the same CPLLCIO. Through this contract only
 * isEnabled and isInitialized can be written.
 */
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK
{
	/// <summary>
	/// The host a device logic object or UI element is attached to (the paired entity).
	/// </summary>
	public interface ICPLLCOwner
	{
		CPLLCSDKDeviceSettings Settings { get; }
		CPLLCSDKExtensionBase Base { get; }
		ReflectedAttributeDriverEntity Entity { get; }
		IDictionary<string, ICPLLCProperty> Properties { get; }
		IDictionary<string, SOLNOTECAction> Actions { get; }
		IDictionary<string, SOLNOTECEvent> Events { get; }
		CPLLCIO Configuration { get; }
		CPLLCIO Attributes { get; }
		CPLLCIO UIDef { get; }
		string Name { get; }
		DataDrivenConfigurationController ConfigurationController { get; }
		bool isTesting { get; }
		bool isLicensed { get; }
		bool isEnabled { get; set; }
		bool isInitialized { get; set; }
		bool initializing { get; }
		void beginExtension(bool suppressDefaultUi = false, bool useGroup = false);
		void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
		void beginActions(string name);
		void beginEvents(string name);
		void startPolling();
		void stopPolling();
		void pollingExtension();
		void standardPromptsExtension();
		void updateState();
	}
}
