using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.ModernForms.Platform;
using Stubs.ModernForms;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The host's side of the Modern Forms platform: it creates Platform, applies steps, reads sub-controllers, properties and actions
	internal sealed class ModernFormsHost : IDisposable
	{
		/// <summary>
		/// Controller ids are the MAC plus a suffix, e.g. "A0:B1:C2:D3:E4:F5_F" for the fan and
		/// "A0:B1:C2:D3:E4:F5_Light" for its light.
		/// </summary>
		public const string Mac = "A0:B1:C2:D3:E4:F5", FanId = Mac + "_F", LightId = Mac + "_Light";
		/// <summary>
		/// Each host has its own temp folder, deleted recursively in Dispose, so platforms in
		/// different tests share no files.
		/// </summary>
		private readonly string folder = Directory.CreateTempSubdirectory().FullName;
		private readonly List<FanStandIn> fans = new List<FanStandIn>();
		public readonly Dictionary<string, ConfigurableDriverEntity> Paired = new Dictionary<string, ConfigurableDriverEntity>();
		public int Added;
		public Platform Platform;

		public FanStandIn Fan(string address, int port, string mac = Mac)
		{
			FanStandIn fan = new FanStandIn(IPAddress.Parse(address), port) { Mac = mac };
			fan.Start();
			fans.Add(fan);
			return fan;
		}

		// the host creates the platform, then the installer applies the "Access" step
		public ConfigurationItemErrors Start(string entries)
		{
			Platform = new Platform(new DriverControllerCreationArgs(folder), new DriverImplementationResources());
			// Guarded by a lock because Paired is read from the test thread. Paired is keyed by id
			// and so keeps one entry per device, while Added counts every report; a device
			// reported twice shows up only in Added.
			Platform.SubControllersUpdated += (added, removed) => { lock (Paired) foreach (ConfigurableDriverEntity sub in added) { Paired[sub.ControllerId] = sub; Added++; } };
			return Platform.ConfigurationController.ApplyConfiguration("Access", new Dictionary<string, DriverEntityValue?> { { "DeviceDiscoveryByMAC", new DriverEntityValue(entries) } });
		}

		public ConfigurationItemErrors Apply(string id, params (string key, object value)[] values) =>
			Paired[id].Controller.ApplyConfiguration("Device", values.ToDictionary(v => v.key, v => (DriverEntityValue?) new DriverEntityValue(v.value)));

		public void Invoke(string id, string action, params (string key, object value)[] args) =>
			((ICPLLCOwner) Paired[id].Entity).Actions[action].Execute(args.ToDictionary(a => a.key, a => new DriverEntityValue(a.value)));

		/// <summary>
		/// Returns null for a property the state lacks, so Until conditions compare against null
		/// instead of throwing.
		/// </summary>
		public string Property(string id, string name) => Paired[id].Entity.GetState().PropertyValues.TryGetValue(name, out DriverEntityValue value) ? value.ToString() : null;

		public T Device<T>(string id) where T : class => ((CPLLCSDKExtensionBase) Paired[id].Entity).Device as T;

		/// <summary>
		/// The condition is checked before the first 50 ms sleep, so a true condition returns at
		/// once; only sleep time counts toward ms.
		/// </summary>
		public static bool Until(Func<bool> condition, int ms = 4000)
		{
			for (int waited = 0; !condition(); waited += 50)
			{
				if (waited >= ms) return false;
				Thread.Sleep(50);
			}
			return true;
		}

		public void Dispose()
		{
			// Null-conditional because the Dispose job disposes the platform itself and clears it.
			// The platform goes first, then the entities, then the fans, then the folder.
			Platform?.Dispose();
			foreach (ConfigurableDriverEntity sub in Paired.Values) sub.Entity.Dispose();
			foreach (FanStandIn fan in fans) fan.Stop();
			Directory.Delete(folder, true);
		}
	}

	// One fan paired by address, its fan page configured with 1 s polling: jobs 5-8 share it
	public sealed class PairedFan : IDisposable
	{
		internal readonly ModernFormsHost Host = new ModernFormsHost();
		internal readonly FanStandIn Fan;

		public PairedFan()
		{
			// Each test uses its own port (18091 to 18096), so fans of different tests never share
			// a listener.
			Fan = Host.Fan("127.0.0.1", 18091);
			Assert.Null(Host.Start("127.0.0.1:18091"));
			// Null means no configuration errors. Polling every 1 s lets changes at the fan show
			// within Until's 4000 ms.
			Assert.Null(Host.Apply(ModernFormsHost.FanId, ("Poll-CriSecureFan-On", 1L)));
		}

		public void Dispose() => Host.Dispose();
	}

	public class ModernFormsPairedTests : IClassFixture<PairedFan>
	{
		private const string F = ModernFormsHost.FanId, L = ModernFormsHost.LightId;
		private readonly ModernFormsHost host;
		private readonly FanStandIn fan;

		public ModernFormsPairedTests(PairedFan paired)
		{
			host = paired.Host;
			fan = paired.Fan;
			// The fixture is shared by every test in the class, so each test starts with the fan
			// and the light off.
			fan.Set("fanOn=false");
			fan.Set("lightOn=false");
		}

		// Job 5: the fan page's controls as the host invokes them post their keys and the fan's state follows
		[Fact]
		public void FanControlsReachTheFan()
		{
			var events = new List<string>();
			((CPLLCSDKExtensionBase) host.Paired[F].Entity).onExtensionEvent += events.Add;
			Assert.Equal("On", host.Property(F, "solnotecSDKextensionUI_Button_id_p31Label"));
			host.Invoke(F, "solnotecSDKextensionUI_Button_id_p31");                // the button labelled On turns it on, one press one event
			Assert.True(fan.FanOn);
			Assert.Equal(("On", "fal-fw fa-fan"), (host.Property(F, "Get"), host.Property(F, "Status")));
			Assert.Equal(new[] { "solnotecSDKextensionUI_Button_id_p31" }, events);
			host.Invoke(F, "SGNS_id_p40", ("Speed", 5L));
			Assert.Equal(5, fan.FanSpeed);
			host.Invoke(F, "Toggle Switch_id_p45 Set On");
			Assert.Equal("reverse", fan.FanDirection);
			host.Invoke(F, "setToggle Switch_id_p50N", ("value", true));
			host.Invoke(F, "SGNS_id_p60", ("Breeze speed", 3L));
			Assert.True(fan.Wind);
			Assert.Equal(3, fan.WindSpeed);
			host.Invoke(F, "DD_id_p110", ("Sleep timer", "1h"));
			// The timer is sent as the Unix time it ends, so "1h" is now + 3600; the range allows
			// for seconds passing during the test.
			Assert.InRange(fan.FanSleepTimer - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 3590, 3600);
			ModernFormsFan device = host.Device<ModernFormsFan>(F);
			// An end time of now + 3000 leaves at most 3000 s, which the dropdown still shows as
			// the running "1h" preset.
			fan.Set("fanSleepTimer=" + (DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 3000));
			device.pollingUpdate();                                                // the time left read back shows the running preset
			Assert.True(ModernFormsHost.Until(() => device.sleepTimer <= 3000));
			// Gives the page property time to follow sleepTimer after the poll.
			System.Threading.Thread.Sleep(300);
			Assert.Equal("1h", host.Property(F, "DD_id_p110N"));
			// Speed is 5 from the slider call above, so one step down gives 4 and one step up
			// gives 5 again.
			device.decrementFanSpeed();
			Assert.Equal(4, fan.FanSpeed);
			device.incrementFanSpeed();
			Assert.Equal(5, fan.FanSpeed);
			host.Invoke(F, "CriSecureFan-TOGGLE");
			Assert.False(fan.FanOn);
			Assert.Equal(("Off", "fal-fw fa-fan-table"), (host.Property(F, "Get"), host.Property(F, "Status")));
		}

		// Job 6: the light's actions; the level 0..1 is the fan's brightness 0..100
		[Fact]
		public void LightControlsReachTheFan()
		{
			host.Invoke(L, "ON");
			Assert.True(fan.LightOn);
			// Level 0.3 becomes brightness 30, and the same 0.3 is read back as ATTR_TUNE.
			host.Invoke(L, "TUNE_UP", ("level", 0.3), ("rampRate", 0L));
			Assert.Equal(30, fan.LightBrightness);
			Assert.Equal("0.3", host.Property(L, "ATTR_TUNE"));
			// Each Start moves brightness by one: 30 to 31, then back to 30.
			host.Invoke(L, "RUNUPDOWN", ("commandFunction", "Start"));
			Assert.Equal(31, fan.LightBrightness);
			host.Invoke(L, "RUNDOWNUP", ("commandFunction", "Start"));
			Assert.Equal(30, fan.LightBrightness);
			host.Device<ModernFormsLight>(L).setSleepTimer(600);
			Assert.InRange(fan.LightSleepTimer - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 590, 600);
			host.Invoke(L, "OFF");
			Assert.False(fan.LightOn);
		}

		// The sleep timers: the fan's goes under its own key as the time it ends at, and is read back as the time left
		[Fact]
		public void SleepTimersUseTheirOwnKeysAndMeetOnReadBack()
		{
			// The light's timer is cleared first so the check below shows the fan's timer left it
			// untouched.
			fan.Set("lightSleepTimer=0");
			ModernFormsFan device = host.Device<ModernFormsFan>(F);
			device.setFanSleepTimer(1800);
			Assert.InRange(fan.FanSleepTimer - DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 1790, 1800);
			Assert.Equal(0, fan.LightSleepTimer);
			Assert.InRange(device.sleepTimer, 1790, 1800);
			// Zero clears the timer: it is written as 0, not as now + 0.
			device.setFanSleepTimer(0);
			Assert.Equal(0, fan.FanSleepTimer);
		}

		// Job 7: a change at the fan reaches the paired devices at the next poll; a silent fan makes them unavailable until it answers
		[Fact]
		public void FanStateAndOnlineStateReachTheDevices()
		{
			fan.Set("fanOn=true");
			fan.Set("fanSpeed=6");
			fan.Set("lightOn=true");
			fan.Set("lightBrightness=80");
			Assert.True(ModernFormsHost.Until(() => host.Property(F, "SGNS_id_p40N") == "6" && host.Property(L, "ATTR_TUNE") == "0.8"));
			Assert.True(ModernFormsHost.Until(() => host.Property(F, "Get") == "On" && host.Property(F, "Status") == "fal-fw fa-fan"));   // the tile follows the fan
			// Silent is reset in finally so the shared fan answers again for later tests even if
			// an assert here fails.
			try
			{
				fan.Silent = true;
				Assert.True(ModernFormsHost.Until(() => host.Property(L, "ATTR_AVAIL") == "false"));
				Assert.False(host.Device<ModernFormsFan>(F).isAvailable);
			}
			finally { fan.Silent = false; }
			Assert.True(ModernFormsHost.Until(() => host.Property(L, "ATTR_AVAIL") == "true"));
			Assert.True(host.Device<ModernFormsFan>(F).isAvailable);
			fan.Set("fanOn=false");
			Assert.True(ModernFormsHost.Until(() => host.Property(F, "Get") == "Off" && host.Property(F, "Status") == "fal-fw fa-fan-table"));
		}

		// Job 8: the owner's public calls post away mode, adaptive learning and reboot
		[Fact]
		public void AwayModeAdaptiveLearningAndRebootArePosted()
		{
			SOLNOTECModernForms owner = host.Device<ModernFormsFan>(F).Owner;
			// Counted from the current value because the shared fan may already have been
			// rebooted.
			int reboots = fan.Reboots;
			owner.setAwayMode(true);
			owner.setAdaptiveLearning(true);
			owner.reboot();
			Assert.True(fan.AwayModeEnabled && fan.AdaptiveLearning && owner.awayMode && owner.adaptiveLearning);
			Assert.Equal(reboots + 1, fan.Reboots);
			owner.setAwayMode(false);
			Assert.False(fan.AwayModeEnabled);
		}
	}

	public class ModernFormsTests
	{
		private const string F = ModernFormsHost.FanId, L = ModernFormsHost.LightId;

		// Job 1: the platform offers the "Access" step with DeviceDiscoveryByMAC, and applying it pairs the fans
		[Fact]
		public void AccessStepStartsThePairing()
		{
			using ModernFormsHost host = new ModernFormsHost();
			host.Fan("127.0.0.1", 18092);
			Assert.Null(host.Start("127.0.0.1:18092"));
			Assert.Contains(host.Platform.ConfigurationController.Definition.Steps, s => s.StepId == "Access");
			Assert.Contains(host.Platform.ConfigurationController.Definition.Items, i => i.Id == "DeviceDiscoveryByMAC");
			Assert.Equal(new[] { F, L }, host.Paired.Keys.OrderBy(k => k));
		}

		// Job 2: a fan found by mDNS (_babyfan._tcp, magic-home-...) on its own loopback address, port 80, pairs with no entry typed
		[Fact]
		public void FanFoundByMdnsPairs()
		{
			using ModernFormsHost host = new ModernFormsHost();
			host.Fan("127.0.0.2", 80, "B0:B1:B2:B3:B4:B5");
			Assert.Null(host.Start(string.Empty));
			Assert.Contains("B0:B1:B2:B3:B4:B5_F", host.Paired.Keys);
		}

		// Job 3: entries split on comma, semicolon and space; one that does not answer fails identity, the others still pair
		[Fact]
		public void EntriesSplitAndAFailingOneLeavesTheOthers()
		{
			using ModernFormsHost host = new ModernFormsHost();
			host.Fan("127.0.0.1", 18093, "C0:00:00:00:00:01");
			host.Fan("127.0.0.1", 18094, "C0:00:00:00:00:02");
			Assert.Null(host.Start("127.0.0.1:1, 127.0.0.1:18093;127.0.0.1:18094"));
			Assert.Equal(new[] { "C0:00:00:00:00:01_F", "C0:00:00:00:00:01_Light", "C0:00:00:00:00:02_F", "C0:00:00:00:00:02_Light" }, host.Paired.Keys.OrderBy(k => k));
		}

		// Job 4: a fan found by mDNS and typed by address, on both Validate and Apply, pairs once: a fan and a light in ManagedDevices
		[Fact]
		public void FanFoundTwicePairsOnceAsFanAndLight()
		{
			using ModernFormsHost host = new ModernFormsHost();
			host.Fan("127.0.0.2", 80);
			// The same fan is typed by address and also found by mDNS; Added of 2 shows the fan
			// and the light were each added once.
			Assert.Null(host.Start("127.0.0.2"));
			Assert.Equal(2, host.Added);
			Assert.Equal($"Living Room Fan (Fan: ModernForms Fan, serial {ModernFormsHost.Mac})", host.Platform.ManagedDevices[F].ToString());
			Assert.Equal($"Living Room Fan Light (Light: ModernForms Fan Light, serial {ModernFormsHost.Mac})", host.Platform.ManagedDevices[L].ToString());
			Assert.Equal(new[] { "CPLLCSDKPairedFan", "CPLLCSDKPairedLight" }, host.Paired.Values.Select(p => p.Entity.GetType().Name).OrderBy(n => n));
		}

		// Job 9: the fan page's own steps: placement, PIN, auto-close time and polling seconds take effect, and the light's polling
		[Fact]
		public void PairedDeviceStepsTakeEffect()
		{
			using ModernFormsHost host = new ModernFormsHost();
			FanStandIn fan = host.Fan("127.0.0.1", 18095);
			Assert.Null(host.Start("127.0.0.1:18095"));
			Assert.Null(host.Apply(F, ("CriSecureFan.ADD_HOME", true), ("PC-CriSecureFan-Pin-Code", "1234"), ("Prompt-CriSecureFan-Auto-Count", 7L), ("Poll-CriSecureFan-On", 1L)));
			Assert.Null(host.Apply(L, ("POLLING_SECONDS", 1L)));
			Assert.True(((CPLLCSDKExtensionBase) host.Paired[F].Entity).Settings.hasHome);
			Assert.Equal("true", host.Property(F, "Subpage-CriSecureFan-PC-Visible"));
			Assert.Equal("false", host.Property(F, "Control"));
			// The range's upper end follows Prompt-CriSecureFan-Auto-Count of 7.
			Assert.Equal("1..7 step 1", host.Property(F, "SGNS_id_p33R"));
			Assert.Contains("<dropdown-input id=\"DD_id_p110\"", host.Property(F, "UI"));   // the page the fan's steps built
			foreach (string speed in new[] { "1", "2" })
			{
				fan.Set("fanSpeed=" + speed);
				Assert.True(ModernFormsHost.Until(() => host.Property(F, "SGNS_id_p40N") == speed, 6000));
			}
			// Fan polling is off from here on, so only the light's own polling can bring
			// brightness 70 in as 0.7.
			Assert.Null(host.Apply(F, ("Poll-CriSecureFan-On", 0L)));                // the light's own polling alone
			Assert.Null(host.Apply(L, ("ENABLE_POLLING", true), ("POLLING_SECONDS", 1L)));
			fan.Set("lightBrightness=70");
			fan.Set("lightOn=true");
			Assert.True(ModernFormsHost.Until(() => host.Property(L, "ATTR_TUNE") == "0.7", 6000));
		}

		// Job 10: Dispose stops the polling and the HTTP client
		[Fact]
		public void DisposeStopsPollingAndHttp()
		{
			using ModernFormsHost host = new ModernFormsHost();
			FanStandIn fan = host.Fan("127.0.0.1", 18096);
			Assert.Null(host.Start("127.0.0.1:18096"));
			Assert.Null(host.Apply(F, ("Poll-CriSecureFan-On", 1L)));
			SOLNOTECModernForms owner = host.Device<ModernFormsFan>(F).Owner;
			host.Platform.Dispose();
			// Cleared so host.Dispose does not dispose the platform a second time.
			host.Platform = null;
			fan.Set("fanSpeed=6");
			owner.setAwayMode(true);
			// Two of the 1 s poll intervals pass. Away mode never reaching the fan, and the slider
			// keeping "3" rather than the fan's 6, show that neither posting nor polling runs
			// after Dispose.
			Thread.Sleep(2000);
			Assert.False(fan.AwayModeEnabled);
			Assert.Equal("3", host.Property(F, "SGNS_id_p40N"));
		}
	}
}
