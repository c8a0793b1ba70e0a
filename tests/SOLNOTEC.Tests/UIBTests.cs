/*
 * Whole device logics (fan, tri-state cover) run against a Paired entity. Link sets up attributes
 * with ApplyConfigurationItems as the handler, then properties, then links the device. Apply feeds
 * configuration values, then retrieves attributes, sets up actions and events, initializes and
 * calls onEnd; it can run again to set a device up anew. Paired forwards onInitialize and onUpdate
 * to the page, so a device change followed by logic.update() shows in the properties. Tests run
 * host actions, read typed properties and dispose each logic when done.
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
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Extension;
using Xunit;

namespace SOLNOTEC.Tests
{
	// UI controls (toggles and switches, sliders, PIN code, prompts, auto-close, transitions) as the device logics use them
	public class UIBTests
	{
		// the entity of a paired device, set up and configured the way the CPLLCSDKPaired* types do it
		private class Paired : CPLLCSDKExtensionBase
		{
			/// <summary>
			/// The same object is kept under both interfaces: logic for setup and initialization,
			/// page for UI updates.
			/// </summary>
			private ICPLLCDevice logic;
			private ICPLLCDeviceExtension page;

			/// <summary>
			/// The entity takes the device's ID, which appears in item IDs such as "C1 Transition
			/// Close".
			/// </summary>
			public Paired(SOLNOTECBaseDevice device) : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), device.ID)
			{
				Device = device; Base = this; Entity = this; isLicensed = true; isEnabled = true;
				// Fan defaults: open and close show as Off and On with their icons, and the PIN,
				// auto and click prompts are offered with click on by default.
				Settings.coverType = "Fan"; Settings.uiTitle = "Fan"; Settings.isDevice = true; Settings.hasActions = true; Settings.hasEvents = true;
				Settings.iconClose = "fan-on"; Settings.textClose = "On"; Settings.uiClose = "On"; Settings.uiCloseFeedback = "On"; Settings.hasClose = true;
				Settings.iconOpen = "fan-off"; Settings.textOpen = "Off"; Settings.uiOpen = "Off"; Settings.uiOpenFeedback = "Off"; Settings.hasOpen = true;
				Settings.promptPin = true; Settings.promptAuto = true; Settings.promptClick = true; Settings.defClick = true;
			}

			public T Link<T>(T device) where T : ICPLLCDevice, ICPLLCDeviceExtension
			{
				logic = device;
				page = device;
				// Configuration items exist right after Link, so their definitions and defaults
				// can be read before Apply.
				device.establishAttributes(ApplyConfigurationItems);
				device.establishProperties();
				device.Link();
				return device;
			}

			public void Apply(params (string id, object value)[] values)
			{
				// Values are applied as the "Device" configuration; the logic's setup steps then
				// run in this order.
				ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction.Apply, "Device", values.ToDictionary(v => v.id, v => (DriverEntityValue?)new DriverEntityValue(v.value)));
				logic.RetrieveAttributes();
				logic.establishActions();
				logic.establishEvents();
				logic.handleInitialization();
				onEnd();
			}

			public override void onInitialize() { page.updateUIInitialize(); }
			public override void onUpdate() { page.updateUI(); }

			// the host runs an action / reads a property
			public void Run(string action, string parameter = null, object value = null)
			{
				// With no parameter the action gets null rather than an empty dictionary.
				Actions[action].Execute(parameter == null ? null : new Dictionary<string, DriverEntityValue> { { parameter, new DriverEntityValue(value) } });
			}
			/// <summary>
			/// The property must be a SOLNOTECProperty of exactly T, or the cast throws.
			/// </summary>
			public T Get<T>(string property) { return ((SOLNOTECProperty<T>)Properties[property]).Value; }
		}

		/// <summary>
		/// The settings callback runs before the fan logic is created and linked, so flags such as
		/// promptAutoSeconds and hasUi are in place when it sets up its attributes.
		/// </summary>
		private static (Paired, CPLLCSDKDeviceFan) fanPage(SOLNOTECFanDevice fan, Action<CPLLCSDKDeviceSettings> settings = null)
		{
			var paired = new Paired(fan);
			settings?.Invoke(paired.Settings);
			return (paired, paired.Link(new CPLLCSDKDeviceFan(paired, fan)));
		}

		[Fact]
		public void FanToggleAndSwitchCommandTheFanAndShowItsState()
		{
			var fan = new SOLNOTECFanDevice { ID = "F1", Name = "Fan", hasDirection = true };
			var (paired, logic) = fanPage(fan);
			paired.Apply();
			// The page's UI markup routes to #/Fan and is not the default route.
			Assert.Contains("<route path=\"#/Fan\" $default=\"false\">", paired.Get<string>("UI"));

			paired.Run("solnotecSDKextensionUI_Button_id_p31");                // the toggle's first relay button
			Assert.True(fan.isOn);
			Assert.False(paired.Get<bool>("solnotecSDKextensionUI_Button_id_p31Enable"));
			// Changing the device alone is not shown; logic.update() re-enables the On button.
			fan.isOn = false;
			logic.update();
			Assert.True(paired.Get<bool>("solnotecSDKextensionUI_Button_id_p31Enable"));

			// The direction switch at ID 45 sets isReverse; once the device is back to forward,
			// the switch shows false with "Forward" as its second text.
			paired.Run("setToggle Switch_id_p45N", "value", true);             // the direction switch
			Assert.True(fan.isReverse);
			fan.isReverse = false;
			logic.update();
			Assert.False(paired.Get<bool>("Toggle Switch_id_p45N"));
			Assert.Equal("Forward", paired.Get<string>("Toggle Switch_id_p45Secondary"));
			logic.Dispose();
		}

		[Fact]
		public void FanLightSliderSetsTheLevelAndItsToggleFollows()
		{
			var fan = new SOLNOTECFanDevice { ID = "F1", Name = "Fan" };
			// A light that is present and has a level gives the page a toggle slider at ID 70.
			fan.light.isPresent = true;
			fan.light.hasLevel = true;
			var (paired, logic) = fanPage(fan);
			paired.Apply();

			// Turning the light on sets full level (1.0); the slider's 40 becomes 0.4.
			paired.Run("setToggle Slider_id_p70Toggle", "value", true);
			Assert.True(fan.light.isOn);
			Assert.Equal(1.0, fan.light.level);
			paired.Run("setToggle Slider_id_p70N", "value", 40L);
			Assert.Equal(0.4, fan.light.level);

			// Level 0 shows as 0 on the slider and switches its toggle off.
			fan.light.level = 0;
			logic.update();
			Assert.Equal(0L, paired.Get<long>("Toggle Slider_id_p70N"));
			Assert.False(paired.Get<bool>("Toggle Slider_id_p70Toggle"));
			logic.Dispose();
		}

		[Fact]
		public void PinCodeLocksThePageAndOnlyUpdateSavesANewPin()
		{
			var fan = new SOLNOTECFanDevice { ID = "F1", Name = "Fan" };
			var (paired, logic) = fanPage(fan);
			var events = new List<string>();
			paired.onExtensionEvent += events.Add;
			// Each code is typed as key "10" followed by one key per digit.
			Action<string> type = (code) => { paired.Run("UIK._id_p20", "action_parameters", "10"); foreach (char key in code) { paired.Run("UIK._id_p20", "action_parameters", key.ToString()); } };
			// A configured PIN locks the page from the start.
			paired.Apply(("PC-Fan-Pin-Code", "1234"));
			Assert.False(paired.Get<bool>("Control"));                          // locked: the page's controls are hidden
			Assert.True(paired.Get<bool>("Subpage-Fan-PC-Visible"));

			type("1234");
			paired.Run("solnotecSDKextensionUI_Button_id_p21");                // OK: verified, Update/Cancel offered
			Assert.True(paired.Get<bool>("Subpage-Fan-PC-Update-Visible"));
			type("9876");
			paired.Run("solnotecSDKextensionUI_Button_id_p24");                // Cancel: still locked
			Assert.False(paired.Get<bool>("Control"));

			type("1234");
			paired.Run("solnotecSDKextensionUI_Button_id_p21");
			type("9876");
			paired.Run("solnotecSDKextensionUI_Button_id_p23");                // Update: saves 9876 and unlocks
			Assert.True(paired.Get<bool>("Control"));
			// Over both rounds only these two events are raised, in this order.
			Assert.Equal(new[] { "pc.event.off", "pc.event.on" }, events);

			paired.Apply(("PC-Fan-Pin-Code", "1234"));                          // set up again: locked, the new PIN opens it
			Assert.False(paired.Get<bool>("Control"));
			type("9876");
			// The typed digits are shown as they are entered.
			Assert.Equal("9876", paired.Get<string>("PC-Displayed-Code"));
			paired.Run("solnotecSDKextensionUI_Button_id_p22");                // Confirm
			Assert.True(paired.Get<bool>("Control"));
			logic.Dispose();
		}

		[Fact]
		public void PromptsApplyTheAutoAndClickChoicesToTheFanPage()
		{
			var fan = new SOLNOTECFanDevice { ID = "F1", Name = "Fan" };
			var (paired, logic) = fanPage(fan, (settings) => settings.promptAutoSeconds = true);
			// Auto-close is on and counted in seconds, with at most 5; clicks on the tile are off.
			paired.Apply(("Prompt-Fan-Enable-Auto", true), ("Prompt-Fan-Enable-Auto-Seconds", true), ("Prompt-Fan-Auto-Count", 5L), ("Prompt-Fan-Enable-Click", false));

			Assert.True(paired.Settings.hasAuto);
			// The count of 5 becomes the slider's maximum.
			Assert.Equal(5, paired.Get<DriverEntityValueRange>("SGNS_id_p33R").Maximum);   // the auto-close slider offers 1..5
			Assert.True(paired.Actions.ContainsKey("AC-_id_p33AutoCloseSeconds"));          // ... in seconds
			paired.Run("R_id_p31UI");                                                     // a click on the tile is ignored
			Assert.False(fan.isOn);
			logic.Dispose();

			var (plain, plainLogic) = fanPage(fan, (settings) => settings.hasUi = false);   // a page without the toggle's button takes the same prompts
			plain.Apply(("Prompt-Fan-Enable-Auto", true), ("Prompt-Fan-Auto-Count", 5L));
			Assert.True(plain.Settings.hasAuto);
			Assert.Equal(5, plain.Get<DriverEntityValueRange>("SGNS_id_p33R").Maximum);
			plainLogic.Dispose();
		}

		[Fact]
		public void AutoCloseRunsTheFanForTheGivenTimeAndTransitionsSetTheCoverTimes()
		{
			var fan = new SOLNOTECFanDevice { ID = "F1", Name = "Fan" };
			var (paired, logic) = fanPage(fan, (settings) => settings.promptAutoSeconds = true);
			paired.Apply(("Prompt-Fan-Enable-Auto", true), ("Prompt-Fan-Enable-Auto-Seconds", true));

			// One second of auto-close turns the fan on; the loop waits up to 50 × 100 ms for it
			// to turn off.
			paired.Run("AC-_id_p33AutoCloseSeconds", "Seconds", 1L);
			Assert.True(fan.isOn);
			for (int i = 0; i < 50 && fan.isOn; i++) { Thread.Sleep(100); }
			Assert.False(fan.isOn);
			Assert.True(paired.Get<bool>("solnotecSDKextensionUI_Button_id_p31Enable"));
			logic.Dispose();

			// Transition times are in milliseconds.
			var cover = new SOLNOTECTriStateDevice { ID = "C1", Name = "Shade", transitionOpen = 3000, transitionClose = 8000 };
			var shade = new Paired(cover);
			shade.Settings.coverType = "Shade";
			shade.Settings.promptTransition = true;
			var shadeLogic = shade.Link(new CPLLCSDKDeviceTriState(shade, cover));
			Func<string, string> offered = (id) => shade.Configuration.Args.Definition.Items.First(item => item.Id == id).DefaultValue;
			// The defaults are offered in seconds: 8000 ms shows as "8" and 3000 ms as "3".
			Assert.Equal("8", offered("C1 Transition Close"));                             // the installer is offered the device's times
			Assert.Equal("3", offered("C1 Transition Open"));
			shade.Apply(("C1 Transition Close", 2L), ("C1 Transition Open", 1L), ("Prompt-Shade-Enable-Auto", true));
			// Values entered in seconds are stored in milliseconds: 2 becomes 2000 and 1 becomes
			// 1000.
			Assert.Equal(2000, cover.transitionClose);
			Assert.Equal(1000, cover.transitionOpen);

			shade.Run("solnotecSDKextensionUI_Button_id_p102");                             // close: the shade is moving
			Assert.True(cover.isOn);
			// Starting auto-close while the shade moves leaves it not on.
			shade.Run("AC-_id_p102AutoClose", "Minutes", 1L);                              // the auto-open, while it moves
			Assert.False(cover.isOn);
			shadeLogic.Dispose();
		}
	}
}
