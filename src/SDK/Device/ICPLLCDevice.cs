using System;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace SOLNOTEC.SDK.Device
{
	/// <summary>
	/// The device logic of a paired device.
	/// </summary>
	public interface ICPLLCDevice : IDisposable
	{
		void Link();
		void licenseStateChanged(bool state);
		/// <summary>
		/// func has the configuration controller's delegate type, so it can be passed on as the
		/// apply step of a DelegateDataDrivenConfigurationController.
		/// </summary>
		void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func);
		void RetrieveAttributes();
		void establishActions();
		void establishEvents();
		void handleInitialization();
		void update();
	}

	/// <summary>
	/// The device logic of a paired device with its own UI.
	/// </summary>
	public interface ICPLLCDeviceExtension
	{
		void establishProperties();
		void enableDisableUI(bool state);
		void updateUIInitialize();
		void updateUI();
	}
}
