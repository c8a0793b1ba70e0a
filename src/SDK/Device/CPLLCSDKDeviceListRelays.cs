/*
 * Drives a fixed-size array of relays from a list UI, and can optionally tie one heat relay and
 * one cool relay to a thermostat sensor. The constructor builds the sub-UI extensions. Link wires
 * their callbacks. establishAttributes registers configuration and RetrieveAttributes reads it
 * back, clamping values. Presses from the list go through handleCommand to a thread-pool worker
 * that switches the relay; a cycle command turns the relay off and back on from a timer. update
 * re-runs the thermostat logic, then refreshes relay states and summary properties. lockHandler
 * guards the timer slots, and lockThermostat serialises the heat and cool decisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using SOLNOTEC.BaseClass;

using SOLNOTEC.SDK.Extension;

using SOLNOTEC.Support;

using Crestron.DeviceDrivers.SDK.EntityModel;

using static SOLNOTEC.SDK.Extension.CPLLCSDKUIX;

namespace SOLNOTEC.SDK.Device
	{
	public class CPLLCSDKDeviceListRelays : ICPLLCDevice, ICPLLCDeviceExtension, IDisposable
		{
		public const string ioCycle  = "cycleSeconds";
		public const string ioSensor = "sensorOn";
		public const string ioLow    = "lowRelay";
		public const string ioHigh   = "highRelay";

		public const string ioIcon         = "IconCover";
		public const string ioIconDisabled = "BaseIcon";
		public const string ioInterface    = "value";
		public const string ioSubInterface = "valuelabel";
		public const string ioTitle        = "ExtHeaderView";
		public const string ioSubmit       = "UI";

		public const string ioModeHeat = "modeHeat";
		public const string ioModeCool = "modeCool";
		public const string ioModeDual = "modeDual";

		/// <summary>
		/// Replaced in RetrieveAttributes by the configured cycle time, clamped to 1..300, with 5
		/// used for values below 1.
		/// </summary>
		private int cycleSecondsDefault = 5;

		private Action<string> _onConsole;

		public Action<string, Exception> onException;
		public Action addAttributes;
		public Action<int, string> onCommand;

		public Action<string> onConsole
			{
			// Logging is active only while the owner reports testing or there is no owner. Link
			// hands the raw _onConsole to the sub-UIs, so their logging does not pass through this
			// check.
			get => (owner?.isTesting ?? true) ? _onConsole : null;
			set => _onConsole = value;
			}

		private readonly object lockHandler = new object();
		private readonly object lockThermostat = new object();

		private SOLNOTECBaseDevice            device;
		private ICPLLCOwner                owner;
		private CPLLCSDKDeviceSettings     settings;
		private CPLLCSDKExtensionUIScreen  screenUI;
		private CPLLCSDKExtensionUIEnableDisable extendUI;
		private CPLLCSDKExtensionUIPinCode pincodeUI;
		private CPLLCSDKExtensionUIPrompts promptUI;
		private CPLLCSDKExtensionUIListRelays  listUI;
		private CPLLCSDKExtensionUIHVAC thermoUI;

		private SOLNOTECRelayDevice[] RelayDevices;
		private SOLNOTECTimer[]       RelayTimers;

		private CPLLCHVACDevice thermoDevice;
		/// <summary>
		/// Snapshot of the sensor's full mode set taken at construction. validateSupportMode
		/// rebuilds the live mode list from it, so a mode unchecked earlier can be restored later.
		/// </summary>
		private Dictionary<string, string> deviceModes;

		public CPLLCSDKExtensionUIListRelays List => listUI;

		/// <summary>
		/// Set only in RetrieveAttributes. establishActions, establishEvents and the UI builders
		/// read it, so thermostat features appear only after attributes have been retrieved.
		/// </summary>
		private bool  hasThermostat;
		/// <summary>
		/// Both hold 1-based relay positions; 0 means no relay is assigned. See getCyclingRelay.
		/// </summary>
		private int   heatRelay;
		private int   coolRelay;
		/// <summary>
		/// Holds whether the stage was active on the previous evaluation. This lets a stage whose
		/// mode was just switched away turn its relay off once.
		/// </summary>
		private bool  previousHeat;
		private bool  previousCool;

		private SOLNOTECTimer handleUITimer;

		public CPLLCSDKDeviceListRelays(ICPLLCOwner owner, SOLNOTECBaseDevice device, string item, int number = CPLLCSDKExtensionUIListRelays.cMaximum, CPLLCHVACDevice sensor = null)
			{
			if (string.IsNullOrWhiteSpace(item))
				{
				throw new ArgumentException("Item must be specified", nameof (item));
				}

			try
				{
				this.device  = device;
				this.owner   = owner;
				settings     = owner.Settings;
				thermoDevice = sensor;

				if (settings.hasEnableDisable)
					{
					extendUI  = new CPLLCSDKExtensionUIEnableDisable(owner, "enable", 0);
					}

				screenUI  = new CPLLCSDKExtensionUIScreen(owner,  this.device, settings, 10);
				pincodeUI = new CPLLCSDKExtensionUIPinCode(owner, this.device, settings, 20);
				promptUI  = new CPLLCSDKExtensionUIPrompts(owner, this.device, settings, 30, false);

				listUI = new CPLLCSDKExtensionUIListRelays(owner, settings.coverType, 100, item, number);

				// The array size is number clamped to 0..cLimit: a negative number gives an empty
				// array and a number above cLimit gives cLimit slots. Slots stay null until
				// setRelay fills them.
				RelayDevices = new SOLNOTECRelayDevice[Math.Max(0, Math.Min(number, CPLLCSDKExtensionUIListRelays.cLimit))];
				RelayTimers  = new SOLNOTECTimer[RelayDevices.Length];

				if (thermoDevice != null)
					{
					// The dictionary is copied so that later clearing of thermoDevice.modes leaves
					// this snapshot intact.
					deviceModes = new Dictionary<string, string>(thermoDevice.modes);
					thermoUI    = new CPLLCSDKExtensionUIHVAC(owner, thermoDevice, settings, 40, false);
					}
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure to create object", e);
				}
			}

		#region IDisposable Support

		public void Dispose()
			{
			foreach (var timer in RelayTimers)
				{
				timer?.Dispose();
				}

			handleUITimer?.Dispose();

			extendUI?.Dispose();
			screenUI?.Dispose();
			pincodeUI?.Dispose();
			promptUI?.Dispose();
			listUI?.Dispose();

			thermoUI?.Dispose();
			}

		#endregion

		public void Link()
			{
			try
				{
				onConsole?.Invoke($"[{GetType().Name}.Link] '{device.Name}' forLicense = {settings.isTesting}");

				if (extendUI != null)
					{
					// When there is no enable/disable extension, the else branch keeps the UI
					// permanently enabled.
					extendUI.onConsole     = _onConsole;
					extendUI.onException  += onException;
					extendUI.onValueChanged += handleEnableDisableChange;
					}
				else
					{
					enableDisableUI(true);
					}

				screenUI.onConsole      = _onConsole;
				screenUI.onException    += onException;

				pincodeUI.onConsole     = _onConsole;
				pincodeUI.onException   += onException;

				// Link runs before the lock events are subscribed, so any lock change raised
				// during Link does not reach handlePinLocked.
				pincodeUI.Link(settings.isTesting);
				pincodeUI.onPinLocked   += handlePinLocked;
				pincodeUI.onPinUnLocked += handlePinUnLocked;

				promptUI.onConsole      = _onConsole;
				promptUI.onException    += onException;

				listUI.onConsole        = _onConsole;
				listUI.onException      = onException;
				// Every relay press from the list enters through handleCommand.
				listUI.onCommand        = handleCommand;
				listUI.Link(settings.isTesting);

				if (thermoUI != null)
					{
					thermoUI.onConsole             = _onConsole;
					thermoUI.onException           = onException;
					thermoUI.onButtonPressed       = handleHVACButtonPressed;
					thermoUI.Link(settings.isTesting);
					}

				// Initialises the page first, then refreshes it; updateUI itself skips work while
				// the owner has an error, is initialising or is unlicensed.
				updateUIInitialize();
				updateUI();
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure to link object", e);
				}
			}

		public void licenseStateChanged(bool state)
			{
			onConsole?.Invoke($"[{GetType().Name}] Licensing state changed for '{device.Name}' to '{state}'");

			((SOLNOTECProperty<bool>) owner.Properties["isLicensed"]).Value = state;
			}

		public void establishAttributes(DelegateDataDrivenConfigurationController.ApplyConfigurationItemValuesFunc func)
			{
			try
				{
				onConsole?.Invoke($"[{GetType().Name}.establishAttributes] '{device.Name}' isTesting = {owner.isTesting} hasUI = {settings.hasUi}");
				// Every attribute registered up to endExtension belongs to this one extension
				// block, which func then applies.
				owner.beginExtension();

				screenUI.establishAttributes();
				pincodeUI.establishAttributes();
				promptUI.establishAttributes();

				addAttributes?.Invoke();

				// Range 1..300 with default 5 matches the clamp applied in RetrieveAttributes.
				owner.Configuration.addNumber(ioCycle, "Cycle Seconds", "Default cycle time in seconds for timed relays", 5, 1, 300, false, false);

				listUI.establishAttributes();

				if (thermoUI != null)
					{
					owner.Configuration.addBoolean("hvacUse", "HVAC Use", "Specifies if the room control and sensor should be used.", false, false, false);
					// An index of 0 means no relay. Values run 1..RelayDevices.Length and
					// getCyclingRelay converts them back.
					owner.Configuration.addNumber("heatRelay", "Heat Index", ioLabel("first stage heat"), 0, 0, RelayDevices.Length, false, false);
					owner.Configuration.addNumber("cool1Relay", "Cool Index", ioLabel("first stage cool"), 0, 0, RelayDevices.Length, false, false);
					// Each mode checkbox is offered only if the sensor's original mode set
					// contains that mode.
					establishSupportedMode(ioModeHeat, "Heat", "Heat");
					establishSupportedMode(ioModeCool, "Cool", "Cool");
					establishSupportedMode(ioModeDual, "Dual", "Dual");

					thermoUI.establishAttributes();
					}

				extendUI?.establishAttributes();
				owner.endExtension(func);
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure to establish attributes", e);
				}
			}

		public void RetrieveAttributes()
			{
			onConsole?.Invoke("[" + device.Name + "] Retrieving attributes");

			pincodeUI?.retrieveAttributes();
			// hasPin is synced here, and again on each lock or unlock event.
			settings.hasPin = pincodeUI?.hasPinCode ?? false;

			screenUI?.retrieveAttributes();
			promptUI?.retrieveAttributes();

			var cycleSeconds = (int) owner.Configuration.getLong(ioCycle);

			// Examples: 0 gives 5, 12 stays 12, 500 gives 300.
			cycleSecondsDefault = cycleSeconds < 1 ? 5 : Math.Min(cycleSeconds, 300);

			if (thermoUI != null)
				{
				hasThermostat = owner.Configuration.getBool("hvacUse");
				heatRelay     = getCyclingRelay("heatRelay");
				coolRelay     = getCyclingRelay("cool1Relay");
				validateSupportMode();

				thermoUI.retrieveAttributes();

				if (!hasMode(thermoDevice.currentMode))
					{
					// If the sensor's current mode was filtered out, it falls back to the sensor's
					// own spelling of "auto". It becomes empty if auto is missing too.
					thermoDevice.currentMode = getMode("auto", null) ?? string.Empty;
					}
				}

			// Names from a previously configured heat or cool index are cleared before the current
			// ones are applied.
			listUI.clearDefaultNames();
			
			if (hasThermostat)
				{
				if (heatRelay > 0)
					{
					// Converts the 1-based index to the list position: heatRelay 3 names list
					// entry 2.
					listUI.setDefaultName(heatRelay - 1, "Heat Index");
					}

				if (coolRelay > 0)
					{
					listUI.setDefaultName(coolRelay - 1, "Cool Index");
					}
				}

			listUI.retrieveAttributes();
			handleUI();

			extendUI?.retrieveAttributes();

			if (extendUI != null)
				{
				enableDisableUI(extendUI.State);
				}
			else
				{
				enableDisableUI(true);
				}
			}

		private string ioLabel(string modeKey)
			{
			onConsole?.Invoke("[" + device.Name + "] Returning supported HVAC mode label");
			// Keeps only the last space-separated word of the final label. If the labels were
			// "Relay 1" and "Relay 8", the text would read "HVAC Relay 1 through 8 following
			// 'first stage heat' state". With no relays it uses the list item name.
			var range = RelayDevices.Length < 1 ? listUI.Item : listUI.ioLabel(0) + " through " + listUI.ioLabel(RelayDevices.Length - 1).Split(' ').Last();

			return "HVAC " + range + " following '" + modeKey + "' state";
			}

		private void establishSupportedMode(string attrib, string mode, string name)
			{
			onConsole?.Invoke("[" + device.Name + "] Establishing a supported HVAC mode " + attrib + " with detail = " + mode);

			if (getMode(mode, deviceModes) == null)
				{
				return;
				}

			owner.Configuration.addBoolean(attrib, mode + " Mode", "HVAC mode '" + mode + "' value against '" + name + "' mode", true, false, false);
			}

		private void validateSupportMode()
			{
			onConsole?.Invoke("[" + device.Name + "] Validate support mode");

			// Collects the modes whose checkbox is off; these are excluded below.
			var modes = new List<string>();

			if (!owner.Configuration.getBool(ioModeHeat))
				{
				modes.Add("heat");
				}

			if (!owner.Configuration.getBool(ioModeCool))
				{
				modes.Add("cool");
				}

			if (!owner.Configuration.getBool(ioModeDual))
				{
				modes.Add("dual");
				}

			// The live set is rebuilt from the constructor snapshot. Modes with no checkbox, such
			// as auto, are always kept.
			thermoDevice.modes.Clear();

			foreach (var kvp in deviceModes)
				{
				// The comparison is case-insensitive because keys are lowered before the lookup.
				if (modes.Contains(kvp.Key.ToLower()))
					{
					continue;
					}

				thermoDevice.modes[kvp.Key] = kvp.Value;
				}

			thermoUI.updateModes();
			}

		private bool hasMode(string key)
			{
			onConsole?.Invoke("[" + device.Name + "] Check if HAVC mode " + key);

			return getMode(key, null) != null;
			}

		private string getMode(string key, Dictionary<string, string> supported)
			{
			onConsole?.Invoke("[" + device.Name + "] Finding the mode " + key);

			// Matches case-insensitively and returns the key as the dictionary spells it. A null
			// dictionary means the current live mode set.
			return (supported ?? thermoDevice.modes).Keys.FirstOrDefault(i => i.ToLower().Equals(key.ToLower()));
			}

		private int getCyclingRelay(string index)
			{
			onConsole?.Invoke("[" + device.Name + "] Retrieving cycling relay for " + index);

			var stage = (int) owner.Configuration.getLong(index);

			// With four relays: 0 and 5 give 0 (no relay), and 3 gives 3.
			return stage < 1 || stage > RelayDevices.Length ? 0 : stage;
			}

		public void establishProperties()
			{
			try
				{
				onConsole?.Invoke("[" + device.Name + "] Informing application of current parameters");
				owner.Base.establishPropertiesUI();
				owner.Base.establishPropertiesMain();
				// Starts as true; licenseStateChanged later overwrites it.
				owner.Properties["isLicensed"] = new SOLNOTECProperty<bool>(owner, "isLicensed", null, null, null, null, false, true, false){Value = true};

				extendUI?.establishProperties();
				pincodeUI?.establishProperties();

				listUI?.establishProperties();

				thermoUI?.establishProperties();
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Informing application of current parameters", e);
				}
			}

		public void establishActions()
			{
			onConsole?.Invoke($"[{GetType().Name}.establishActions] '{device.Name}' hasHVAC = {hasThermostat}");

			extendUI?.establishActions();
			pincodeUI?.establishActions();

			listUI?.establishActions();

			// Thermostat actions are registered only when HVAC use was enabled in the retrieved
			// attributes.
			if (!hasThermostat)
				{
				return;
				}

			thermoUI?.establishActions();
			}

		public void setRelay(int index, SOLNOTECRelayDevice relay)
			{
			onConsole?.Invoke($"[{GetType().Name}.setRelay] '{device.Name}' index = {index}, relay = {relay?.Name}");

			// Out-of-range indexes are ignored silently.
			if (index < 0 || index >= RelayDevices.Length)
				{
				return;
				}

			RelayDevices[index] = relay;

			handleRelayChanged(index);
			handleProperties();
			}

		private void handleCommand(int index, string command)
			{
			onConsole?.Invoke($"[{GetType().Name}.handleCommand] '{device.Name}' index = {index}, command = '{command}', isDevice = {settings.isDevice}");

			// Any press extends the PIN timeout, even one that is then ignored.
			pincodeUI?.timerExtend();

			var relay = index < 0 || index >= RelayDevices.Length ? null : RelayDevices[index];

			// Commands are dropped for empty slots and when the settings do not mark this as a
			// device.
			if (relay == null || !settings.isDevice)
				{
				return;
				}

			// The relay switching runs on a pool thread, off the UI callback, so it can run
			// concurrently with other commands and timers.
			ThreadPool.QueueUserWorkItem(delegate { executeCommand(index, relay, command); });
			}

		private void executeCommand(int index, SOLNOTECRelayDevice relay, string command)
			{
			onConsole?.Invoke($"[{GetType().Name}.executeCommand] '{device.Name}' index = {index}, command = '{command}'");

			try
				{
				switch (command)
					{
					case CPLLCSDKExtensionUIListRelays.cmdOn:
						{
						// On, off and toggle first cancel any pending cycle timer, so that a timer
						// cannot turn the relay back on later.
						cycleOff(index);
						relay.setOn();
						break;
						}

					case CPLLCSDKExtensionUIListRelays.cmdOff:
						{
						cycleOff(index);
						relay.setOff();
						break;
						}

					case CPLLCSDKExtensionUIListRelays.cmdToggle:
						{
						cycleOff(index);

						if (relay.isOn)
							{
							relay.setOff();
							}
						else
							{
							relay.setOn();
							}

						break;
						}

					case CPLLCSDKExtensionUIListRelays.cmdCycle:
						{
						cycleOn(index, relay);
						break;
						}
					}

				// Runs for every command, including unrecognised ones, which change no relay but
				// still refresh and notify.
				update();
				onCommand?.Invoke(index, command);
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure to handle command", e);
				}
			}

		private void cycleOn(int index, SOLNOTECRelayDevice relay)
			{
			onConsole?.Invoke($"[{GetType().Name}.cycleOn] '{device.Name}' index = {index}, cycleSeconds = {cycleSecondsDefault}");

			cycleOff(index);
			// A cycle turns the relay off now; the timer turns it on again after
			// cycleSecondsDefault.
			relay.setOff();

			lock (lockHandler)
				{
				SOLNOTECTimer timer = null;
				timer = RelayTimers[index] = new SOLNOTECTimer
					(
					delegate
						{
						relay.setOn();
						listUI.setState(index, true);
						lock (lockHandler)
							{
							// The slot is cleared only if it still holds this timer. A newer cycle
							// started meanwhile keeps its own timer.
							if (ReferenceEquals(RelayTimers[index], timer))
								RelayTimers[index] = null;
							}
						}, 
					cycleSecondsDefault
					);
				}
			}

		private void latchedOn(int index, SOLNOTECRelayDevice relay)
			{
			// Same effect as the on command, but it refreshes straight away and reports failures
			// itself.
			onConsole?.Invoke($"[{GetType().Name}.latchedOn] '{device.Name}' index = {index}");

			try
				{
				cycleOff(index);
				relay.setOn();

				update();
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure is setting latch", e);
				}
			}

		private void cycleOff(int index)
			{
			onConsole?.Invoke($"[{GetType().Name}.cycleOff] '{device.Name}' index = {index}");

			// Shares lockHandler with the timer callback, so disposing a timer and its own slot
			// clearing cannot interleave.
			lock (lockHandler)
				{
				RelayTimers[index]?.Dispose();
				RelayTimers[index] = null;
				}
			}

		public void establishEvents()
			{
			try
				{
				onConsole?.Invoke("[" + device.Name + "] Establishing events");

				extendUI?.establishEvents();
				pincodeUI?.establishEvents();

				// Without events enabled, only the enable/disable and PIN events are registered.
				if (!settings.hasEvents)
					{
					return;
					}

				listUI?.establishEvents();

				if (!hasThermostat)
					{
					return;
					}

				thermoUI?.establishEvents();
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Establishing events", e);
				}
			}

		private void startTimerUpdate()
			{
			onConsole?.Invoke($"[{GetType().Name}.startTimerUpdate] '{device.Name}' hasHVAC = {hasThermostat}");

			if (!hasThermostat)
				{
				return;
				}

			lock (lockHandler)
				{
				// Any pending update timer is disposed first, so repeated thermostat presses
				// restart the delay rather than stacking timers.
				handleUITimer?.Dispose();
				handleUITimer = new SOLNOTECTimer(delegate{ update(); }, 1, false, false);
				}
			}

		private void handleUpdateUI()
			{
			onConsole?.Invoke($"[{GetType().Name}.handleUpdateUI] '{device.Name}' hasHVAC = {hasThermostat} isDevice = {settings.isDevice}");

			try
				{
				if (!hasThermostat || thermoDevice == null || !settings.isDevice)
					{
					return;
					}

				lock (lockThermostat)
					{
					var     mode     = (thermoDevice.currentMode ?? string.Empty).ToLower();
					// Auto makes both stages active against the single auto setpoint.
					bool    isDual   = mode == "auto";
					bool    hActive  = mode == "heat" || mode == "dual" || isDual;
					bool    cActive  = mode == "cool" || mode == "dual" || isDual;
					double  temp     = thermoDevice.currentTemp;
					double  hSet     = isDual ? thermoDevice.auto.value : thermoDevice.heat.value;
					double  cSet     = isDual ? thermoDevice.auto.value : thermoDevice.cool.value;

					onConsole?.Invoke($"[{GetType().Name}.handleUpdateUI] '{device.Name}' mode = '{mode}' temp = {temp} heat = {heatRelay} heatAt = {hSet} Cool = {coolRelay} coolAt = {cSet} available = {thermoDevice.isAvailable}");

					if (!thermoDevice.isAvailable)
						{
						return;
						}

					// Example in heat mode with hSet 20: at temp 19 the relay turns on, at 21 it
					// turns off, and at exactly 20 it stays as it is.
					onHVACOutput(heatRelay, hActive, previousHeat, temp < hSet, temp > hSet);
					// For cooling the comparisons are reversed: a temperature above the setpoint
					// turns the relay on.
					onHVACOutput(coolRelay, cActive, previousCool, temp > cSet, temp < cSet);

					previousHeat = hActive;
					previousCool = cActive;
					}
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure to update HVAC", e);
				}
			}

		private void onHVACOutput(int stage, bool isActive, bool previous, bool isBelow, bool isAbove)
			{
			onConsole?.Invoke($"[{GetType().Name}.onHVACOutput] '{device.Name}' stage = {stage} isActive = {isActive} prev = {previous} isBelow = {isBelow} isAbove = {isAbove}");

			// Stage 0 means no relay was configured for this output.
			if (stage < 1)
				{
				return;
				}

			var relay = RelayDevices[stage - 1];

			if (relay == null)
				{
				return;
				}

			bool? toSet = null;

			if (isActive)
				{
				if (isBelow)
					{
					toSet = true;
					}
				else if (isAbove)
					{
					toSet = false;
					}
				}
			else if (previous)
				{
				toSet = false;
				}

			// No call is made when there is no decision or the relay already matches it.
			if (!toSet.HasValue || relay.isOn == toSet.Value)
				{
				return;
				}

			onConsole?.Invoke($"[{GetType().Name}.onHVACOutput] '{device.Name}' Setting HVAC on relay {stage} to state {toSet.Value}");

			// Cancels any cycle timer on this relay so it cannot override the thermostat's choice.
			cycleOff(stage - 1);

			if (toSet.Value)
				{
				relay.setOn();

				return;
				}

			relay.setOff();
			}

		public void handleInitialization()
			{
			try
				{
				onConsole?.Invoke("[" + device.Name + "] Handing initialization");

				if (hasThermostat)
					{
					// Device values are pulled from the thermostat before the relay states and
					// properties are refreshed.
					thermoUI?.updateDeviceValues();
					}

				handleUI();
				handleProperties();
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Handing initialization", e);
				}
			}

		private void handleUI()
			{
			onConsole?.Invoke("[" + device.Name + "] Handling Relay UI changes");

			for (var i = 0; i < RelayDevices.Length; i++)
				{
				handleRelayChanged(i);
				}
			}

		private void handleRelayChanged(int index)
			{
			var relay = RelayDevices[index];

			// An empty slot keeps whatever state the list last showed for it.
			if (relay == null)
				{
				return;
				}

			listUI?.setState(index, relay.isOn, relay.isAvailable);
			}

		private void handleProperties()
			{
			// With three of five relays on, the summary reads "Relays on [3/5]". An empty or
			// missing list gives an empty string.
			var name = listUI == null || listUI.Count == 0 ? string.Empty : $"Relays on [{listUI.countOn()}/{listUI.Count}]";
			var icon = settings.iconClose;

			// When HVAC is in use, the thermostat's label and icon replace the relay summary.
			if (hasThermostat && thermoUI != null)
				{
				name = thermoUI.getLabel();
				icon = thermoUI.getIcon();
				}

			onConsole?.Invoke("[" + device.Name + "] Updating Icon = " + icon + " with detail = " + name);

			// The four properties change in one batch.
			using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
				{
				((SOLNOTECProperty<string>) owner.Properties[ioIcon]).Value   = icon;
				((SOLNOTECProperty<string>) owner.Properties[ioInterface]).Value = name;
				((SOLNOTECProperty<string>) owner.Properties[ioSubInterface]).Value  = name;
				((SOLNOTECProperty<string>) owner.Properties[ioTitle]).Value    = settings.uiTitle;
				}
			}

		public void enableDisableUI(bool state)
			{
			onConsole?.Invoke($"[{GetType().Name}.enableDisableUI] '{device.Name}' state = {state}");

			// Disabling shows a blank page with the close icon and sets both interface values to
			// "hidden".
			var submit  = state ? uiHasButtons()  : uiBlank();
			var icon    = state ? string.Empty    : settings.iconClose;
			var visible = state ? string.Empty    : "hidden";

			using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
				{
				((SOLNOTECProperty<string>) owner.Properties[ioSubmit]).Value    = submit;
				((SOLNOTECProperty<string>) owner.Properties[ioIconDisabled]).Value = icon;
				((SOLNOTECProperty<string>) owner.Properties[ioInterface]).Value = visible;
				((SOLNOTECProperty<string>) owner.Properties[ioSubInterface]).Value = visible;
				}

			// When enabling, the interface values set empty above are refilled with the current
			// summary.
			if (state)
				{
				handleProperties();
				}
			}

		private string uiHasButtons()
			{
			onConsole?.Invoke($"[{GetType().Name}.uiHasButtons] '{device.Name}' hasHome = {settings.hasHome} hasRoom = {settings.hasRoom} hasClick = {settings.hasClick} hasTileOnly = {settings.hasTileOnly} hasPin = {settings.hasPin}");
			// The page is assembled in order: PIN pad, thermostat controls, relay list, thermostat
			// sync, then the list's alerts in the footer.
			return uiHeader(settings.hasHome, settings.hasRoom, settings.hasClick, settings.hasTileOnly, settings.hasPin) + 
				    uiPageBegin("fullA", true) + 
				    pincodeUI?.createUI(15) + 
					(hasThermostat ? thermoUI?.createUI(12, false) : string.Empty) + 
					listUI?.createUI(12) + 
					(hasThermostat ? thermoUI?.createSyncUI(12) : string.Empty) +  
					uiPageEnd() + 
					uiFooter(listUI?.createAlerts(6) ?? string.Empty);
			}

		private string uiBlank()
			{
			onConsole?.Invoke("[" + device.Name + "] Retrieving disabled UI");
			return uiHeader(settings.hasHome, settings.hasRoom) + uiPageBegin("fullA", true) + uiPageEnd() + uiFooter(string.Empty);
			}

		public void update()
			{
			onConsole?.Invoke($"[{GetType().Name}.handleUpdateRequest] '{device.Name}' hasHVAC = {hasThermostat}");

			// The thermostat runs first, so that relays it switches are read back by handleUI just
			// after.
			if (hasThermostat && thermoUI != null)
				{
				thermoUI.updateDeviceValues();
				handleUpdateUI();
				}

			handleUI();
			updateUI();
			handleProperties();
			}

		public void updateUIInitialize()
			{
			onConsole?.Invoke("[" + device.Name + "] Updating Title to " + settings.uiTitle);

			using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
				{
				((SOLNOTECProperty<string>) owner.Properties[ioTitle]).Value = settings.uiTitle;
				extendUI?.initializeUI();
				pincodeUI?.initializeUI();
				listUI?.initializeUI();

				if (hasThermostat)
					{
					thermoUI?.initializeUI();
					}
				}

			handleUI();
			handleProperties();

			// Marks initialisation as done so that updateUI does not repeat it.
			owner.isInitialized = true;
			}

		public void updateUI()
			{
			try
				{
				onConsole?.Invoke($"[{GetType().Name}.updateUI] '{device.Name}' hasError = {owner.Base._hasError} Initializing = {owner.initializing} isLicensed = {owner.isLicensed} isEnabled = {owner.isEnabled}");

				// Nothing is refreshed while the owner is in error, initialising or unlicensed.
				if (owner.Base._hasError || owner.initializing || !owner.isLicensed)
					{
					return;
					}

				if (!owner.isInitialized)
					{
					updateUIInitialize();
					}

				using (owner.Base.PropertyChangeTracker.StartBatchedUpdate(false))
					{
					pincodeUI?.updateUI();
					if (hasThermostat) { thermoUI?.updateUI(); }
					}

				// The summary is refreshed here only for HVAC; update refreshes it in every case.
				if (hasThermostat)
					{
					handleProperties();
					}
				}
			catch (Exception e)
				{
				onException?.Invoke("[" + device.Name + "] Failure to update UI", e);
				}
			}

		private void handleEnableDisableChange(bool state)
			{
			onConsole?.Invoke($"[{GetType().Name}.handleEnableDisableChange] '{device.Name}' state = {state}");

			enableDisableUI(state);
			}

		private void handlePinLocked()
			{
			onConsole?.Invoke("[" + device.Name + "] Has Pin");

			// Locked and unlocked both re-read the PIN state rather than assuming it.
			settings.hasPin = pincodeUI.hasPinCode;
			}

		private void handlePinUnLocked()
			{
			onConsole?.Invoke("[" + device.Name + "] No Pin");

			settings.hasPin = pincodeUI.hasPinCode;
			}

		private void handleHVACButtonPressed()
			{
			// The relay evaluation is deferred through the update timer rather than run in the
			// press callback.
			pincodeUI?.timerExtend();
			startTimerUpdate();
			}
		}
	}
