/*
 * Discovers fan devices on the network and turns each reported fan or light into a paired device
 * of this platform driver. The constructor defines one configuration step with an optional MAC
 * list and queues a background discovery. That discovery stores its result in foundList and
 * signals browseCompleteEvent even when it fails. On Validate, or on Apply of the Access step,
 * browseDevices waits for that result, adds hosts identified from the MAC list and links each
 * entry through browse(info). Linked devices are kept in uIDMap and call back into add, which
 * creates the paired fan or light.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;

using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.SDK.Definitions;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Platform;
using SOLNOTEC.SDK.Platform.Interfaces;
using SOLNOTEC.Support;

namespace SOLNOTEC.SDK.ModernForms.Platform 
	{
	public class Platform: CPLLCSDKPlatform
		{
		/// <summary>
		/// Result of the background discovery. browseDevices takes it and clears it atomically, so
		/// only the first browseDevices call uses it and later calls run a fresh discovery.
		/// </summary>
		List<SOLNOTECModernFormsFound> foundList;

		/// <summary>
		/// Linked devices keyed by MAC, ignoring case, so a device seen again on a later browse
		/// keeps its instance and only its address changes.
		/// </summary>
		readonly Dictionary<string, SOLNOTECModernForms> uIDMap = new Dictionary<string, SOLNOTECModernForms>( StringComparer.OrdinalIgnoreCase );
		/// <summary>
		/// Starts unset and is only ever set, never reset, so once the first background browse
		/// ends, every later wait returns at once.
		/// </summary>
		readonly ManualResetEvent browseCompleteEvent = new ManualResetEvent( false );

		private static SOLNOTECBaseDevice definition = new SOLNOTECBaseDevice
			{
			Name = "ModernFormsPlatform",
			URL = "https://www.modernforms.com/pages/how-to-install-and-setup?Path=/PageBuilderv2/Files/Docs/ModernForms_Developer_Manual_v.3.0.2.pdf",
			};

		/// <summary>
		/// Discovery runs on a thread pool thread, so construction does not wait for the network;
		/// setup exceptions go to onException instead of being thrown.
		/// </summary>
		public Platform( DriverControllerCreationArgs args, DriverImplementationResources resources )
			: base( args, resources, definition, "ModernFormsPlatform", "Platform Driver for Modern Forms Family Fans" )
			{
			try
				{

				DefineConfiguration();

				// Setup Threading
				ThreadPool.QueueUserWorkItem( browse );
				}
			catch( Exception ex )
				{
				onException( "Operation: ", ex );
				}
			}

		/// <summary>
		/// Disposes each linked device before the map is cleared and the event released, then lets
		/// the base class finish.
		/// </summary>
		public override void Dispose()
			{
			onConsole?.Invoke( "Dispose" );

			foreach( SOLNOTECModernForms device_ in uIDMap.Values )
				device_.Dispose();

			uIDMap.Clear();

			browseCompleteEvent.Dispose();

			base.Dispose();
			}

		protected override void handleDebug()
			{
			onConsole?.Invoke( "debug" );

			base.handleDebug();

			// ** root level only devices need to do this - HandleDebug -> device.setConsole

			foreach( SOLNOTECModernForms device_ in uIDMap.Values )
				device_.setConsole( onConsole );
			}

		// DataDriven

		private void DefineConfiguration()
			{
			onConsole?.Invoke( "DefineConfiguration" );
			io( new CPLLCIO( moduleSettings(), dataDrivenControllerArgs() ) );

			if( isTesting() )
				io().onConsole = toConsole;

			io().onException = onException;

			// ** Platform level devices need to use step 1 URL not 0 as 0 is alerts

			io().addStep( "Access" );
			io().addLM( definition.URL );

			// The MAC list defaults to an empty string, which adds no extra hosts in
			// browseDevices.
			io().addString( "DeviceDiscoveryByMAC", "DeviceDiscoveryByMAC", "Device Discovery by MAC Address CSV", string.Empty, false );

			CPLLCIO.fillIn( io().Args.Definition.Items );

			// Created only after fillIn has completed the item definitions, and the same instance
			// is handed to the IO object.
			ConfigurationController = new DelegateDataDrivenConfigurationController( io().Args, ApplyConfigurationItems );
			io().ConfigurationController = ConfigurationController;
			}

		protected override ConfigurationItemErrors ApplyConfigurationItems( DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values )
			{
			onConsole?.Invoke( $"ModernFormsPlatform.ApplyConfigurationItems: {action} > {stepId}" );

			try
				{
				// The alerts step gets neither the base handling nor discovery.
				if( stepId == IOController.getAlerts() )
					// Ignore Alerts
					return default;

				// fills in driverValues
				base.ApplyConfigurationItems( action, stepId, values );

				// Discovery runs on Validate of any step but on Apply only for the Access step,
				// and only when the base pass left no errors.
				if( ( ( action == DataDrivenConfigurationController.ApplyConfigurationAction.Validate ) || ( ( action == DataDrivenConfigurationController.ApplyConfigurationAction.Apply ) && ( stepId == "Access" ) ) ) && ( errors().Count == 0 ) )
					{
					// ** Add - Platform specific process here
					browseDevices();
					}
				}
			catch( Exception ex )
				{
				onException( "Operation: ", ex );
				}

			return handleApplyConfigurationItemsReturn();
			}

		void browse()
			{
			onConsole?.Invoke( "browse" );

			try
				{
				// The mDNS browse under testing only produces console output; its results are not
				// kept.
				if( isTesting() )
					browse_mDNS();

				foundList = SOLNOTECModernForms.Discover( 3, onConsole, onException );
				}
			catch( Exception ex )
				{
				onException( "browse", ex );
				}
			finally
				{
				// Set in finally so a failed discovery still releases browseDevices instead of
				// leaving it to wait the full 12000 ms.
				browseCompleteEvent.Set();
				}
			}

		void browse_mDNS()
			{
			onConsole?.Invoke( "browse_mDNS" );

			using( SOLNOTECMdns mDNS = new SOLNOTECMdns() )
				{
				mDNS.onConsole = onConsole;
				mDNS.onException = onException;
				mDNS.Browse( "_http._tcp.local", 3 );
				}
			}

		void browseDevices()
			{
			// Waits up to 12000 ms, then takes the list. If it is null because the browse failed,
			// timed out or was already taken, Discover runs again here. The MAC list is split on
			// comma, semicolon or space with empty entries dropped, then uppercased, so "aa:bb,
			// cc" gives AA:BB and CC.
			onConsole?.Invoke( "ModernFormsPlatform.browseDevices" );

			// Wait for async web browse to complete
			browseCompleteEvent.WaitOne( 12000 );

			// Grab safe copy
			List<SOLNOTECModernFormsFound> foundList_ = Interlocked.Exchange( ref foundList, null ) ?? (

				// Fall back to legacy style discovery
				SOLNOTECModernForms.Discover( 3, onConsole, onException ) );

			// Look for any directly supplied hosts
			string[] hosts = ( from entry in io().getString( "DeviceDiscoveryByMAC" ).Split( new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries ) select entry.ToUpper() ).ToArray();
			// A MAC already in the list, compared exactly, is not identified again. Others are
			// appended when identify succeeds and reported as IdentityFailure when it returns
			// null.
			foreach( string host in hosts )
				{
				// Already found - skip
				if( foundList_.Any( info => info.MAC == host ) )
					continue;

				SOLNOTECModernFormsFound found = SOLNOTECModernForms.identify( host, onConsole );
				if( found != null )
					foundList_.Add( found );
				else
					onError( "IdentityFailure " + host );
				}

			foreach( SOLNOTECModernFormsFound info in foundList_ )
				browse( info );

			onEnd();
			}

		void browse( SOLNOTECModernFormsFound info )
			{
			onConsole?.Invoke( $"ModernFormsPlatform.browse: {info}" );

			// A known MAC only gets its address refreshed; the existing instance and its callbacks
			// stay.
			if( uIDMap.TryGetValue( info.MAC, out SOLNOTECModernForms device ) )
				device.setAddress( info.Address );

			else
				{
				device = new SOLNOTECModernForms();

				device.onException = onException;
				device.onError = onError;
				device.onInvalidAddress = invalidIPAddress;

				device.onAdd = add;
				device.onUpdate = onUpdate;

				device.setConsole( onConsole );

				// Keyed by the MAC the device reports after linking. A device that fails to link
				// is disposed and not kept, so the next browse tries it again.
				if( device.Link( info.Address ) )
					uIDMap[device.MAC] = device;

				else
					device.Dispose();
				}
			}

		void add( SOLNOTECBaseDevice deviceBase )
			{
			onConsole?.Invoke( $"add: {deviceBase.ID}->{deviceBase.Name}" );

			try
				{
				// Devices that filterPairedDevice flags are not paired.
				if( filterPairedDevice( deviceBase ) )
					return;

				IPlatformExtension device_ = null;

				// ** Platform and Class handling
				if( deviceBase is ModernFormsFan fan )
					device_ = new CPLLCSDKPairedFan( this, fan, isTesting() );

				else if( deviceBase is ModernFormsLight light )
					device_ = new CPLLCSDKPairedLight( this, light, isTesting() );

				// Only fans and lights become paired devices; every other type is ignored.
				if( device_ == null )
					return;

				establishPairedDevice( device_, deviceBase, device_.UxCategory );
				}
			catch( Exception ex )
				{
				onException( "add", ex );
				}
			}

		/// <summary>
		/// Thread pool entry point that adapts the WaitCallback signature to browse().
		/// </summary>
		void browse( object state )
			{
			browse();
			}
		}
	}
