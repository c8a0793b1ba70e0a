/*
 * Tests the SDK core by pairing hand-made devices on a TestPlatform subclass instead of through
 * discovery. Pair creates the paired object by its domain name, establishes it and applies each of
 * its configuration steps with no values, so every step must accept its defaults. Light and Relay
 * record each call before running the base behaviour, and Lock throws from setLock. xUnit builds a
 * new instance for each test, so each test gets its own platform, and Dispose releases it
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
	// The rules of the SDK core the jobs rest on: configuration values, actions run by the host, the licence state
	public class SdkCoreTests : IDisposable
	{
		class TestPlatform : CPLLCSDKPlatform
		{
			public TestPlatform() : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), null, "SdkCoreTests", "sdk") { }

			/// <summary>
			/// The cast to T throws if the domain names a different paired type. A paired object
			/// with no ConfigurationController falls back to an empty step list, so it is left
			/// unconfigured.
			/// </summary>
			public T Pair<T>(string domain, SOLNOTECBaseDevice device) where T : CPLLCSDKPlatformExtension
			{
				T paired = (T)PlatformPair.CreatePairedObject(domain, this, device);
				establishPairedDevice(paired, device, paired.UxCategory);
				onEnd();
				foreach (ConfigurationStepDefinition step in paired.ConfigurationController?.Definition.Steps ?? new List<ConfigurationStepDefinition>())
					Assert.Null(paired.ConfigurationController.ApplyConfiguration(step.StepId, new Dictionary<string, DriverEntityValue?>()));
				return paired;
			}
		}

		/// <summary>
		/// Records "on" and then still runs the base setOn, so the test sees the call without
		/// changing what the device does.
		/// </summary>
		class Light : SOLNOTECLightDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setOn() { Calls.Add("on"); base.setOn(); }
		}

		class Relay : SOLNOTECRelayDevice
		{
			public readonly List<string> Calls = new List<string>();
			public override void setClose() { Calls.Add("close"); base.setClose(); }
			public override void setOpen() { Calls.Add("open"); base.setOpen(); }
		}

		/// <summary>
		/// Throws instead of locking, so the action path has a failure to report.
		/// </summary>
		class Lock : SOLNOTECLockDevice
		{
			public override void setLock() { throw new InvalidOperationException("lock offline"); }
		}

		readonly TestPlatform platform = new TestPlatform();

		public void Dispose() { platform.Dispose(); }

		/// <summary>
		/// Runs the action the way the host does, with an empty argument dictionary.
		/// </summary>
		static void Run(CPLLCSDKExtensionBase paired, string action) { paired.Actions[action].Execute(new Dictionary<string, DriverEntityValue>()); }

		/// <summary>
		/// The cast throws InvalidCastException if the property was registered with a different
		/// value type.
		/// </summary>
		static T Prop<T>(CPLLCSDKExtensionBase paired, string name) { return ((SOLNOTECProperty<T>)paired.Properties[name]).Value; }

		// CPLLCIO over a settings dictionary, as CPLLCSDKPlatform holds its moduleSettings: a step's values mark what the host sent
		// (CPLLCSDKPlatform reads "ul1License".Changed after Update); what this step did not send is left unchanged
		[Fact]
		public void Update_MarksChangedOnlyWhatTheHostSent()
		{
			// CPLLCIO writes each item into this dictionary, so the test reads the Changed flags
			// from it directly.
			var settings = new Dictionary<string, ICPLLCAttribute>();
			var io = new CPLLCIO(settings, DataDrivenConfigurationControllerArgs.FromResources(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), "io"));
			io.addStep("Access");
			io.addString("ul1License", "License", "License", string.Empty, false);
			io.addNumber("Poll", "Poll", "Poll", 10);
			io.addBoolean("Enable", "Enable", "Enable", true);
			// The sixth argument, true, marks the item as masked.
			Assert.True(io.addString("Password", "Password", "Password", string.Empty, false, true).Masked);   // a secret is masked

			// "Poll" arrives as the string "30" and getLong returns 30, so string values are
			// converted. "Enable" is not in this dictionary, so its Changed stays false.
			io.Update(new Dictionary<string, DriverEntityValue?> { { "ul1License", new DriverEntityValue("KEY-1") }, { "Poll", new DriverEntityValue("30") } });
			Assert.True(settings["ul1License"].Changed);
			Assert.True(settings["Poll"].Changed);
			Assert.False(settings["Enable"].Changed);
			Assert.Equal(30, io.getLong("Poll"));

			// This Update carries only "Poll", as a long. "ul1License" is absent, so its Changed
			// is cleared while its value "KEY-1" is kept. Changed therefore reflects only the
			// latest Update.
			io.Update(new Dictionary<string, DriverEntityValue?> { { "Poll", new DriverEntityValue(20L) } });
			Assert.False(settings["ul1License"].Changed);
			Assert.Equal("KEY-1", io.getString("ul1License"));
			Assert.Equal(20, io.getLong("Poll"));
		}

		// a handler that fails while the host runs an action: the failure reaches the paired device's onException, not the host
		[Fact]
		public void Action_HandlerFailureReachesOnException()
		{
			var paired = platform.Pair<CPLLCSDKPairedLock>("CPLLCSDKPairedLock", new Lock { ID = "lock1", Name = "Lock" });
			var failures = new List<string>();
			paired.onExtensionException += (area, ex) => failures.Add(area + ": " + ex.Message);

			// The InvalidOperationException from Lock.setLock does not reach this call. It is
			// reported once, with the area "SOLNOTECAction lock execute".
			Run(paired, "lock");
			Assert.Equal(new[] { "SOLNOTECAction lock execute: lock offline" }, failures);
		}

		// the licence coming back (onIsLicensed) reaches each paired device: the light and the outlet take commands again
		[Fact]
		public void Licence_ReturnReachesEachPairedDevice()
		{
			var light = new Light { ID = "light1", Name = "Light", isDimmable = true };
			var relay = new Relay { ID = "outlet1", Name = "Outlet" };
			var pairedLight = platform.Pair<CPLLCSDKPairedLight>("CPLLCSDKPairedLight", light);
			var pairedOutlet = platform.Pair<CPLLCSDKPairedOutlet>("CPLLCSDKPairedOutlet", relay);
			// The licence is fetched through the non-public parameterless method "license" of
			// CPLLCSDKPlatform.
			LicenseKey license = (LicenseKey)typeof(CPLLCSDKPlatform).GetMethod("license", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes).Invoke(platform, null);

			// The loop runs false first and then true, so the commands below run while licensed.
			// Each pass sets isLicensed and then fires onLicensed by hand, and both paired
			// devices' licence properties must follow.
			foreach (bool state in new[] { false, true })
			{
				license.isLicensed = state;
				license.onLicensed();
				Assert.Equal(state, Prop<bool>(pairedLight, "ATTR_LICENSED"));
				Assert.Equal(state, Prop<bool>(pairedOutlet, "isLicensed"));
			}

			// Once licensed again, "ON" reaches Light.setOn exactly once. The toggle reaches the
			// relay once, as either an open or a close.
			Run(pairedLight, "ON");
			Run(pairedOutlet, "toggle-TOGGLE");
			Assert.Equal(new[] { "on" }, light.Calls);
			Assert.Single(relay.Calls);
		}
	}
}
