/*
 * Serves as the base for per-device extensions that a CPLLCSDKPlatform pairs and drives. It builds
 * on the owner's creation args and resources, and it reports console text and exceptions upward
 * through two events that establishPairedDevice subscribes to. License, debug and disconnect
 * changes come back down through the platform's events. Update, Link, Trigger and updateDevice are
 * hooks for derived types.
 */
using System;
using Crestron.SimplSharp;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;
using SOLNOTEC.BaseClass;
using SOLNOTEC.License;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Platform.Interfaces;

namespace SOLNOTEC.SDK.Platform
{
	public class CPLLCSDKPlatformExtension : CPLLCSDKExtensionBase, IPlatformDevice, IPlatformExtension, IDisposable
	{
		public event sendString onExtensionConsole;
		public event sendException onExtensionException;
		private CPLLCSDKPlatform _owner;
		internal CPLLCSDKPlatform Owner() 
		{
			return this._owner;
		}
		internal void Owner(CPLLCSDKPlatform value) 
		{
			this._owner = value;
		}
		public DeviceUxCategory UxCategory { get; set; }
		/// <summary>
		/// owner is dereferenced in the base call, so a null owner throws before the try block.
		/// Exceptions inside the block go to onExtensionException, which has no subscribers yet at
		/// construction.
		/// </summary>
		protected CPLLCSDKPlatformExtension(CPLLCSDKPlatform owner, string id) : base(owner.driverControllerCreationArgs(), owner.driverImplementationResources(), id) 
		{
			try 
			{
				this.Owner(owner);
				this.onConsole = new Action<string>(this.onConsoleHandler);
				this.Settings.isExtension = false;
				// Starts licensed and enabled; establishPairedDevice then overwrites isLicensed
				// with the platform's actual state.
				this.isLicensed = true;
				this.isEnabled = true;
			}
			catch (Exception ex) 
			{
				this.onException("[CPLLCSDKPlatformExtension.CPLLCSDKPlatformExtension]", ex);
			}
		}
		public override void onException(string area, Exception ex) 
		{
			this.onExtensionException?.Invoke(area, ex);
		}
		public virtual void Update() 
		{
			this.onUpdate();
		}
		public virtual void Link() 
		{
		}
		public virtual void Trigger(string user) 
		{
		}
		public virtual void updateDevice(SOLNOTECBaseDevice device) 
		{
		}
		/// <summary>
		/// Keeps the extension flag and Settings.isTesting in step.
		/// </summary>
		public virtual void onDebuggingStateChange(bool state) 
		{
			this.isTesting = state;
			this.Settings.isTesting = state; 
		}
		public virtual void onPlatformDisconnect() 
		{
			this.stopPolling();
		}
		/// <summary>
		/// Runs the expired or licensed hook on every notification, even when the state is
		/// unchanged.
		/// </summary>
		public void onLicenseStateChanged(bool state) 
		{
			this.onConsole?.Invoke("[CPLLCSDKPlatformExtension.onLicenseStateChanged] isLicensed = " + state.ToString());
			this.isLicensed = state;
			if (!this.isLicensed) { this.onLicenseExpired(); } else { this.onIsLicensed(); }
		}
		private void onConsoleHandler(string message) 
		{
			this.onExtensionConsole?.Invoke(message);
		}
	}
}
