using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.License;
using SOLNOTEC.SDK.ModernForms.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;

namespace SOLNOTEC.Tests
{
	// Licensing as the platform uses it: a LicenseKey for the driver's assembly with a grace time, then a key
	public class LicenseTests
	{
		/// <summary>
		/// The key is issued for the assembly that holds Platform, the same one the platform
		/// licenses.
		/// </summary>
		private static readonly Assembly driver = typeof(Platform).Assembly;

		[Fact]
		public void LicensedDuringGraceTime()
		{
			using LicenseKey license = new LicenseKey(driver, 60);
			Assert.True(license.isLicensed);
		}

		[Fact]
		public void NotLicensedOnceGraceTimeIsOverWithoutKey()
		{
			using LicenseKey license = new LicenseKey(driver, 1);
			using ManualResetEventSlim changed = new ManualResetEventSlim();
			// Raised when the grace time of 1 ends; the 5000 ms wait makes a callback that never
			// comes fail instead of hang.
			license.onLicensed = changed.Set;
			Assert.True(changed.Wait(5000));
			Assert.False(license.isLicensed);
		}

		[Fact]
		public void WrongKeyRefusedOnceGraceTimeIsOver()
		{
			using LicenseKey license = new LicenseKey(driver, 0);
			// With no grace time the key alone decides, and a key of the right shape but the wrong
			// value stays refused.
			license.Changed("0123-4567-89AB-CDEF-0123-4567-89AB");
			Assert.False(license.isLicensed);
		}

		// Platform defines no "ul1License" item: the first step the host applies makes the platform ignore the licence
		[Fact]
		public void PlatformWithoutLicenceItemIgnoresLicence()
		{
			using Platform platform = new Platform(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources());
			platform.ConfigurationController.ApplyConfiguration("Access", new Dictionary<string, DriverEntityValue?>());
			// license is a non-public parameterless instance method reached by reflection, so
			// renaming it fails here at run time, not at build.
			LicenseKey license = (LicenseKey) typeof(CPLLCSDKPlatform).GetMethod("license", BindingFlags.Instance | BindingFlags.NonPublic, Type.EmptyTypes).Invoke(platform, null);
			Assert.True(license.noLicense);
		}
	}
}
