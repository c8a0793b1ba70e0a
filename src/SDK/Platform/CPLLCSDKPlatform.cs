/*
 * Acts as the base driver platform that owns the license key, the debug and logging switch, the
 * paired per-device extensions and an optional serial transport. The constructor captures the SDK
 * creation args, reads the initial testing state from CPLLCIO, wires the license callback and the
 * two debug flags, and builds the data-driven controller args. Derived types then pair devices
 * with establishPairedDevice and call onEnd to publish the pending sub-controllers and the
 * managed-device list. establishSerial is called before establishController so the transport is
 * wired into the configuration controller. io() must be assigned through its setter before
 * ApplyConfigurationItems, establishSerial, establishController or setSerialChannel run, because
 * they use it without a null check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Platform
{

	public class CPLLCSDKPlatform: ReflectedAttributeDriverEntity, IPlatform, ICPLLCConfigurable
	{
		/// <summary>
		/// Raised from the license callback with the current state; establishPairedDevice
		/// subscribes every paired extension to this event and to the two below.
		/// </summary>
		public event sendBool onPlatformLicense;
		public event sendBool onPlatformDebug;
		public event sendNothing onPlatformDisconnect;

		/// <summary>
		/// Always routes text into the logger; it is exposed unconditionally as toConsole and as
		/// onConsole only while testing.
		/// </summary>
		private Action<string> onLog;
		private LicenseKey _license = new LicenseKey(Assembly.GetExecutingAssembly(), 7200);
		internal LicenseKey license() 
		{
			return this._license;
		}
		internal void license(LicenseKey value) 
		{
			this._license = value;
		}
		private SOLNOTECLogger _logger = new SOLNOTECLogger();
		internal SOLNOTECLogger logger() 
		{
			return this._logger;
		}
		internal void logger(SOLNOTECLogger value) 
		{
			this._logger = value;
		}
		private bool _isTesting = false;
		internal bool isTesting() 
		{
			return this._isTesting;
		}
		internal void isTesting(bool value) 
		{
			this._isTesting = value;
		}
		/// <summary>
		/// Pending sub-controller entries: establishPairedDevice appends to this list, and onEnd
		/// hands a copy to UpdateSubControllers and then clears it.
		/// </summary>
		private List<ConfigurableDriverEntity> _configEntities = new List<ConfigurableDriverEntity>();
		internal List<ConfigurableDriverEntity> configEntities() 
		{
			return this._configEntities;
		}
		internal void configEntities(List<ConfigurableDriverEntity> value) 
		{
			this._configEntities = value;
		}
		/// <summary>
		/// Passed to UpdateSubControllers together with configEntities in onEnd and cleared there.
		/// </summary>
		private List<string> _configEntitiesRemoved = new List<string>();
		internal List<string> configEntitiesRemoved() 
		{
			return this._configEntitiesRemoved;
		}
		internal void configEntitiesRemoved(List<string> value) 
		{
			this._configEntitiesRemoved = value;
		}
		/// <summary>
		/// Paired extensions keyed by SOLNOTECBaseDevice.ID; filterPairedDevice, onUpdate and the
		/// license callback all read this map.
		/// </summary>
		private Dictionary<string, IPlatformExtension> _devices = new Dictionary<string, IPlatformExtension>();
		internal Dictionary<string, IPlatformExtension> devices() 
		{
			return this._devices;
		}
		internal void devices(Dictionary<string, IPlatformExtension> value) 
		{
			this._devices = value;
		}
		public DataDrivenConfigurationController ConfigurationController { get; set; }
		private string _deviceName;
		internal string deviceName() 
		{
			return this._deviceName;
		}
		internal void deviceName(string value) 
		{
			this._deviceName = value;
		}
		private string _licenseID;
		internal string licenseID() 
		{
			return this._licenseID;
		}
		internal void licenseID(string value) 
		{
			this._licenseID = value;
		}
		private string _licenseCode;
		internal string licenseCode() 
		{
			return this._licenseCode;
		}
		internal void licenseCode(string value) 
		{
			this._licenseCode = value;
		}
		/// <summary>
		/// ApplyConfigurationItems only looks up the "ul1License" entry; if it is absent, the
		/// license is told to ignore licensing.
		/// </summary>
		private Dictionary<string, ICPLLCAttribute> _moduleSettings = new Dictionary<string, ICPLLCAttribute>();
		internal Dictionary<string, ICPLLCAttribute> moduleSettings() 
		{
			return this._moduleSettings;
		}
		internal void moduleSettings(Dictionary<string, ICPLLCAttribute> value) 
		{
			this._moduleSettings = value;
		}
		private DriverControllerCreationArgs _driverControllerCreationArgs;
		internal DriverControllerCreationArgs driverControllerCreationArgs() 
		{
			return this._driverControllerCreationArgs;
		}
		internal void driverControllerCreationArgs(DriverControllerCreationArgs value) 
		{
			this._driverControllerCreationArgs = value;
		}
		private DriverImplementationResources _driverImplementationResources;
		internal DriverImplementationResources driverImplementationResources() 
		{
			return this._driverImplementationResources;
		}
		internal void driverImplementationResources(DriverImplementationResources value) 
		{
			this._driverImplementationResources = value;
		}
		private DataDrivenConfigurationControllerArgs _dataDrivenControllerArgs;
		internal DataDrivenConfigurationControllerArgs dataDrivenControllerArgs() 
		{
			return this._dataDrivenControllerArgs;
		}
		internal void dataDrivenControllerArgs(DataDrivenConfigurationControllerArgs value) 
		{
			this._dataDrivenControllerArgs = value;
		}
		private CPLLCIO _io;
		internal CPLLCIO io() 
		{
			return this._io;
		}
		internal void io(CPLLCIO value) 
		{
			this._io = value;
		}
		/// <summary>
		/// Replaced with an empty map at the start of each ApplyConfigurationItems call; the
		/// invalid* helpers add at most one message per key.
		/// </summary>
		private Dictionary<string, string> _errors = new Dictionary<string, string>();
		internal Dictionary<string, string> errors() 
		{
			return this._errors;
		}
		internal void errors(Dictionary<string, string> value) 
		{
			this._errors = value;
		}
		private SOLNOTECFileFlag _debugFileHas;
		internal SOLNOTECFileFlag debugFileHas() 
		{
			return this._debugFileHas;
		}
		internal void debugFileHas(SOLNOTECFileFlag value) 
		{
			this._debugFileHas = value;
		}
		private SOLNOTECFileFlag _debugRestHas;
		internal SOLNOTECFileFlag debugRestHas() 
		{
			return this._debugRestHas;
		}
		internal void debugRestHas(SOLNOTECFileFlag value) 
		{
			this._debugRestHas = value;
		}
		/// <summary>
		/// Seeded from the initial testing state in establishDebugging; it is one of the three
		/// inputs OR-ed together in handleDebug.
		/// </summary>
		private bool _debugValue = false;
		internal bool debugValue() 
		{
			return this._debugValue;
		}
		internal void debugValue(bool value) 
		{
			this._debugValue = value;
		}
		/// <summary>
		/// Fallback value, kept when the version read in establishDebugging comes back empty.
		/// </summary>
		private string _driverVersion = "5.x.x";
		internal string driverVersion() 
		{
			return this._driverVersion;
		}
		internal void driverVersion(string value) 
		{
			this._driverVersion = value;
		}
		public SOLNOTECBaseDevice Device { get; set; }
		public string Directory { get; set; }
		/// <summary>
		/// Last channel id applied to Transport by setSerialChannel; while it is empty, sendSerial
		/// refuses to send.
		/// </summary>
		private string _serial = string.Empty;
		public DriverEntityTransportTxChannel Transport { get; private set; }
		private IDictionary<string, PlatformManagedDevice> _managedDevices = new Dictionary<string, PlatformManagedDevice>();
		/// <summary>
		/// Keyed by each paired entity's ControllerId and published under the same property id in
		/// onEnd.
		/// </summary>
		[EntityProperty(Id = "platform:managedDevices")]
		public IDictionary<string, PlatformManagedDevice> ManagedDevices 
		{
			get { return this._managedDevices; }
			set { this._managedDevices = value; }
		}
		/// <summary>
		/// Order matters here: testing must be known before the logger starts and before onConsole
		/// is used, and ControllerId from the base constructor feeds the data-driven args.
		/// </summary>
		public CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string module, string licenseID) : base("CPLLCSDKPlatform") 
		{
			this.driverControllerCreationArgs(args);
			this.driverImplementationResources(resources);
			this.Device = device;
			this.deviceName(module);
			this.licenseID(licenseID);
			this.onLog = new Action<string>(this.onLogHandler);
			this.isTesting(CPLLCIO.isTesting());
			if (this.isTesting()) 
			{
				this.logger().Start();
				this.logger().displayMessage = new Action<string>(this.onLoggerMessage);
			}
			// onConsole is null unless testing, and a null-conditional invoke skips evaluating its
			// argument, so none of these log strings are built while debugging is off.
			this.onConsole?.Invoke("[CPLLCSDKPlatform.CPLLCSDKPlatform] Testing: " + this.isTesting().ToString());
			this.establishLicense();
			this.establishDebugging();
			this.dataDrivenControllerArgs(DataDrivenConfigurationControllerArgs.FromResources(this.driverControllerCreationArgs(), this.driverImplementationResources(), this.ControllerId));
			this.Directory = args.DriverDataDirectoryPath;
		}
		protected void establishDebugging()
		{
			string name = Assembly.GetExecutingAssembly().GetName().Name;
			this.debugValue(this.isTesting());
			this.driverVersion(SOLNOTECLicenseFiles.driverVersion(Assembly.GetExecutingAssembly()));
			// An empty version string falls back to "5.x.x".
			if (this.driverVersion() == string.Empty) { this.driverVersion("5.x.x"); }
			this.onConsole?.Invoke("[CPLLCSDKPlatform.establishDebugging] Driver Name: " + name);
			if (this.debugValue()) 
			{
				CrestronConsole.PrintLine(this.deviceName() + "::" + this.driverVersion() + "[CPLLCSDKPlatform.establishDebugging]");
			}
			// Two flags built over the same directory, one named after the assembly and one fixed;
			// when either is set, handleDebug turns debugging on.
			this.debugFileHas(new SOLNOTECFileFlag(@"\Program Files\COMMON", name));
			this.debugRestHas(new SOLNOTECFileFlag(@"\Program Files\COMMON", @"_debug.house"));
			foreach (SOLNOTECFileFlag flag in new SOLNOTECFileFlag[] {
				this.debugFileHas(),
				this.debugRestHas()
			}) 
			{
				// Handlers are attached before Start so that changes reported after starting reach
				// handleDebug.
				flag.onException = new Action<string, Exception>(this.onException);
				flag.onChanged = new Action<bool>(this.onChangedDebug);
				flag.Start();
			}
		}
		protected virtual void handleDebug() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.handleDebug]");
			// Debugging is the OR of the seed value and both flags. For example, with debugValue
			// false and only the assembly-named flag set, value is true.
			bool value = (this.debugValue() || (this.debugFileHas()?.isSet ?? false) || (this.debugRestHas()?.isSet ?? false));
			// Nothing happens unless the state actually changes. Since debugValue copies the
			// initial testing state, a platform constructed while testing computes true here on
			// every call.
			if (value == this.isTesting()) { return; }
			CrestronConsole.PrintLine(this.deviceName() + "::" + this.driverVersion() + "[CPLLCSDKPlatform.establishDebugging]" + (value ? ": true" : ": false"));
			this.isTesting(value);
			if (value) 
			{
				// displayMessage is only assigned if it is missing, so an existing handler set by
				// the constructor is kept.
				this.logger().Start();
				if (this.logger().displayMessage == null) { this.logger().displayMessage = new Action<string>(this.onLoggerMessage); }
			}
			// io gets the unconditional toConsole delegate while debugging and null otherwise.
			if (this.io() != null) { this.io().onConsole = (value ? this.toConsole : null); }
			this.onPlatformDebug?.Invoke(value);
		}
		protected virtual void handleDisconnect() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.handleDisconnect]");
			this.onPlatformDisconnect?.Invoke();
		}
		/// <summary>
		/// Releases the license and both flags, stops the logger, and only then disposes the base
		/// entity.
		/// </summary>
		public override void Dispose() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.Dispose]");
			this.license()?.Dispose();
			this.debugFileHas()?.Dispose();
			this.debugRestHas()?.Dispose();
			this.logger()?.Stop();
			base.Dispose();
		}
		// establishLicense

		protected void establishLicense() 
		{
			// Reassigning onLicensed replaces any earlier callback, so only the latest
			// registration is active.
			this.onConsole?.Invoke("[CPLLCSDKPlatform.establishLicense] UL1 license enabled: " + this.license().isLicensed.ToString());
			this.license().setID(this.licenseID());
			this.license().onLicensed = new Action(() => 
			{
				this.onConsole?.Invoke("[CPLLCSDKPlatform.establishLicense] isLicensed: " + this.license().isLicensed.ToString());
				this.onPlatformLicense?.Invoke(this.license().isLicensed);
				if (this.license().isLicensed) 
				{ 
					this.onConsole?.Invoke("*******  " + this.deviceName() + " license has been detected[CPLLCSDKPlatform.establishLicense]");
				} 
				else 
				{ 
					this.onError("*******  " + this.deviceName() + " license was not detected[CPLLCSDKPlatform.establishLicense");
				}
				// Pushes the new license state directly into every paired extension, in addition
				// to raising onPlatformLicense above.
				foreach (KeyValuePair<string, IPlatformExtension> device in this.devices()) 
				{
					device.Value.isLicensed = this.license().isLicensed;
					device.Value.onLicenseStateChanged(this.license().isLicensed);
				}
			});
		}
		/// <summary>
		/// Runs once for each configuration step. It resets errors, skips the "deviceMain" step
		/// before any values reach io, and forwards a changed license code to the license key. It
		/// always returns null; overrides can report collected errors through
		/// handleApplyConfigurationItemsReturn.
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems
		(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values
		) 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.ApplyConfigurationItems] Step: " + stepId + " Action: " + action.ToString());
			this.errors(new Dictionary<string, string>());
			if (stepId == "deviceMain") { return null; }
			this.io().Update(values);
			// If the "ul1License" setting is absent, licensing is ignored; if it is present but
			// unchanged, the license is left untouched.
			if (this.moduleSettings().ContainsKey("ul1License")) 
			{
				if (this.moduleSettings()["ul1License"].Changed) 
				{
					this.licenseCode(this.io().getString("ul1License"));
					this.license().Changed(this.licenseCode());
				}
			} 
			else 
			{
				this.license().ignoreLicense();
			}
			return null;
		}
		/// <summary>
		/// True means the device ID is already paired, so callers can skip establishPairedDevice,
		/// whose final Add would throw on a repeated ID.
		/// </summary>
		protected bool filterPairedDevice(SOLNOTECBaseDevice device) 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.filterPairedDevice] " + device.ID.ToString());
			return this.devices().ContainsKey(device.ID);
		}
		/// <summary>
		/// paired must also be a ReflectedAttributeDriverEntity and an IPlatformDevice; otherwise
		/// the casts below throw InvalidCastException after the event subscriptions are already
		/// made.
		/// </summary>
		protected void establishPairedDevice(IPlatformExtension paired, SOLNOTECBaseDevice device, DeviceUxCategory ux) 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.establishPairedDevice] " + device.ID.ToString() + " UxCategory: " + ux.ToString());
			this.onPlatformLicense += new sendBool(paired.onLicenseStateChanged);
			this.onPlatformDebug += new sendBool(paired.onDebuggingStateChange);
			this.onPlatformDisconnect += new sendNothing(paired.onPlatformDisconnect);
			ReflectedAttributeDriverEntity entity = (ReflectedAttributeDriverEntity) paired;
			IPlatformDevice config = (IPlatformDevice) paired;
			// Queued only; the sub-controller reaches the base when onEnd runs.
			this.configEntities().Add(new ConfigurableDriverEntity(entity.ControllerId, entity, (IDriverConfigurationController) config.ConfigurationController));
			this.ManagedDevices.Add(
				entity.ControllerId,
				new PlatformManagedDevice(
					ux,
					device.Name,
					device.Manufacturer,
					device.Model,
					device.SerialNumber
				)
			);
			paired.onExtensionConsole += new sendString(this.onExtensionConsoleHandler);
			paired.onExtensionException += new sendException(this.onException);
			// Copies the current testing and license state before Link so the extension starts
			// consistent; later changes arrive through the events subscribed above.
			paired.isTesting = this.isTesting();
			paired.isLicensed = this.license().isLicensed;
			paired.Link();
			// Dictionary.Add throws on a repeated ID, and by then the subscriptions and the
			// ManagedDevices entry are already in place.
			this.devices().Add(device.ID, paired);
		}
		protected void onEnd() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.onEnd] Entities: " + this.configEntities().Count.ToString());
			// Copies are taken before Clear so the base receives lists that are not emptied
			// underneath it.
			List<ConfigurableDriverEntity> configEntities = this.configEntities().ToList();
			List<string> entitiesRemoved = this.configEntitiesRemoved().ToList();
			this.configEntities().Clear();
			this.configEntitiesRemoved().Clear();
			base.UpdateSubControllers(configEntities, entitiesRemoved);
			NotifyPropertyChanged("platform:managedDevices", base.CreateValueForEntries<PlatformManagedDevice>(this.ManagedDevices));
		}
		/// <summary>
		/// Only licensed platforms update devices; unknown IDs are ignored, and any exception from
		/// the extension is reported rather than rethrown.
		/// </summary>
		protected void onUpdate(SOLNOTECBaseDevice device) 
		{
			try
			{
				this.onConsole?.Invoke("[CPLLCSDKPlatform.onUpdate] License: " + this.license().isLicensed.ToString() + " Device: " + device.ID.ToString());
				if (!this.license().isLicensed) { return; }
				if (this.devices().ContainsKey(device.ID)) 
				{
					this.devices()[device.ID].Update();
				}
			}
			catch (Exception ex) 
			{
				this.onException("[CPLLCSDKPlatform::update]", ex);
			}
		}
		// establishSerial

		protected void establishSerial(long baud = 9600, long databits = 8, long stopbits = 1, string parity = "None") 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.establishSerial] Baud: " + baud.ToString() + " D: " + databits.ToString() + " S: " + stopbits.ToString() + " Parity: [" + parity + "]");
			this.io().establishSerial(baud, databits, stopbits, parity);
			this.Transport = new DriverEntityTransportTxChannel();
		}
		protected void establishController() 
		{
			this.onConsole?.Invoke("[lsPresets::establishController] TX: " + (this.Transport != null).ToString());
			// Without a transport, the controller is built with no set or unset delegates.
			if (this.Transport != null)  
			{
				ConfigurationController = new DelegateDataDrivenConfigurationController(
					this.io().Args, 
					this.ApplyConfigurationItems,
					new DelegateDataDrivenConfigurationController.SetTransportImplementationFunc(this.Transport.SetTransportImplementation),
					new Action(this.Transport.UnsetTransportImplementation)
				);
			} 
			else 
			{
				ConfigurationController = new DelegateDataDrivenConfigurationController(
					this.io().Args, 
					this.ApplyConfigurationItems,
					null, null
				);
			}
			// io and the platform share the same controller instance.
			this.io().ConfigurationController = ConfigurationController;
		}
		/// <summary>
		/// True for every CopyValuesAfterParse step, and for CopyValuesBeforeParse only on
		/// "serialTransport". For example, CopyValuesBeforeParse on "deviceMain" gives false.
		/// </summary>
		protected bool isSerialStep(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId) 
		{
			this.onConsole?.Invoke("[lsPresets.isSerialStep] Action: " + action.ToString() + " Step: " + stepId);
			return (
				action == DataDrivenConfigurationController.ApplyConfigurationAction.CopyValuesAfterParse ||
				(action == DataDrivenConfigurationController.ApplyConfigurationAction.CopyValuesBeforeParse && stepId == "serialTransport")
			);
		}
		protected bool setSerialChannel() 
		{
			// A null setting is treated as empty, and surrounding whitespace is trimmed before
			// comparing.
			string id = (this.io().getString("serialChannel") ?? string.Empty).Trim();
			this.onConsole?.Invoke("[CPLLCSDKPlatform.setSerialChannel] Channel: " + id + " OK: " + this._serial.ToString() + " s: ");
			if (this.Transport == null || id == string.Empty) 
			{
				return false;
			}
			// Re-applying the current channel returns true without calling SetChannelId again.
			if (id == this._serial) { return true; }
			this.Transport.SetChannelId(id);
			this._serial = id;
			return true;
		}
		/// <summary>
		/// Needs both a transport and a channel set by setSerialChannel; a send exception is
		/// reported and turned into false.
		/// </summary>
		protected bool sendSerial(string payload) 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.sendSerial] Payload: " + SOLNOTECDump.Hex(string.Empty, payload));
			if (this.Transport == null || this._serial == string.Empty) 
			{
				this.onConsole?.Invoke("[CLSulpecaPreset.sendSerial] failed");
				return false;
			}
			try 
			{
				this.Transport.Send(payload);
				return true;
			}
			catch (Exception ex) 
			{
				this.onException("[CLSulpecaPreset.sendSerial]", ex);
			}
			return false;
		}
		protected void invalidIPAddress() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.invalidIPAddress]");
			if (this.errors().ContainsKey("ipAddress")) { return; }
			this.errors().Add("ipAddress", "The IP Address entered is not valid.\r[Contact Technical Support]");
		}
		protected void invalidUsernamePassword() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.invalidPassword]");
			if (this.errors().ContainsKey("password")) { return; }
			this.errors().Add("password", "The password or username is invalid.\r[Contact Technical Support]");
		}
		protected void invalidToken() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.invalidToken]");
			// Shares the "password" key with invalidUsernamePassword, so within one apply pass
			// only the first of these two messages is kept.
			if (this.errors().ContainsKey("password")) { return; }
			this.errors().Add("password", "The API Token is missing or invalid.\r[Contact Technical Support]");
		}
		protected void invalidURL() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.invalidURL]");
			if (this.errors().ContainsKey("domain")) { return; }
			this.errors().Add("domain", "The URL entered is not valid.\r[Contact Technical Support]");
		}
		/// <summary>
		/// Returns null when no errors were recorded; otherwise it returns the whole map with the
		/// first of its Values as the summary message.
		/// </summary>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn() 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatform.handleApplyConfigurationItemsReturn]: " + this.errors().Count.ToString());
			if (this.errors().Count <= 0) { return null; }
			return new ConfigurationItemErrors(this.errors(), this.errors().Values.ToList<string>()[0]);
		}
		protected Action<string> toConsole 
		{
			get { return this.onLog; }
		}
		/// <summary>
		/// Read fresh on each use, so it follows the testing state as handleDebug changes it.
		/// </summary>
		protected Action<string> onConsole 
		{
			get 
			{ 
				return (this.isTesting() ? this.onLog : null); 
			}
		}
		/// <summary>
		/// Writes to the console only while testing, but always writes to ErrorLog.
		/// </summary>
		protected void onException(string area, Exception ex) 
		{
			this.onError(area + "::" + ex.Message);
			ErrorLog.Error(area + "::" + ex.Message);
		}
		protected void onError(string message) 
		{
			this.onConsole?.Invoke("*******  " + this.deviceName() + " ERROR\r");
			this.onConsole?.Invoke("*******  " + this.deviceName() + "::" + message);
			this.onConsole?.Invoke("*******  " + this.deviceName() + " ERROR\r");
		}
		private void onLogHandler(string message) 
		{
			this.logger().Log(message);
		}
		private void onLoggerMessage(string message) 
		{
			// Assigned as the logger's displayMessage; it prefixes each line with the device name.
			CrestronConsole.PrintLine(this.deviceName() + "::" + message);
		}
		/// <summary>
		/// Either flag changing causes the whole debug state to be recomputed, whichever flag
		/// fired.
		/// </summary>
		private void onChangedDebug(bool state) 
		{
			this.handleDebug();
		}
		/// <summary>
		/// Extension console text is shown only while the platform itself is testing.
		/// </summary>
		private void onExtensionConsoleHandler(string message) 
		{
			this.onConsole?.Invoke(message);
		}
	}
}
