/*
 * Each UI control is driven through a small host entity. The control is built against the host and
 * linked, and its configuration items are added and applied. Then its attributes, properties,
 * actions, events and UI are set up in a fixed order. Callbacks meant for the device
 * (onValueChanged, onCommand, onStateChanged) are captured into locals, so a test can check what
 * the control sends out. Feedback calls such as setFeedback, setValue, setState, setMode and
 * updateUI are made directly, to check what the host then shows. The names of raised events gather
 * in the host's list, so tests can check both names and order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
	// UI controls (relay, sliders, lists, keypad, thermostat/HVAC, screen pages), created the way the device logic creates them:
	// a value the host sets reaches the device, the device's state reaches the host.
	public class UIATests
	{
		// the paired entity the controls live on, as the host sees it
		private sealed class Host : CPLLCSDKExtensionBase
		{
			/// <summary>
			/// Every extension event name, in the order raised; a new host starts with it empty,
			/// which the interlock test relies on since it compares the whole sequence.
			/// </summary>
			public readonly List<string> raised = new List<string>();

			public Host() : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), "uiA")
			{
				// Base and Entity both point at this host, so the one object plays both roles the
				// controls are created against.
				Base = this;
				Entity = this;
				// The host starts licensed and enabled; the screen test checks that the disable
				// action turns isEnabled off.
				isLicensed = true;
				isEnabled = true;
				// Each raised event name is appended to raised.
				onExtensionEvent += raised.Add;
			}

			// the configuration step: the controls add their items, the host applies its values
			public void Configure(Action establish, params (string id, object value)[] values)
			{
				// Items the controls add between beginExtension and endExtension are registered
				// with ApplyConfigurationItems as their handler; only then are the given values
				// applied under "SDK", keyed by item ID, each wrapped as a nullable
				// DriverEntityValue (a repeated ID would make ToDictionary throw).
				beginExtension();
				establish();
				endExtension(ApplyConfigurationItems);
				ConfigurationController.ApplyConfiguration("SDK", values.ToDictionary(v => v.id, v => (DriverEntityValue?) new DriverEntityValue(v.value)));
			}

			public void Run(string action, string parameter = null, object value = null)
			{
				var args = new Dictionary<string, DriverEntityValue>();
				// With no parameter the action runs with an empty argument dictionary; otherwise
				// the single value is passed under the parameter name.
				if (parameter != null) args[parameter] = new DriverEntityValue(value);
				Actions[action].Execute(args);
			}

			public T Shown<T>(string property)
			{
				// Reads the property from the entity's current state and converts it to T.
				return GetState().PropertyValues[property].GetValue<T>();
			}
		}

		private static void Establish(CPLLCSDKExtensionUIBase ui)
		{
			// Attributes are retrieved first so the applied configuration values are in place
			// before properties, actions and events are set up; the UI is initialized last.
			ui.retrieveAttributes();
			ui.establishProperties();
			ui.establishActions();
			ui.establishEvents();
			ui.initializeUI();
		}

		[Fact]
		public void RelayTakesThePressedButtonToItsDeviceAndShowsTheDeviceStateOnItsButtons()
		{
			// The IDs end in p40 and p41: the base ID 40 given to the relay and the one after it.
			const string onButton = "solnotecSDKextensionUI_Button_id_p40", offButton = "solnotecSDKextensionUI_Button_id_p41";
			var host = new Host();
			var relay = new CPLLCSDKExtensionUIRelay(host, new SOLNOTECRelayDevice(), new CPLLCSDKDeviceSettings { coverType = "Fan", promptFields = true },
				40, new CPLLCSDKUIXButton { text = "On", active = true }, new CPLLCSDKUIXButton { text = "Off", active = true });
			bool? toDevice = null;
			relay.onValueChanged = b => toDevice = b;
			relay.Link();
			// The item ID starts with the cover type "Fan" from the settings; its value replaces
			// the On button's label.
			host.Configure(relay.establishAttributes, ("Fan-ON-TEXT", "Run"));
			Establish(relay);
			Assert.Equal("Run", host.Shown<string>(onButton + "Label"));      // configuration item applied

			// Pressing On sends true to the device, raises the button's ID and disables On, since
			// that state is now shown.
			host.Run(onButton);
			Assert.True(toDevice);
			Assert.Contains(onButton, host.raised);
			Assert.False(host.Shown<bool>(onButton + "Enable"));

			// Feedback alone flips the buttons: On is enabled again, Off is disabled and Off's ID
			// is raised.
			relay.setFeedback(false);                                           // the device went off
			Assert.True(host.Shown<bool>(onButton + "Enable"));
			Assert.False(host.Shown<bool>(offButton + "Enable"));
			Assert.Contains(offButton, host.raised);
		}

		[Fact]
		public void SliderTakesTheHostLevelToItsDeviceAndShowsTheDeviceLevel()
		{
			var host = new Host();
			var slider = new CPLLCSDKExtensionUISlider<long>(host, "Speed", 40, string.Empty) { useSegmented = true, useGroup = false };
			// Values from 1 to 6 in steps of 1; the 3 and 5 used below lie inside.
			slider.setRange(1, 6, 1);
			long toDevice = 0;
			slider.onValueChanged = v => toDevice = v;
			slider.Link();
			// The slider starts at 1.
			host.Configure(() => slider.establishAttributes(1L));
			Establish(slider);

			// setCommand(prValue) gives the name of the action that sets the value; the host's 3
			// reaches the device callback and is also shown.
			host.Run(CPLLCSDKExtensionUIBase.setCommand(slider.prValue), "value", 3L);
			Assert.Equal(3, toDevice);
			Assert.Equal(3, host.Shown<long>(slider.prValue));

			// A level coming from the device is shown without any host action.
			slider.setValue(5);
			Assert.Equal(5, host.Shown<long>(slider.prValue));
		}

		[Fact]
		public void RelayListSendsTheNamedRelaysCommandAndShowsItsState()
		{
			const string firstStatus = "solnotecSDKextensionUI_Button_id_p100Status-Text";
			var host = new Host();
			var list = new CPLLCSDKExtensionUIListRelays(host, "Relays", 100, "Relay", 4);
			(int index, string command) toDevice = (-1, null);
			list.onCommand = (i, c) => toDevice = (i, c);
			list.Link();
			// Only relay 002 is given a name, and Count is 1 afterwards: only named relays are
			// listed.
			host.Configure(list.establishAttributes, ("sniprelay002", "Pump"));
			Establish(list);
			Assert.Equal(1, list.Count);

			// The command is addressed by name: "Pump" resolves to index 1, and cmdOff reaches the
			// device as "off".
			host.Run(list.caCommand(CPLLCSDKExtensionUIListRelays.cmdOff), "sniprelay", "Pump");
			Assert.Equal((1, "off"), toDevice);

			// Going from false to true raises "relay002On", so index 1 is relay 002.
			list.setState(1, false);
			list.setState(1, true);
			Assert.Equal("On", host.Shown<string>(firstStatus));               // the named relay is the first item shown
			Assert.Contains("relay002On", host.raised);
		}

		[Fact]
		public void InterlockListRaisesTheSelectedAndUnselectedEvents()
		{
			var host = new Host();
			var list = new CPLLCSDKExtensionUIListInterlock(host, "Scenes", 100, "Scene", 3);
			string toDevice = null;
			list.onValueChanged = s => toDevice = s;
			list.Link();
			// Each button's text holds a name and a part after the bar; only the name reaches the
			// device, as "Morning" shows below.
			host.Configure(list.establishAttributes, (list.ioText(0), "Morning|img-001"), (list.ioText(1), "Night|img-002"));
			Establish(list);

			host.Run("solnotecSDKextensionUI_Button_id_p100");                   // the first button pressed on the page
			Assert.Equal("Morning", toDevice);
			list.setMode("Night");                                              // the device changed mode
			Assert.Equal("Night", list.Current);
			// Selecting Night raises the old button's Unpressed before the new one's Pressed.
			Assert.Equal(new[] { "button001Pressed", "button001Unpressed", "button002Pressed" }, host.raised);
		}

		[Fact]
		public void SignalListRaisesTheNamedSignalForItsDeviceAndShowsItsState()
		{
			const string firstSignal = "solnotecSDKextensionUI_Button_id_p100";
			var host = new Host();
			var signals = new CPLLCSDKExtensionUISignalList(host, "Logic", 100, 3);
			(int index, bool state) toDevice = (-1, false);
			signals.onStateChanged = (i, b) => toDevice = (i, b);
			signals.Link();
			// The first signal (index 0) is named "Door".
			host.Configure(signals.establishAttributes, ("EXPANSIONSIGNAL-1", "Door"));
			Establish(signals);

			// Raising by name sends (0, true) and shows the active text and icon on the first
			// signal.
			host.Run(CPLLCSDKExtensionUISignalList.caRaise, CPLLCSDKExtensionUISignalList.cpSignal, "Door");
			Assert.Equal((0, true), toDevice);
			Assert.Equal(CPLLCSDKExtensionUISignal.ftactive, host.Shown<string>(firstSignal + "Status-Text"));
			Assert.Equal(CPLLCSDKExtensionUISignal.iconActive, host.Shown<string>(firstSignal + "Status-Icon"));
		}

		[Fact]
		public void KeypadBuildsTheKeyedValueForItsDeviceAndShowsItsFunctionKeys()
		{
			var host = new Host();
			var keypad = new CPLLCSDKExtensionUIKeypad(host, "PinCodeKeypad", 30, "Pin Code Keypad", null);
			var values = new List<string>();
			keypad.onValueChanged = values.Add;
			keypad.Link();
			Establish(keypad);

			// Each key is passed as a one-item list; the value builds up as "1", then "12", and
			// key 11 drops the last digit, leaving "1".
			foreach (var key in new[] { "1", "2", "11" }) host.Run(keypad.caCommand, "action_parameters", new List<string> { key });
			Assert.Equal(new[] { "1", "12", "1" }, values);                     // 11 is the back key

			// Function key 1 is shown with the keypad's label; function key 2 is not.
			Assert.True(host.Shown<bool>(keypad.prFunction1));
			Assert.Equal("Pin Code Keypad", host.Shown<string>(keypad.prFunctionLabel1));
			Assert.False(host.Shown<bool>(keypad.prFunction2));
		}

		[Fact]
		public void HvacTakesTheHostSetpointAndModeToItsDeviceAndShowsTheDeviceState()
		{
			var host = new Host();
			var device = new CPLLCHVACDevice { hasThermostat = true, hasModes = true, hasCurrentTemp = true, currentMode = "heat", currentTemp = 70 };
			foreach (var mode in new[] { "off", "heat", "cool" }) device.modes[mode] = mode;
			// Each setpoint range runs from 50 to 90 in steps of 1 and starts at 68, so 72 is
			// accepted.
			foreach (var range in new[] { device.heat, device.cool, device.auto }) { range.min = 50; range.max = 90; range.step = 1; range.value = 68; }
			var hvac = new CPLLCSDKExtensionUIHVAC(host, device, new CPLLCSDKDeviceSettings { coverType = "HVAC", isDevice = true }, 100, false);
			hvac.Link();
			host.Configure(hvac.establishAttributes);
			Establish(hvac);

			// The heat setpoint action writes straight into device.heat.value.
			host.Run("setThermo.heatSetpoint", "value", 72L);
			Assert.Equal(72, device.heat.value);
			// The mode list sits at ID 101, one after the HVAC's base 100; choosing "cool" sets
			// the device mode and the shown state becomes "Cooling".
			host.Run("setDD_id_p101N", "value", "cool");
			Assert.Equal("cool", device.currentMode);
			Assert.Equal("Cooling", host.Shown<string>("thermo.currentState"));

			device.currentMode = "heat";
			device.currentTemp = 71;
			// Both calls come before the assertions: device values are read first, then the UI
			// shows 71 and "Heating".
			hvac.updateDeviceValues();
			hvac.updateUI();
			Assert.Equal(71, host.Shown<long>("thermo.currentTemp"));
			Assert.Equal("Heating", host.Shown<string>("thermo.currentState"));

			hvac.updateUI(false, false);                                        // hidden and disabled: the mode list follows
			Assert.False(host.Shown<bool>("DD_id_p101Visible"));
			Assert.False(host.Shown<bool>("DD_id_p101Enable"));

			// every part on: an element placed after the HVAC's IDs leaves its lists alone
			var full = new CPLLCHVACDevice { hasThermostat = true, hasHumidity = true, hasModes = true, hasFan = true, hasSwing = true, hasSmart = true, hasSync = true };
			foreach (var range in new[] { full.heat, full.cool, full.auto }) { range.min = 50; range.max = 90; range.step = 1; range.value = 68; }
			full.smartModes["eco"] = "eco";
			var other = new Host();
			var settings = new CPLLCSDKDeviceSettings { coverType = "HVAC", isDevice = true };
			var hvacFull = new CPLLCSDKExtensionUIHVAC(other, full, settings, 100, false);
			// The drop-down starts at 100 + totalIDs, just past the block of IDs the HVAC uses
			// from 100.
			var next = new CPLLCSDKExtensionUIDropDown(other, "Next", 100 + CPLLCSDKExtensionUIHVAC.totalIDs, settings);
			hvacFull.Link();
			next.Link();
			other.Configure(() => { hvacFull.establishAttributes(); next.establishAttributes(); });
			Establish(hvacFull);
			Establish(next);
			// With every part on, ID 105 is the smart mode list; "eco" reaches currentSmart.
			other.Run("setDD_id_p105N", "value", "eco");                       // the smart mode list
			Assert.Equal("eco", full.currentSmart);
		}

		[Fact]
		public void ScreenAppliesItsPlacementAndEnableDisableSwitchesTheOwner()
		{
			var host = new Host();
			var settings = new CPLLCSDKDeviceSettings { coverType = "Fan", promptScreen = true, defRoom = true };
			var screen = new CPLLCSDKExtensionUIScreen(host, new SOLNOTECFanDevice(), settings, 10);
			var enable = new CPLLCSDKExtensionUIEnableDisable(host, "Enable/Disable", 0);
			bool? toDevice = null;
			enable.onValueChanged = b => toDevice = b;
			// The configured values win over the defaults: hasRoom ends false even though defRoom
			// is set.
			host.Configure(() => { screen.establishAttributes(); enable.establishAttributes(); }, ("Fan.ADD_HOME", true), ("Fan.ADD_ROOM", false));
			Establish(screen);
			Establish(enable);
			Assert.True(settings.hasHome);
			Assert.False(settings.hasRoom);
			// The enable control starts in the enabled state.
			Assert.True(enable.State);

			// The disable action sends false to the device, disables the host and raises the
			// disable event.
			host.Run(CPLLCSDKDevice.disabled);
			Assert.False(toDevice);
			Assert.False(host.isEnabled);
			Assert.Contains(CPLLCSDKDevice.disable, host.raised);
		}
	}
}
