using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.SDK.ModernForms.Platform;
using Stubs.ModernForms;
using Xunit;
using Xunit.Abstractions;

namespace SOLNOTEC.Tests
{
	public class ModernFormsTests
	{
		private readonly ITestOutputHelper output;
		public ModernFormsTests(ITestOutputHelper output) { this.output = output; }

		[Fact]
		public void Dump()
		{
			using FanStandIn fan = new FanStandIn(IPAddress.Loopback, 18091);
			fan.Start();
			string folder = Directory.CreateTempSubdirectory().FullName;
			Dictionary<string, ConfigurableDriverEntity> paired = new Dictionary<string, ConfigurableDriverEntity>();
			using Platform platform = new Platform(new DriverControllerCreationArgs(folder), new DriverImplementationResources());
			platform.SubControllersUpdated += (a, r) => { foreach (var s in a) paired[s.ControllerId] = s; };
			foreach (var i in platform.ConfigurationController.Definition.Items) output.WriteLine("P " + i.Id + " " + i.ValueType);
			var e = platform.ConfigurationController.ApplyConfiguration("Access", new Dictionary<string, DriverEntityValue?> { { "DeviceDiscoveryByMAC", new DriverEntityValue("127.0.0.1:18091") } });
			var f = paired["A0:B1:C2:D3:E4:F5_F"];
			var before = f.Entity.GetState().PropertyValues.ToDictionary(k => k.Key, k => k.Value.ToString());
			output.WriteLine("E " + f.Controller.ApplyConfiguration("Device", new Dictionary<string, DriverEntityValue?> {
				{ "CriSecureFan.ADD_HOME", new DriverEntityValue(true) }, { "PC-CriSecureFan-Pin-Code", new DriverEntityValue("1234") },
				{ "Prompt-CriSecureFan-Auto-Count", new DriverEntityValue(7L) }, { "Poll-CriSecureFan-On", new DriverEntityValue(1L) }, { "IL.ADD_HOME", new DriverEntityValue(true) } }));
			foreach (var kv in f.Entity.GetState().PropertyValues) if (!before.TryGetValue(kv.Key, out var b) || b != kv.Value.ToString()) output.WriteLine("C " + kv.Key + " " + b + " -> " + kv.Value.ToString().Replace("\n"," ").Substring(0, Math.Min(300, kv.Value.ToString().Length)));
			foreach (var s in paired.Values)
			{
				foreach (var st in s.Controller.Definition.Steps) output.WriteLine(s.ControllerId + " step " + st.StepId);
				foreach (var i in s.Controller.Definition.Items) output.WriteLine(s.ControllerId + " " + i.Id + " " + i.ValueType);
			}
		}
	}
}
