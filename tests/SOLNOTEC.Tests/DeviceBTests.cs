/*
 * Tests the paired cover, shade, entry, lock, fireplace and HVAC types, and the relay list,
 * through one static platform shared by every test in the class. Because of that sharing, each
 * test gives its device a distinct ID. Host wraps the logic classes in the same sequence a paired
 * type uses: it sets up settings, builds the logic, and on each applied configuration re-reads
 * attributes and rebuilds actions and events. Apply sends the first configuration step with every
 * item's shown value, overridden by the given ones. Run and Prop then drive actions and read typed
 * properties. Relays log their calls under a lock because the relay list reaches them
 * asynchronously, and WaitFor polls for those calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using Xunit;

// The paired types of covers, locks, fireplaces, HVAC and relay lists, and the logic classes no paired type creates
public class DeviceBTests
{
	// a platform as a driver writes one: it pairs a device and lists it among its managed devices
	class TestPlatform : CPLLCSDKPlatform
	{
		/// <summary>
		/// The same construction as in DeviceATests, but made once for the whole class through the
		/// static field below.
		/// </summary>
		public TestPlatform() : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), null, "DeviceBTests", "devB") { }

		public T Pair<T>(T paired, SOLNOTECBaseDevice device) where T : CPLLCSDKPlatformExtension
		{
			establishPairedDevice(paired, device, paired.UxCategory);
			onEnd();
			return paired;
		}
	}

	// the owner a paired type would be for the logic classes no paired type creates
	class Host : CPLLCSDKPlatformExtension
	{
		/// <summary>
		/// The logic object built by the create callback. It receives every configuration this host
		/// applies.
		/// </summary>
		public readonly ICPLLCDevice Logic;

		/// <summary>
		/// Device, Base and Entity are set to this host, and isDevice and hasEvents are turned on,
		/// before create runs. The logic therefore sees them when it is built, and the callback can
		/// still add settings such as hasActions.
		/// </summary>
		public Host(CPLLCSDKPlatform owner, SOLNOTECBaseDevice device, Func<Host, ICPLLCDevice> create) : base(owner, device.ID)
		{
			Device = device;
			Base = this;
			Entity = this;
			Settings.isDevice = true;
			Settings.hasEvents = true;
			Logic = create(this);
			Logic.establishAttributes(ApplyConfigurationItems);
			((ICPLLCDeviceExtension)Logic).establishProperties();
		}

		/// <summary>
		/// Linking passes straight to the logic.
		/// </summary>
		public override void Link() { Logic.Link(); }

		/// <summary>
		/// After the base stores the values, the logic re-reads its attributes, rebuilds its
		/// actions and events, and re-initialises. The tests apply a configuration before running
		/// actions on a Host.
		/// </summary>
		protected override ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			base.ApplyConfigurationItems(action, stepId, values);
			Logic.RetrieveAttributes();
			Logic.establishActions();
			Logic.establishEvents();
			Logic.handleInitialization();
			onEnd();
			// Returns the errors collected during the apply; Apply expects none.
			return handleApplyConfigurationItemsReturn();
		}
	}

	/// <summary>
	/// The tilt overrides only log. The other overrides also run the base.
	/// </summary>
	class Tri : SOLNOTECTriStateDevice
	{
		public readonly List<string> Calls = new List<string>();
		public override void setOpen() { Calls.Add("open"); base.setOpen(); }
		public override void setClose() { Calls.Add("close"); base.setClose(); }
		public override void setStop() { Calls.Add("stop"); base.setStop(); }
		public override void setTiltOpen() { Calls.Add("tiltOpen"); }
		public override void setTiltClose() { Calls.Add("tiltClose"); }
	}

	/// <summary>
	/// The door sets isOn and a moving state itself, without the base, so it stays in opening or
	/// closing until a test changes state.
	/// </summary>
	class Door : SOLNOTECCoverDevice
	{
		public readonly List<string> Calls = new List<string>();
		public override void setOpen() { Calls.Add("open"); isOn = false; state = SOLNOTECMoveState.opening; }
		public override void setClose() { Calls.Add("close"); isOn = true; state = SOLNOTECMoveState.closing; }
	}

	class Lock : SOLNOTECLockDevice
	{
		public readonly List<string> Calls = new List<string>();
		public override void setLock() { Calls.Add("lock"); base.setLock(); }
		public override void setUnlock() { Calls.Add("unlock"); base.setUnlock(); }
	}

	class Fire : SOLNOTECFirePlaceDevice
	{
		public readonly List<string> Calls = new List<string>();
		public override void setOn() { Calls.Add("on"); base.setOn(); }
		public override void setOff() { Calls.Add("off"); base.setOff(); }
		public override void setFlame(long value) { Calls.Add("flame " + value); base.setFlame(value); }
		public override void setFanOn() { Calls.Add("fanOn"); base.setFanOn(); }
		public override void setFanSpeed(long value) { Calls.Add("fanSpeed " + value); base.setFanSpeed(value); }
	}

	class Hvac : CPLLCHVACDevice
	{
		public readonly List<string> Calls = new List<string>();
		public override void changeMode(string mode) { Calls.Add("mode " + mode); base.changeMode(mode); }
		public override void setHeatTemp(double value) { Calls.Add("heat " + value); base.setHeatTemp(value); }
	}

	/// <summary>
	/// Logging and Take both lock Calls, because the relay list's commands reach these overrides
	/// asynchronously.
	/// </summary>
	class Relay : SOLNOTECRelayDevice
	{
		public readonly List<string> Calls = new List<string>();
		public override void setOn() { lock (Calls) Calls.Add("on"); base.setOn(); }
		public override void setOff() { lock (Calls) Calls.Add("off"); base.setOff(); }
	}

	/// <summary>
	/// One platform serves every test, so IDs such as "lock-" + expected stay unique across cases.
	/// </summary>
	static readonly TestPlatform platform = new TestPlatform();

	/// <summary>
	/// The domain string selects the paired type the factory builds. The cast throws if that type
	/// is not T.
	/// </summary>
	static T Paired<T>(string domain, SOLNOTECBaseDevice device) where T : CPLLCSDKPlatformExtension
	{
		return platform.Pair((T)PlatformPair.CreatePairedObject(domain, platform, device), device);
	}

	// the host applies a step with the values of every item, as shown, and the given ones over them
	static void Apply(CPLLCSDKExtensionBase paired, params (string, object)[] set)
	{
		var values = new Dictionary<string, DriverEntityValue?>();
		// Every item of the definition gets a value, not just those of the first step. Boolean
		// items are true for "ON" or "True", and integer items go through long.Parse.
		foreach (ConfigurationItemDefinition item in paired.ConfigurationController.Definition.Items)
			values[item.Id] = item.ValueType == "Boolean" ? new DriverEntityValue(item.CurrentValue == "ON" || item.CurrentValue == "True")
				: item.ValueType == "integer" ? new DriverEntityValue(long.Parse(item.CurrentValue)) : new DriverEntityValue(item.CurrentValue ?? string.Empty);
		// Given values keep their own type, so ("cycleSeconds", 1L) is sent as a number.
		foreach ((string id, object value) in set) values[id] = new DriverEntityValue(value);
		// Only the first step is applied. A null result means no configuration errors.
		Assert.Null(paired.ConfigurationController.ApplyConfiguration(paired.ConfigurationController.Definition.FirstStep, values));
	}

	/// <summary>
	/// Returns the action's result, which the lock test compares with LockErrorCode.None.
	/// </summary>
	static object Run(CPLLCSDKExtensionBase paired, string action, params (string, object)[] args)
	{
		return paired.Actions[action].Execute(args.ToDictionary(a => a.Item1, a => new DriverEntityValue(a.Item2)));
	}

	/// <summary>
	/// The cast throws if the property's value type is not T.
	/// </summary>
	static T Prop<T>(CPLLCSDKExtensionBase paired, string name) { return ((SOLNOTECProperty<T>)paired.Properties[name]).Value; }

	// the managed device the host lists, with its category
	static void Managed(string id, DeviceUxCategory category) { Assert.Contains("(" + category + ":", platform.ManagedDevices[id].ToString()); }

	/// <summary>
	/// Copies and clears under the same lock the relay overrides use.
	/// </summary>
	static string[] Take(List<string> calls) { lock (calls) { var taken = calls.ToArray(); calls.Clear(); return taken; } }

	/// <summary>
	/// Checks up to 100 times, 20 ms apart, which is about 2 s. It returns quietly on timeout, and
	/// the following assert reports the failure.
	/// </summary>
	static void WaitFor(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) Thread.Sleep(20); }

	[Fact]
	public void Cover_OpenCloseReachTheDevice_FeedbackReachesTheUi_FollowsLicence()
	{
		var device = new Tri { ID = "cover1", Name = "Cover" };
		var cover = Paired<CPLLCSDKPairedCover>("CPLLCSDKPairedCover", device);
		Apply(cover);
		Managed("cover1", DeviceUxCategory.Shade);

		// p102 reaches setClose and p100 reaches setOpen.
		Run(cover, "solnotecSDKextensionUI_Button_id_p102");
		Run(cover, "solnotecSDKextensionUI_Button_id_p100");
		Assert.Equal(new[] { "close", "open" }, Take(device.Calls));

		// After Update, a device that is on shows as Closed in UIValue.
		device.isOn = true;
		cover.Update();
		Assert.Equal("Closed", Prop<string>(cover, "UIValue"));

		// Without the licence, p102 is refused.
		cover.onLicenseStateChanged(false);
		Run(cover, "solnotecSDKextensionUI_Button_id_p102");
		Assert.Empty(Take(device.Calls));
	}

	[Fact]
	public void Shade_StopAndTiltReachTheDevice()
	{
		var device = new Tri { ID = "shade1", Name = "Shade", hasStop = true, hasOpenTilt = true, hasCloseTilt = true };
		var shade = Paired<CPLLCSDKPairedShade>("CPLLCSDKPairedShade", device);
		Apply(shade);
		Managed("shade1", DeviceUxCategory.Shade);

		foreach (string button in new[] { "p102", "p101", "p104", "p105" }) Run(shade, "solnotecSDKextensionUI_Button_id_" + button);
		Assert.Equal(new[] { "close", "stop", "tiltOpen", "tiltClose" }, Take(device.Calls));
	}

	[Fact]
	public void Entry_GoCloseReachesTheDoor_ItsReportedStatesReachTheEntryState()
	{
		// The garage door category lists the entry as Garage. hasTransition lets it report moving
		// states.
		var device = new Door { ID = "garage1", Name = "Garage", Category = SOLNOTECCoverCat.garagedoor, hasTransition = true };
		var entry = Paired<CPLLCSDKPairedEntry>("CPLLCSDKPairedEntry", device);
		var events = new List<string>();
		entry.onExtensionEvent += events.Add;
		Apply(entry);
		Managed("garage1", DeviceUxCategory.Garage);

		// goClose reaches the door, whose override sets closing. Update then shows it as Closing.
		Run(entry, "goClose");
		Assert.Equal(new[] { "close" }, Take(device.Calls));
		entry.Update();
		Assert.Equal(EntryState.Closing, Prop<EntryState>(entry, "entryState"));

		// Each state shown raises its own event: closeClosing, then closeClose.
		device.state = SOLNOTECMoveState.closed;
		entry.Update();
		Assert.Equal(EntryState.Closed, Prop<EntryState>(entry, "entryState"));
		Assert.Equal(new[] { "closeClosing", "closeClose" }, events);

		// Without the licence, goToggle reaches nothing.
		entry.onLicenseStateChanged(false);
		Run(entry, "goToggle");
		Assert.Empty(Take(device.Calls));
	}

	[Fact]
	public void Entry_TimedTransition_EndsInTheStateItMovedTo()
	{
		// A plain cover with hasTransition and transitionClose 50, and with no override, so the
		// base class moves the state itself.
		var device = new SOLNOTECCoverDevice { ID = "door1", Name = "Door", Category = SOLNOTECCoverCat.door, hasTransition = true, transitionClose = 50 };
		var entry = Paired<CPLLCSDKPairedEntry>("CPLLCSDKPairedEntry", device);
		// hasMultiState is cleared before Apply so that it is in place when the configuration is
		// applied.
		entry.Settings.hasMultiState = false;
		Apply(entry);

		// Closing shows right after goClose with no Update call. Once the device stops moving,
		// both the device and the entry end in closed.
		Run(entry, "goClose");
		Assert.Equal(EntryState.Closing, Prop<EntryState>(entry, "entryState"));
		WaitFor(() => !device.isMoving);
		Assert.Equal(SOLNOTECMoveState.closed, device.state);
		Assert.Equal(EntryState.Closed, Prop<EntryState>(entry, "entryState"));
	}

	[Fact]
	public void Lock_LockAndUnlockReachTheLock_ItsStateIsPolledBack()
	{
		var device = new Lock { ID = "lock1", Name = "Lock" };
		var paired = Paired<CPLLCSDKPairedLock>("CPLLCSDKPairedLock", device);
		Apply(paired);
		Managed("lock1", DeviceUxCategory.Lock);

		// lock returns LockErrorCode.None.
		Assert.Equal(LockErrorCode.None, Run(paired, "lock"));
		// No Update is called here, so lockState reaching Locked, and later Unlocked after isOn
		// goes false, shows that the state is polled from the device.
		WaitFor(() => Prop<LockState>(paired, "lockState") == LockState.Locked);
		Assert.Equal(LockState.Locked, Prop<LockState>(paired, "lockState"));
		device.isOn = false;
		WaitFor(() => Prop<LockState>(paired, "lockState") == LockState.Unlocked);
		Assert.Equal(LockState.Unlocked, Prop<LockState>(paired, "lockState"));
		Run(paired, "unlock");
		Assert.Equal(new[] { "lock", "unlock" }, Take(device.Calls));

		// Once unlicensed, an explicit Update no longer refreshes lockState, and it stays
		// Unlocked.
		paired.onLicenseStateChanged(false);
		device.isOn = true;
		paired.Update();
		Assert.Equal(LockState.Unlocked, Prop<LockState>(paired, "lockState"));
	}

	[Theory]
	[InlineData(true, SOLNOTECMoveState.closing, false, LockState.Locking)]
	[InlineData(false, SOLNOTECMoveState.opening, false, LockState.Unlocking)]
	[InlineData(true, SOLNOTECMoveState.closed, true, LockState.Jammed)]
	public void Lock_States(bool isOn, SOLNOTECMoveState state, bool jammed, LockState expected)
	{
		var device = new Lock { ID = "lock-" + expected, Name = "Lock" };
		var paired = Paired<CPLLCSDKPairedLock>("CPLLCSDKPairedLock", device);
		Apply(paired);
		device.isOn = isOn;
		device.state = state;
		device.isJammed = jammed;
		paired.Update();
		Assert.Equal(expected, Prop<LockState>(paired, "lockState"));
	}

	[Fact]
	public void FirePlace_FlameFanAndPowerReachTheFireplace_DeviceValuesReachTheControls()
	{
		// Flame range up to 5 and fan range up to 3, both in steps of 1, so flame 3 and fan speed
		// 2 pass through unchanged.
		var device = new Fire { ID = "fire1", Name = "Fire", hasSetFlame = true, hasFan = true, hasSetFan = true };
		device.flame.max = 5;
		device.flame.step = 1;
		device.fanSpeed.max = 3;
		device.fanSpeed.step = 1;
		var fire = Paired<CPLLCSDKPairedFirePlace>("CPLLCSDKPairedFirePlace", device);
		Apply(fire);
		Managed("fire1", DeviceUxCategory.Fireplace);

		// Both labels are compared at once as a tuple: p31 reads On and p40 reads Oscillate.
		Assert.Equal(("On", "Oscillate"), (Prop<string>(fire, "solnotecSDKextensionUI_Button_id_p31Label"), Prop<string>(fire, "solnotecSDKextensionUI_Button_id_p40Label")));
		// In order: p31 reaches setOn, the p35N setter reaches setFlame, p40 reaches setFanOn, the
		// p45N setter reaches setFanSpeed, and p32 reaches setOff.
		Run(fire, "solnotecSDKextensionUI_Button_id_p31");
		Run(fire, "setSGNS_id_p35N", ("value", 3L));
		Run(fire, "solnotecSDKextensionUI_Button_id_p40");
		Run(fire, "setSGNS_id_p45N", ("value", 2L));
		Run(fire, "solnotecSDKextensionUI_Button_id_p32");
		Assert.Equal(new[] { "on", "flame 3", "fanOn", "fanSpeed 2", "off" }, Take(device.Calls));

		// A device flame of 4 reaches SGNS_id_p35N as a long after Update.
		device.flame.value = 4;
		fire.Update();
		Assert.Equal(4L, Prop<long>(fire, "SGNS_id_p35N"));
	}

	[Fact]
	public void Hvac_SetPointAndModeReachTheThermostat_ItsTemperatureReachesTheUi()
	{
		var device = new Hvac { ID = "hvac1", Name = "HVAC", hasThermostat = true, hasModes = true, hasCurrentTemp = true };
		// Each mode is mapped to itself, so "Cool" passes to changeMode unchanged.
		foreach (string mode in new[] { "Heat", "Cool", "Auto", "Off" }) device.modes[mode] = mode;
		device.heat.min = 50; device.heat.max = 80; device.heat.step = 1;
		device.cool.min = 60; device.cool.max = 90; device.cool.step = 1;
		var hvac = Paired<CPLLCSDKPairedHVAC>("CPLLCSDKPairedHVAC", device);
		Apply(hvac);
		Managed("hvac1", DeviceUxCategory.Hvac);

		// The heat setpoint action passes 68 to setHeatTemp, and the DD_id_p101N setter passes
		// "Cool" to changeMode.
		Run(hvac, "setThermo.heatSetpoint", ("value", 68L));
		Run(hvac, "setDD_id_p101N", ("value", "Cool"));
		Assert.Equal(new[] { "heat 68", "mode Cool" }, Take(device.Calls));

		// The device's current temperature shows as a long in thermo.currentTemp after Update.
		device.currentTemp = 71;
		hvac.Update();
		Assert.Equal(71L, Prop<long>(hvac, "thermo.currentTemp"));
	}

	[Fact]
	public void Hvac_SetPointRanges_KeepHeatBelowCoolWithTwoSetPoints()
	{
		var device = new Hvac { ID = "hvac2", Name = "HVAC", hasThermostat = true, hasModes = true };
		foreach (string mode in new[] { "Heat", "Cool" }) device.modes[mode] = mode;
		device.heat.min = 60; device.heat.max = 90; device.heat.step = 1;
		device.cool.min = 60; device.cool.max = 90; device.cool.step = 1;
		var hvac = Paired<CPLLCSDKPairedHVAC>("CPLLCSDKPairedHVAC", device);

		// Both ranges are 60..90 in steps of 1. One bound stops a step below cool's top (90 - 1 =
		// 89), and the other starts a step above heat's bottom (60 + 1 = 61), so the two setpoints
		// cannot meet.
		Assert.Equal("60..89 step 1", Range(Prop<DriverEntityValueRange>(hvac, "thermo.outdoorBounds")));
		Assert.Equal("61..90 step 1", Range(Prop<DriverEntityValueRange>(hvac, "thermo.indoorBounds")));
	}

	/// <summary>
	/// Formats a range as "min..max step size" for the asserts above.
	/// </summary>
	static string Range(DriverEntityValueRange range) { return range.Minimum + ".." + range.Maximum + " step " + range.StepSize; }

	// the thermostat's relay outputs: the "all the relays" actions switch every relay, whichever output is named; the single one turns off the rest
	[Fact]
	public void Hvac_RelayActionsSwitchAllTheRelaysOrOnlyTheNamedOne()
	{
		// pump is relay index 0 and blower index 1, as set with setRelays below.
		var pump = new Relay { ID = "pump2", Name = "Pump" };
		var blower = new Relay { ID = "blower2", Name = "Blower" };
		var device = new Hvac { ID = "hvac3", Name = "HVAC", hasThermostat = true };
		var host = platform.Pair(new Host(platform, device, h =>
		{
			// hasActions is set inside the callback, so it is in place before the HVAC logic is
			// built.
			h.Settings.hasActions = true;
			var hvac = new CPLLCSDKDeviceHVAC(h, device);
			hvac.setRelays(new[] { pump, blower });
			return hvac;
		}), device);
		Apply(host);

		// RelaysOn and RelaysOnOff each turn on both relays, whatever output is named.
		Run(host, "RelaysOn", ("Output", "Output 1"));
		Assert.Equal(new[] { "on" }, Take(pump.Calls));
		Assert.Equal(new[] { "on" }, Take(blower.Calls));
		Run(host, "RelaysOnOff", ("Output", "Output 2"));
		Assert.Equal(new[] { "on" }, Take(pump.Calls));
		Assert.Equal(new[] { "on" }, Take(blower.Calls));
		// RelaySingle with Output 2 turns on blower, the second relay, and turns pump off.
		Run(host, "RelaySingle", ("Output", "Output 2"), ("Duration", 60.0));
		Assert.Equal(new[] { "off" }, Take(pump.Calls));
		Assert.Equal(new[] { "on" }, Take(blower.Calls));
	}

	[Fact]
	public void ListRelays_OnOffToggleCycleReachTheNamedRelay()
	{
		var relay = new Relay { ID = "pump", Name = "Pump" };
		var device = new SOLNOTECBaseDevice { ID = "relays1", Name = "Relays" };
		// A list of 4 relays labelled "Relay". Relay 0 is assigned before Apply, and the first
		// slot's name "Pump" is what the actions match.
		var list = platform.Pair(new CPLLCSDKPairedListRelays(platform, device, "Relay", 4), device);
		list.setRelay(0, relay);
		Apply(list, ("sniprelay001", "Pump"), ("cycleSeconds", 1L));
		Managed("relays1", DeviceUxCategory.Other);

		string[] commands = { "On", "Off", "Toggle" };
		// The relay gets its calls asynchronously, so each command waits for its own call before
		// the next is sent. This keeps the order on, off, then on for a toggle from off.
		for (int i = 0; i < commands.Length; i++)
		{
			Run(list, "sniprelay" + commands[i], ("sniprelay", "Pump"));
			WaitFor(() => relay.Calls.Count > i);
		}
		Assert.Equal(new[] { "on", "off", "on" }, Take(relay.Calls));

		// Cycle turns the relay off and back on after cycleSeconds (1). The wait of up to 2 s
		// covers that, and the relay ends on.
		Run(list, "sniprelayCycle", ("sniprelay", "Pump"));
		WaitFor(() => relay.Calls.Count == 2);
		Assert.Equal(new[] { "off", "on" }, Take(relay.Calls));
		Assert.True(relay.isOn);
	}

	[Theory]
	[InlineData(SOLNOTECLogicType.And, false, true, "Open")]
	[InlineData(SOLNOTECLogicType.Or, true, true, "Open")]
	[InlineData(SOLNOTECLogicType.Xor, true, false, "Open,Close")]
	public void Logic_CombinesTheNamedSignals(SOLNOTECLogicType type, bool oneActive, bool bothActive, string raised)
	{
		CPLLCSDKDeviceLogic logic = null;
		var device = new SOLNOTECBaseDevice { ID = "logic-" + type, Name = "Logic" };
		// Three signals are built, but only the first two are given names.
		var host = platform.Pair(new Host(platform, device, h => logic = new CPLLCSDKDeviceLogic(h, h.Device, type, 3)), device);
		var events = new List<string>();
		host.onExtensionEvent += events.Add;
		Apply(host, ("EXPANSIONSIGNAL-1", "Door"), ("EXPANSIONSIGNAL-2", "Window"));

		// Trace per type. And is false after one signal and true after two. Or is true from the
		// first. Xor is true after one and false after two. The third signal changes none of these
		// results.
		logic.setSignal(0, true);
		Assert.Equal(oneActive, logic.Active);
		logic.setSignal(1, true);
		Assert.Equal(bothActive, logic.Active);
		logic.setSignal(2, true);
		Assert.Equal(bothActive, logic.Active);
		// An Open event is raised each time the result becomes true and a Close event each time it
		// drops, so Xor yields Open then Close.
		Assert.Equal(raised, string.Join(",", events));
	}

	[Fact]
	public void EventList_TriggersTheConfiguredEventsOfARange()
	{
		CPLLCSDKDeviceEventList list = null;
		var device = new SOLNOTECBaseDevice { ID = "events1", Name = "Events" };
		var host = platform.Pair(new Host(platform, device, h => list = new CPLLCSDKDeviceEventList(h, h.Device, 5)), device);
		var events = new List<string>();
		host.onExtensionEvent += events.Add;
		Apply(host, ("event1", "Doorbell"), ("event3", "Motion"));

		// "1-3,9" covers events 1, 2, 3 and 9. Only 1 and 3 are configured and fire, so the count
		// is 2. Last describes the last one fired, event 3.
		Assert.Equal(2, list.trigger("1-3,9"));
		Assert.Equal(new[] { "event1", "event3" }, events);
		Assert.Equal("Click 3 Motion", list.Last);

		// Without the licence, trigger fires nothing and returns 0.
		host.onLicenseStateChanged(false);
		Assert.Equal(0, list.trigger("1"));
	}

	[Fact]
	public void Interlock_OneSelectionAtATime()
	{
		CPLLCSDKDeviceListInterlock interlock = null;
		var device = new SOLNOTECListButtonsDevice { ID = "inputs1", Name = "Inputs" };
		var host = platform.Pair(new Host(platform, device, h => interlock = new CPLLCSDKDeviceListInterlock(h, (SOLNOTECListButtonsDevice)h.Device, "Source", 3)), device);
		var events = new List<string>();
		host.onExtensionEvent += events.Add;
		Apply(host, ("source01", "TV|tv"), ("source02", "Radio|radio"));

		// Pressing item 0 and then selecting "Radio" releases the first selection before pressing
		// the second. The events show 001 pressed, 001 unpressed, 002 pressed, and Current ends as
		// Radio.
		interlock.press(0);
		interlock.setMode("Radio");
		Assert.Equal("Radio", interlock.Current);
		Assert.Equal(new[] { "button001Pressed", "button001Unpressed", "button002Pressed" }, events);
	}
}
