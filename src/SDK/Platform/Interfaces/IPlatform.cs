using System;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.Definitions;

namespace SOLNOTEC.SDK.Platform.Interfaces
{
	/// <summary>
	/// Callback shapes shared by the platform and its extensions: a state flag, a console line, no
	/// payload, and an exception paired with the area where it was caught.
	/// </summary>
	public delegate void sendBool(bool state);
	public delegate void sendString(string message);
	public delegate void sendNothing();
	public delegate void sendException(string area, Exception ex);

	/// <summary>
	/// The platform entity: it pairs the devices it finds.
	/// </summary>
	public interface IPlatform
	{
	}

	/// <summary>
	/// An entity with its own configuration controller.
	/// </summary>
	public interface ICPLLCConfigurable
	{
		DataDrivenConfigurationController ConfigurationController { get; }
	}

	/// <summary>
	/// A paired device as the platform sees it.
	/// </summary>
	public interface IPlatformExtension
	{
		event sendString onExtensionConsole;
		event sendException onExtensionException;
		DeviceUxCategory UxCategory { get; }
		bool isTesting { get; set; }
		bool isLicensed { get; set; }
		void Link();
		void Update();
		void onLicenseStateChanged(bool state);
		void onDebuggingStateChange(bool state);
		void onPlatformDisconnect();
	}

	/// <summary>
	/// A paired device's configuration, registered with the host.
	/// </summary>
	public interface IPlatformDevice
	{
		DataDrivenConfigurationController ConfigurationController { get; }
	}
}
