/*
 * Tests the paired fan, light, button, button list, relay and sensor types through a small
 * platform subclass. The device subclasses log each call they receive in their Calls lists. Paired
 * creates the paired object by domain name, pairs it, listens for its events and applies every
 * configuration step as the host shows it. Run then fires actions by name as the host would, and
 * Changed pushes the device's own values back up, which Prop reads from the paired object's state.
 * xUnit makes a new instance per test and calls Dispose after it, so each test gets its own
 * platform and event list.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The paired fan, light, buttons and relay types: paired by a platform, configured, driven by the host, fed by the device.
	public class DeviceATests : System.IDisposable
	{
		// a platform as a driver writes one: it pairs what it found and hands on what its devices report
		class TestPlatform : CPLLCSDKPlatform
		{
			/// <summary>
			/// The platform is built over the system temp path with fresh resources, and the two
			/// strings are passed as the base takes them.
			/// </summary>
			public TestPlatform() : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), null, "DeviceATests", "devA") { }

			/// <summary>
			/// establishPairedDevice registers the paired object for the device under the paired
			/// object's own UxCategory. onEnd then runs, and Paired reads ManagedDevices right
			/// after this to check that category.
			/// </summary>
			public T Pair<T>(T paired, SOLNOTECBaseDevice device) where T : CPLLCSDKPlatformExtension
			{
				establishPairedDevice(paired, device, paired.UxCategory);
				onEnd();
				return paired;
			}

			/// <summary>
			/// onUpdate hands the device's current values to its paired object, as a device report
			/// would. Tests set fields on the device first and then call this before reading
			/// properties.
			/// </summary>
			public void Changed(SOLNOTECBaseDevice device) { onUpdate(device); }
		}

		/// <summary>
		/// Each override logs and then runs the base, so the fan's state still moves. The asserts
		/// show that the on/off toggle reaches setClose, logged as "on".
		/// </summary>
		class Fan : SOLNOTECFanDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setClose() { Calls.Add("on"); base.setClose(); }
			public override void setOpen() { Calls.Add("off"); base.setOpen(); }
			public override void setFanSpeed(long value) { Calls.Add("speed " + value); base.setFanSpeed(value); }
			public override void setFanDirection(bool reverse) { Calls.Add("reverse " + reverse); base.setFanDirection(reverse); }
		}

		class Light : SOLNOTECLightDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setOn() { Calls.Add("on"); base.setOn(); }
			public override void setOff() { Calls.Add("off"); base.setOff(); }
			public override void setI() { Calls.Add("level " + I); base.setI(); }
			public override void setCCTUp() { Calls.Add("cct up"); }
			public override void setCCTDown() { Calls.Add("cct down"); }
		}

		class Button : SOLNOTECButtonDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setPress() { Calls.Add("press"); base.setPress(); }
			public override void setRelease() { Calls.Add("release"); base.setRelease(); }
		}

		/// <summary>
		/// Logs the index and the values joined with "|", so "1 Den|fa-couch" means item 1 with
		/// label and icon.
		/// </summary>
		class Buttons : SOLNOTECListButtonsDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setPress(int index, string[] values) { Calls.Add(index + " " + string.Join("|", values)); }
		}

		class Relay : SOLNOTECRelayDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setClose() { Calls.Add("close"); base.setClose(); }
			public override void setOpen() { Calls.Add("open"); base.setOpen(); }
		}

		/// <summary>
		/// One platform per test instance; it is disposed in Dispose.
		/// </summary>
		readonly TestPlatform platform = new TestPlatform();
		/// <summary>
		/// Collects every event name the paired objects raise, once Paired has subscribed them.
		/// </summary>
		readonly List<string> events = new List<string>();

		// paired by the factory, listed among the managed devices with its category, each step applied as the host shows it
		T Paired<T>(T paired, SOLNOTECBaseDevice device, DeviceUxCategory category, params (string, string)[] set) where T : CPLLCSDKPlatformExtension
		{
			// The subscription is made before any step is applied, so events raised while
			// configuring are captured as well.
			platform.Pair(paired, device).onExtensionEvent += events.Add;
			// The managed entry's text holds "(Category:", which is how the listed category is
			// checked.
			Assert.Contains("(" + category + ":", platform.ManagedDevices[paired.ControllerId].ToString());
			// The as cast gives null when the paired object has no data-driven controller. The ??
			// then yields an empty step list, and configuration is skipped.
			var controller = paired.ConfigurationController as DataDrivenConfigurationController;
			foreach (ConfigurationStepDefinition step in controller?.Definition.Steps ?? new List<ConfigurationStepDefinition>())
			{
				var values = new Dictionary<string, DriverEntityValue?>();
				// Only the items of the current step get values. Boolean items are true only for
				// the shown value "ON". Integer items go through long.Parse, which throws on an
				// empty or non-numeric value. Anything else is sent as its string, with null
				// becoming "".
				foreach (ConfigurationItemDefinition item in controller.Definition.Items.Where(i => step.Items.Contains(i.Id)))
					values[item.Id] = item.ValueType == "Boolean" ? new DriverEntityValue(item.CurrentValue == "ON")
						: item.ValueType == "integer" ? new DriverEntityValue(long.Parse(item.CurrentValue)) : new DriverEntityValue(item.CurrentValue ?? string.Empty);
				// Given values replace the shown ones by id and are always sent as strings, for
				// example ("false01", "Kitchen|fa-utensils").
				foreach ((string id, string value) in set) values[id] = new DriverEntityValue(value);
				// A null result means the step raised no configuration errors.
				Assert.Null(controller.ApplyConfiguration(step.StepId, values));
			}
			return paired;
		}

		T Paired<T>(string domain, SOLNOTECBaseDevice device, DeviceUxCategory category, params (string, string)[] set) where T : CPLLCSDKPlatformExtension
		{
			// The domain string selects the paired type the factory builds. The cast throws if
			// that type is not T.
			return Paired((T)PlatformPair.CreatePairedObject(domain, platform, device, false), device, category, set);
		}

		public void Dispose() { platform.Dispose(); }

		static void Run(CPLLCSDKExtensionBase paired, string action, params (string, object)[] args)
		{
			// Arguments become a name-to-value dictionary. An unknown action name throws
			// KeyNotFoundException, and a repeated argument name throws in ToDictionary.
			paired.Actions[action].Execute(args.ToDictionary(a => a.Item1, a => new DriverEntityValue(a.Item2)));
		}

		/// <summary>
		/// Reads from a GetState snapshot, so a value shows only after the paired object has
		/// applied it.
		/// </summary>
		static T Prop<T>(CPLLCSDKExtensionBase paired, string name) { return paired.GetState().PropertyValues[name].GetValue<T>(); }

		/// <summary>
		/// Returns the logged calls and clears the list, so each assert sees only what happened
		/// since the last Take.
		/// </summary>
		static string[] Take(List<string> calls) { var taken = calls.ToArray(); calls.Clear(); return taken; }

		[Fact]
		public void Fan_OnSpeedAndDirectionReachTheFan_ItsStateReachesTheControls()
		{
			// The speed range 1..6 in steps of 1 lets speed 3 pass through unchanged to
			// setFanSpeed.
			var fan = new Fan { ID = "fan1", Name = "Fan", hasSetSpeed = true, hasDirection = true };
			fan.speed.min = 1; fan.speed.max = 6; fan.speed.step = 1;
			var paired = Paired<CPLLCSDKPairedFan>("CPLLCSDKPairedFan", fan, DeviceUxCategory.Fan);

			// Starting from off, the toggle reaches setClose ("on"), and the speed action passes
			// its Speed argument on.
			Run(paired, "CriSecureFan-TOGGLE");
			Run(paired, "SGNS_id_p40", ("Speed", 3L));
			Assert.Equal(new[] { "on", "speed 3" }, Take(fan.Calls));

			// A device-side speed of 5 reaches the SGNS_id_p40N property only once Changed has
			// pushed it.
			fan.speed.value = 5;
			platform.Changed(fan);
			Assert.Equal(5L, Prop<long>(paired, "SGNS_id_p40N"));

			// settings that mark the driver as no real device: the controls leave the fan alone
			paired.Settings.isDevice = false;
			// With isDevice false, both actions are still accepted, but the fan logs nothing.
			Run(paired, "CriSecureFan-TOGGLE");
			Run(paired, "SGNS_id_p40", ("Speed", 2L));
			Assert.Empty(fan.Calls);
		}

		// the direction switch is on while the fan turns in reverse: its labels follow isReverse
		[Fact]
		public void Fan_DirectionSwitchNamesTheDirectionTheFanTurns()
		{
			var fan = new Fan { ID = "fan2", Name = "Fan", hasDirection = true };
			var paired = Paired<CPLLCSDKPairedFan>("CPLLCSDKPairedFan", fan, DeviceUxCategory.Fan);

			// The set-on action of the direction switch is the one labelled Direction Reverse.
			Assert.Equal("Direction Reverse", paired.Actions["Toggle Switch_id_p45 Set On"].Friendly);
			// It reaches setFanDirection(true), and the switch's secondary text then reads
			// Reverse.
			Run(paired, "Toggle Switch_id_p45 Set On");
			Assert.Equal(new[] { "reverse True" }, Take(fan.Calls));
			Assert.Equal("Reverse", Prop<string>(paired, "Toggle Switch_id_p45Secondary"));

			// A device report of forward turning flips that text back to Forward.
			fan.isReverse = false;
			platform.Changed(fan);
			Assert.Equal("Forward", Prop<string>(paired, "Toggle Switch_id_p45Secondary"));
		}

		[Fact]
		public void Light_OnAndLevelReachTheLight_ItsLevelReachesTheStatus()
		{
			var light = new Light { ID = "light1", Name = "Light", isDimmable = true };
			var paired = Paired<CPLLCSDKPairedLight>("CPLLCSDKPairedLight", light, DeviceUxCategory.Light);

			Run(paired, "ON");
			Run(paired, "TUNE_UP", ("level", 0.5));
			Assert.Equal(new[] { "on", "level 0.5" }, Take(light.Calls));

			// A device level of 0.8 shows as ATTR_TUNE, and a non-zero level also shows STATUS_ON
			// as true.
			light.I = 0.8;
			platform.Changed(light);
			Assert.Equal(0.8, Prop<double>(paired, "ATTR_TUNE"));
			Assert.True(Prop<bool>(paired, "STATUS_ON"));

			// held "raise" on a light that does not ramp by itself: steps every 250 ms up to full, stops on release even if held twice
			Run(paired, "TUNE_UP", ("level", 0.5));
			// The 700 ms wait spans more than two 250 ms periods, so any ramp step still running
			// after Finish would show up as an extra "level" call. Only the TUNE_UP call is
			// expected.
			Run(paired, "RUNUPDOWN", ("commandFunction", "Held"));
			Run(paired, "RUNUPDOWN", ("commandFunction", "Held"));
			Run(paired, "RUNUPDOWN", ("commandFunction", "Finish"));
			System.Threading.Thread.Sleep(700);
			Assert.Equal(new[] { "level 0.5" }, Take(light.Calls));

			// Starting at 0.995, one step reaches full. The expected list shows that the step
			// lands on exactly 1 and goes no further before Finish.
			Run(paired, "TUNE_UP", ("level", 0.995));
			Run(paired, "RUNUPDOWN", ("commandFunction", "Held"));
			// The wait gives up after 5 s. If "level 1" never comes, the next assert fails.
			System.Threading.SpinWait.SpinUntil(() => light.Calls.Contains("level 1"), 5000);
			Run(paired, "RUNUPDOWN", ("commandFunction", "Finish"));
			Assert.Equal(new[] { "level 0.995", "level 1" }, Take(light.Calls));
		}

		// held "lower" runs the device's own temperature ramp down, held "raise" up
		[Fact]
		public void Light_ColourTemperatureLowerRampsDown()
		{
			// With hasCCTRamp set, the light's own ramp is used. The overrides here only log it.
			var light = new Light { ID = "light2", Name = "Light", isDimmable = true, isCCT = true, hasCCTRamp = true };
			light.cct.min = 2700; light.cct.max = 6500; light.cct.step = 100;
			var paired = Paired<CPLLCSDKPairedLight>("CPLLCSDKPairedLight", light, DeviceUxCategory.Light);

			// As the log shows, RUNTEMPDOWNUP reaches setCCTDown and RUNTEMPUPDOWN reaches
			// setCCTUp.
			Run(paired, "RUNTEMPDOWNUP", ("commandFunction", "Held"));
			Run(paired, "RUNTEMPUPDOWN", ("commandFunction", "Held"));
			Assert.Equal(new[] { "cct down", "cct up" }, Take(light.Calls));
		}

		// availability goes to ATTR_AVAIL and leaves the licence alone; the licence going stops the commands
		[Fact]
		public void Light_AvailabilityAndLicenceAreKeptApart()
		{
			var light = new Light { ID = "light3", Name = "Light", isDimmable = true };
			var paired = Paired<CPLLCSDKPairedLight>("CPLLCSDKPairedLight", light, DeviceUxCategory.Light);

			// An unavailable device sets ATTR_AVAIL false while ATTR_LICENSED stays true.
			light.isAvailable = false;
			platform.Changed(light);
			Assert.False(Prop<bool>(paired, "ATTR_AVAIL"));
			Assert.True(Prop<bool>(paired, "ATTR_LICENSED"));

			// Once the licence is reported gone, ATTR_LICENSED turns false and ON no longer
			// reaches setOn.
			paired.onLicenseStateChanged(false);
			Assert.False(Prop<bool>(paired, "ATTR_LICENSED"));
			Run(paired, "ON");
			Assert.Empty(light.Calls);
		}

		[Fact]
		public void Button_PressReachesTheButton_ATriggerRaisesItsEvent()
		{
			// The button's page shows as a sensor.
			var button = new Button { ID = "button1", Name = "Button" };
			var paired = Paired<CPLLCSDKPairedButton>("CPLLCSDKPairedButton", button, DeviceUxCategory.Sensor);

			// Occurred reaches the button as a press followed by a release, and raises the p30
			// button event.
			Run(paired, "Occurred");
			Assert.Equal(new[] { "press", "release" }, Take(button.Calls));
			Assert.Equal(new[] { "solnotecSDKextensionUI_Button_id_p30" }, Take(events));

			// Trigger raises the same event name from the code side.
			paired.Trigger("user");
			Assert.Equal(new[] { "solnotecSDKextensionUI_Button_id_p30" }, Take(events));
		}

		[Fact]
		public void ButtonList_ItemPressReachesTheList_ASelectionReachesTheLabel()
		{
			var list = new Buttons { ID = "list1", Name = "Rooms" };
			// The two list items are configured as "label|icon" strings.
			var paired = Paired<CPLLCSDKPairedButtonList>("CPLLCSDKPairedButtonList", list, DeviceUxCategory.Other, ("false01", "Kitchen|fa-utensils"), ("false02", "Den|fa-couch"));

			// selectFalse finds "Den" as item 1. The button list receives that index together with
			// the label and icon, and FBlack shows the label.
			Run(paired, "selectFalse", ("false", "Den"));
			Assert.Equal(new[] { "1 Den|fa-couch" }, Take(list.Calls));
			Assert.Equal("Den", Prop<string>(paired, "FBlack"));

			// press(0) from the code side shows item 0's label in FBlack and its icon in Icon.
			paired.press(0);
			Assert.Equal("Kitchen", Prop<string>(paired, "FBlack"));
			Assert.Equal("fa-utensils", Prop<string>(paired, "Icon"));
		}

		// the relay types: the close (p101) and open (p102) buttons drive the relay; its state enables the other button
		[Theory]
		[InlineData("CPLLCSDKPairedSwitch", DeviceUxCategory.Outlet, "lightbulb_outline")]
		[InlineData("CPLLCSDKPairedOutlet", DeviceUxCategory.Outlet, "lightbulb_outline")]
		[InlineData("CPLLCSDKPairedInputBoolean", DeviceUxCategory.Sensor, "add")]
		public void Relay_CloseOpenReachTheRelay_ItsStateReachesTheButtons(string domain, DeviceUxCategory category, string onIcon)
		{
			// Using the domain as the ID keeps each theory case's device distinct on the platform.
			var relay = new Relay { ID = domain, Name = "Relay" };
			var paired = Paired<CPLLCSDKPlatformExtension>(domain, relay, category);

			// The icon of the close button differs by type, as the InlineData rows set it.
			Assert.Equal(onIcon, Prop<string>(paired, "solnotecSDKextensionUI_Button_id_p101Icon"));   // the button that closes (turns on) shows On
			// p101 reaches setClose and p102 reaches setOpen.
			Run(paired, "solnotecSDKextensionUI_Button_id_p101");
			Run(paired, "solnotecSDKextensionUI_Button_id_p102");
			Assert.Equal(new[] { "close", "open" }, Take(relay.Calls));

			// Once the relay is on, p101 (close) is disabled and p102 (open) is enabled, and the
			// tile icon matches p101's.
			relay.isOn = true;
			platform.Changed(relay);
			Assert.False(Prop<bool>(paired, "solnotecSDKextensionUI_Button_id_p101Enable"));
			Assert.True(Prop<bool>(paired, "solnotecSDKextensionUI_Button_id_p102Enable"));
			Assert.Equal(onIcon, Prop<string>(paired, "ButtonState"));                                 // the tile follows the device
		}

		// the sensor types show the state the device reports; a press on their page does not drive the device
		[Theory]
		[InlineData("CPLLCSDKPairedPerson", "person_outline")]
		[InlineData("CPLLCSDKPairedZone", "sensor_door")]
		[InlineData("", "stream")]
		public void Sensor_ItsStateReachesTheButtons_APressLeavesTheDevice(string domain, string closedIcon)
		{
			// The empty domain case builds the binary sensor directly with "Wet" and "Dry" and
			// configures no items.
			var relay = new Relay { ID = "sensor" + domain, Name = "Sensor" };
			var paired = domain == string.Empty
				? Paired(new CPLLCSDKPairedBinarySensor(platform, relay, false, "Wet", "Dry"), relay, DeviceUxCategory.Sensor)
				: Paired<CPLLCSDKPlatformExtension>(domain, relay, DeviceUxCategory.Sensor);

			// A device that is on disables p101, and the tile shows the icon for closed for each
			// sensor type.
			relay.isOn = true;
			platform.Changed(relay);
			Assert.False(Prop<bool>(paired, "solnotecSDKextensionUI_Button_id_p101Enable"));
			Assert.Equal(closedIcon, Prop<string>(paired, "ButtonState"));

			// A press on p102 is taken, yet the relay logs no call.
			Run(paired, "solnotecSDKextensionUI_Button_id_p102");
			Assert.Empty(relay.Calls);
		}

		// the platform's licence going: the paired device takes no command and shows no device change
		[Fact]
		public void Relay_FollowsThePlatformLicence()
		{
			var relay = new Relay { ID = "outlet2", Name = "Outlet" };
			var paired = Paired<CPLLCSDKPairedOutlet>("CPLLCSDKPairedOutlet", relay, DeviceUxCategory.Outlet);

			// The LicenseKey comes from the platform's non-public parameterless license method,
			// reached by reflection.
			LicenseKey license = (LicenseKey)typeof(CPLLCSDKPlatform).GetMethod("license", BindingFlags.Instance | BindingFlags.NonPublic, System.Type.EmptyTypes).Invoke(platform, null);
			// Clearing isLicensed and calling onLicensed passes the loss on to the paired outlet's
			// isLicensed property.
			license.isLicensed = false;
			license.onLicensed();
			Assert.False(Prop<bool>(paired, "isLicensed"));

			// The toggle is refused.
			Run(paired, "toggle-TOGGLE");
			Assert.Empty(relay.Calls);
			// Had this change been shown, p101 would turn disabled, as in the relay test, so
			// staying enabled shows the device change was dropped.
			relay.isOn = true;
			platform.Changed(relay);
			Assert.True(Prop<bool>(paired, "solnotecSDKextensionUI_Button_id_p101Enable"));
		}
	}
}
