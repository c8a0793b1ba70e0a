/*
 * The entity that owns a paired device's properties, actions, events, type definitions and
 * configuration values, and that drives its configuration and polling. The constructor builds a
 * CPLLCIO over the attributes dictionary. A device then calls beginExtension, adds its steps and
 * prompts (standardPromptsExtension, pollingExtension), and finishes with endExtension, which
 * creates the configuration controller. When the host applies values, ApplyConfigurationItems
 * refreshes Configuration, the polling control and the standard prompt settings, then returns
 * whatever errors are in eDict. onEnd leaves initialization, and licence changes republish state
 * through updateState. Polling runs through the UI polling control when pollingExtension made one,
 * otherwise through a timer that calls Device.pollingUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.JoinMap;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// The entity of a paired device and the owner of its device logic and UI elements:
	/// its properties, actions, events, configuration and state.
	/// </summary>
	public class CPLLCSDKExtensionBase : ReflectedAttributeDriverEntity, ICPLLCOwner
	{
		/// <summary>
		/// Raised to the host when an event of the device is triggered (event name).
		/// </summary>
		public event sendString onExtensionEvent;

		// the common properties the device UIs bind to
		private static readonly string[] propertiesUI = new string[] {
			"UI", "DeviceUI", "UIValue", "UICommand", "UIButton", "isEnable", "isScreen", "ContactClose",
			"ButtonVisibility", "ButtonLabel", "ButtonToggleLabel", "ButtonState", "IconCover",
			SOLNOTECProperties.ext_header_view, SOLNOTECProperties.ext_container_state, SOLNOTECProperties.base_icon,
			SOLNOTECProperties.brand_icon, SOLNOTECProperties.close_primary
		};
		/// <summary>
		/// Created as string properties by establishPropertiesMain, which then adds the boolean
		/// licence property after them.
		/// </summary>
		private static readonly string[] propertiesMain = new string[] {
			SOLNOTECProperties.cover_type, "Status", "Get", "Set", "value", "valuelabel"
		};
		/// <summary>
		/// Name of the boolean property that mirrors isLicensed: establishPropertiesMain creates it
		/// and updateState writes it.
		/// </summary>
		private const string propertyLicensed = "isLicensed";

		/// <summary>
		/// Backing logger; onConsole exposes it only while isTesting, toConsole always.
		/// </summary>
		private Action<string> onLog;
		/// <summary>
		/// Handed to the CPLLCIO built in the constructor, which holds the configuration values.
		/// </summary>
		private Dictionary<string, ICPLLCAttribute> attributes = new Dictionary<string, ICPLLCAttribute>();
		/// <summary>
		/// Set by beginExtension; when true, endExtension adds neither the "UI" step nor the
		/// missing default UI items.
		/// </summary>
		private bool suppressDefaultUi = false;
		private bool useGroup = false;
		/// <summary>
		/// Set by standardPromptsExtension; only then does ApplyConfigurationItems read the home,
		/// room, click and tile-only answers into Settings.
		/// </summary>
		private bool hasStandardPrompts = false;
		/// <summary>
		/// Created by pollingExtension; while it is null, startPolling falls back to ioPolling.
		/// </summary>
		private CPLLCSDKExtensionUIPolling polling;
		/// <summary>
		/// Timer whose timeout is wired in the constructor to onPollingTriggered.
		/// </summary>
		private SOLNOTECPolling ioPolling = new SOLNOTECPolling();
		protected string _module = string.Empty;
		protected string _name = string.Empty;
		/// <summary>
		/// Configuration errors by item id. It is replaced with an empty dictionary at the start of
		/// each ApplyConfigurationItems, and any entries it holds when
		/// handleApplyConfigurationItemsReturn runs become the returned errors.
		/// </summary>
		protected IDictionary<string, string> eDict = new Dictionary<string, string>();
		/// <summary>
		/// Written by handleApplyConfigurationItemsReturn: true when the last application left at
		/// least one error.
		/// </summary>
		public bool _hasError = false;

		protected CPLLCSDKExtensionBase(DriverControllerCreationArgs args, DriverImplementationResources resources, string id) : base(id)
		{
			// Configuration must exist before the next line can route its exceptions to
			// onException.
			this.Configuration = new CPLLCIO(this.attributes, DataDrivenConfigurationControllerArgs.FromResources(args, resources, id));
			this.Configuration.onException = this.onException;
			this.ioPolling.onTimedout = this.onPollingTriggered;
		}

		public CPLLCSDKDeviceSettings Settings { get; private set; } = new CPLLCSDKDeviceSettings();
		public CPLLCSDKExtensionBase Base { get; set; }
		public ReflectedAttributeDriverEntity Entity { get; set; }
		public SOLNOTECBaseDevice Device { get; set; }
		public IDictionary<string, ICPLLCProperty> Properties { get; private set; } = new Dictionary<string, ICPLLCProperty>();
		public IDictionary<string, SOLNOTECAction> Actions { get; private set; } = new Dictionary<string, SOLNOTECAction>();
		public IDictionary<string, SOLNOTECEvent> Events { get; private set; } = new Dictionary<string, SOLNOTECEvent>();
		/// <summary>
		/// The enum and struct types the properties and actions use (SOLNOTECTypeDefinition), by name.
		/// </summary>
		public IDictionary<string, DriverEntityTypeDefinition> TypeDefinitions { get; private set; } = new Dictionary<string, DriverEntityTypeDefinition>();
		public EntityTypeLookup TypeLookup { get; private set; } = new EntityTypeLookup();
		public CPLLCIO Configuration { get; private set; }
		/// <summary>
		/// Attributes and UIDef return the same CPLLCIO as Configuration under the other names that
		/// ICPLLCOwner asks for.
		/// </summary>
		public CPLLCIO Attributes { get { return this.Configuration; } }
		public CPLLCIO UIDef { get { return this.Configuration; } }
		public string Name { get { return this._name; } }
		public DataDrivenConfigurationController ConfigurationController { get; set; }
		public bool isTesting { get; set; }
		public bool isLicensed { get; set; }
		public bool isEnabled { get; set; }
		public bool isInitialized { get; set; }
		/// <summary>
		/// True from beginExtension until onEnd.
		/// </summary>
		public bool initializing { get; private set; }

		// console

		protected Action<string> toConsole
		{
			// Unlike onConsole, this returns the logger whether or not isTesting is set; the
			// polling control is given this one.
			get { return this.onLog; }
		}
		public Action<string> onConsole
		{
			// Callers use onConsole?.Invoke, so nothing is logged unless isTesting is true.
			get { return (this.isTesting ? this.onLog : null); }
			set { this.onLog = value; }
		}
		public virtual void onException(string area, Exception ex)
		{
			// The console line appears only while testing, but the error log entry is always
			// written.
			this.onConsole?.Invoke("*******  " + this._module + " ERROR " + area + "::" + ex.Message);
			ErrorLog.Error(area + "::" + ex.Message);
		}

		// configuration

		public void beginExtension(bool suppressDefaultUi = false, bool useGroup = false)
		{
			this.onConsole?.Invoke("[" + this._module + ".beginExtension] suppressDefaultUi: " + suppressDefaultUi.ToString() + " useGroup: " + useGroup.ToString());
			// Resetting both flags puts the owner back into initialization, even if it was
			// configured before.
			this.initializing = true;
			this.isInitialized = false;
			this.suppressDefaultUi = suppressDefaultUi;
			this.useGroup = useGroup;
			// The delegate is copied as it stands now, so Configuration keeps it null if isTesting
			// was false at this point.
			this.Configuration.onConsole = this.onConsole;
			// The "Device" step is added first, so the device's own items belong to it.
			this.Configuration.addStep("Device");
		}
		public void endExtension(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
		{
			this.onConsole?.Invoke("[" + this._module + ".endExtension] suppressDefaultUi: " + this.suppressDefaultUi.ToString());
			if (!this.suppressDefaultUi)
			{
				// With useGroup, the default UI items go to a separate "UI" step instead of the
				// current one.
				if (this.useGroup) { this.Configuration.addStep("UI"); }
				this.Configuration.addMissingUI(this.Settings.defHome, this.Settings.defRoom, this.Settings.defClick, this.Settings.defFeedback, this.Settings.defTileOnly);
			}
			// The controller is created only here, after every step and item has been added; func
			// is what the host calls to apply values.
			this.ConfigurationController = new DelegateDataDrivenConfigurationController(this.Configuration.Args, func);
			this.Configuration.ConfigurationController = this.ConfigurationController;
		}
		public void standardPromptsExtension()
		{
			this.onConsole?.Invoke("[" + this._module + ".standardPromptsExtension]");
			this.hasStandardPrompts = true;
			// Each standard prompt is added only when its Settings flag asks for it, using the
			// matching default.
			if (this.Settings.promptScreen) { this.Configuration.addScreen(this.Settings.defHome, this.Settings.defRoom); }
			if (this.Settings.promptClick) { this.Configuration.addClick(this.Settings.defClick); }
			if (this.Settings.promptFeedback) { this.Configuration.addFeedback(this.Settings.defFeedback); }
			if (this.Settings.promptTileOnly) { this.Configuration.addTileOnly(this.Settings.defTileOnly); }
			if (this.Settings.promptStop) { this.Configuration.addStop(this.Settings.defStop); }
			if (this.Settings.promptTransition) { this.Configuration.addTransition(); }
		}
		public void pollingExtension()
		{
			this.onConsole?.Invoke("[" + this._module + ".pollingExtension]");
			// Any earlier control is disposed first, so calling this again leaves only one polling
			// control.
			this.polling?.Dispose();
			this.polling = new CPLLCSDKExtensionUIPolling(this, this.Device, this.Settings, 900);
			this.polling.onConsole = this.toConsole;
			this.polling.onException = this.onException;
			this.polling.onPollingTriggered = this.onPollingTriggered;
			// Link runs before establishAttributes, and both follow the wiring of the handlers
			// above.
			this.polling.Link(this.isTesting);
			this.polling.establishAttributes();
		}
		protected virtual ConfigurationItemErrors ApplyConfigurationItems
		(
			DataDrivenConfigurationController.ApplyConfigurationAction action,
			string stepId,
			IDictionary<string, DriverEntityValue?> values
		)
		{
			this.onConsole?.Invoke("[" + this._module + ".ApplyConfigurationItems] Step: " + stepId + " Action: " + action.ToString());
			// A fresh dictionary, so errors from an earlier application are not reported again.
			this.eDict = new Dictionary<string, string>();
			// Values go into Configuration first, because the polling control and the settings
			// below read them from there.
			this.Configuration.Update(values);
			this.polling?.retrieveAttributes();
			if (this.hasStandardPrompts)
			{
				this.Settings.hasHome = this.Configuration.getBool("IL.ADD_HOME");
				this.Settings.hasRoom = this.Configuration.getBool("IL.ADD_ROOM");
				this.Settings.hasClick = this.Configuration.getBool("IL.ADD_CLICK");
				this.Settings.hasTileOnly = this.Configuration.getBool("ADD_ONLY_ROOM_SCREEN");
			}
			return this.handleApplyConfigurationItemsReturn();
		}
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			this.onConsole?.Invoke("[" + this._module + ".handleApplyConfigurationItemsReturn]: " + this.eDict.Count.ToString());
			// No entries gives null, which is the "no errors" answer. Otherwise the whole
			// dictionary is passed along with the first value it enumerates, e.g. {"X": "bad"}
			// gives ConfigurationItemErrors(eDict, "bad").
			this._hasError = (this.eDict.Count > 0);
			if (!this._hasError) { return null; }
			return new ConfigurationItemErrors(this.eDict, this.eDict.Values.First());
		}
		/// <summary>
		/// End of a clean configuration: the device leaves initialization and its UI is brought up.
		/// </summary>
		protected void onEnd()
		{
			this.onConsole?.Invoke("[" + this._module + ".onEnd] " + this._name);
			// initializing is cleared before onInitialize and onUpdate run, so overrides see the
			// finished state.
			this.initializing = false;
			this.onInitialize();
			this.onUpdate();
		}

		// properties, actions, events

		public void establishPropertiesUI()
		{
			this.onConsole?.Invoke("[" + this._module + ".establishPropertiesUI]");
			// addStringProperty skips names already present, so repeated calls keep the existing
			// properties.
			foreach (string name in propertiesUI) { this.addStringProperty(name); }
		}
		public void establishPropertiesMain()
		{
			this.onConsole?.Invoke("[" + this._module + ".establishPropertiesMain]");
			foreach (string name in propertiesMain) { this.addStringProperty(name); }
			// The licence property is a boolean seeded from the current isLicensed, unlike the
			// string properties above.
			if (!this.Properties.ContainsKey(propertyLicensed)) { this.Properties[propertyLicensed] = new SOLNOTECProperty<bool>(this, propertyLicensed) { Value = this.isLicensed }; }
		}
		/// <summary>
		/// Drop the common UI properties (devices without the Modern Forms UI).
		/// </summary>
		protected void removePropertiesUI()
		{
			this.onConsole?.Invoke("[" + this._module + ".removePropertiesUI]");
			// Only names that were actually created are removed; each is told to Remove before it
			// leaves the dictionary.
			foreach (string name in propertiesUI.Where((n) => this.Properties.ContainsKey(n)))
			{
				this.Properties[name].Remove();
				this.Properties.Remove(name);
			}
		}
		private void addStringProperty(string name)
		{
			if (this.Properties.ContainsKey(name)) { return; }
			this.Properties[name] = new SOLNOTECProperty<string>(this, name) { Value = string.Empty };
		}
		/// <summary>
		/// Drop the actions whose names start with the group before the elements establish theirs again.
		/// </summary>
		public void beginActions(string name)
		{
			this.onConsole?.Invoke("[" + this._module + ".beginActions] " + name);
			// The keys are copied with ToList because SOLNOTECAction.Remove changes Actions during
			// the loop. A null name becomes the prefix "", which matches and removes every action.
			foreach (string action in this.Actions.Keys.Where((a) => a.StartsWith(name ?? string.Empty)).ToList()) { SOLNOTECAction.Remove(this, action); }
		}
		/// <summary>
		/// Drop the events whose names start with the group before the elements establish theirs again.
		/// </summary>
		public void beginEvents(string name)
		{
			this.onConsole?.Invoke("[" + this._module + ".beginEvents] " + name);
			// Same as beginActions: keys are copied before removal, and a null name removes every
			// event.
			foreach (string e in this.Events.Keys.Where((a) => a.StartsWith(name ?? string.Empty)).ToList()) { SOLNOTECEvent.Remove(this, e); }
		}
		internal void raiseEvent(string name)
		{
			this.onConsole?.Invoke("[" + this._module + ".raiseEvent] " + name);
			// Reaches the host only if it subscribed to onExtensionEvent; otherwise nothing
			// happens.
			this.onExtensionEvent?.Invoke(name);
		}

		// state

		/// <summary>
		/// Publish the owner's state (licence) to its properties.
		/// </summary>
		public void updateState()
		{
			this.onConsole?.Invoke("[" + this._module + ".updateState] isLicensed: " + this.isLicensed.ToString() + " isEnabled: " + this.isEnabled.ToString());
			// Does nothing until establishPropertiesMain has created the licence property.
			if (this.Properties.ContainsKey(propertyLicensed)) { ((SOLNOTECProperty<bool>) this.Properties[propertyLicensed]).Value = this.isLicensed; }
		}
		public void startPolling()
		{
			this.onConsole?.Invoke("[" + this._module + ".startPolling] " + (this.polling != null).ToString());
			this.polling?.startPolling();
			// a device without the polling control polls by the items of CPLLCIO.addPolling
			this.ioPolling.Stop();
			// The timer runs only without a polling control and with ENABLE_POLLING set; e.g.
			// POLLING_SECONDS 30 gives Start(30).
			if (this.polling == null && this.Configuration.getBool("ENABLE_POLLING")) { this.ioPolling.Start((int)this.Configuration.getLong("POLLING_SECONDS")); }
		}
		public void stopPolling()
		{
			this.onConsole?.Invoke("[" + this._module + ".stopPolling] " + (this.polling != null).ToString());
			this.polling?.stopPolling();
			this.ioPolling.Stop();
		}
		private void onPollingTriggered()
		{
			// With no Device attached, a poll does nothing.
			this.Device?.pollingUpdate();
		}
		public virtual void onUpdate()
		{
			this.updateState();
		}
		public virtual void onInitialize()
		{
			this.isInitialized = true;
		}
		public virtual void onLicenseExpired()
		{
			// updateState is followed by onUpdate, which in this class calls updateState again;
			// overrides of onUpdate add their own refresh.
			this.updateState();
			this.onUpdate();
		}
		public virtual void onIsLicensed()
		{
			this.updateState();
			this.onUpdate();
		}
		public override void Dispose()
		{
			this.onConsole?.Invoke("[" + this._module + ".Dispose]");
			// The polling control is disposed and cleared, then the timer, before the base entity
			// is disposed.
			this.polling?.Dispose();
			this.polling = null;
			this.ioPolling.Dispose();
			base.Dispose();
		}
	}
}
