/*
 * Models a fireplace as an on/off device with a flame range, a blower fan and three light
 * channels. setFlame and setFanSpeed log and then store a long into the range's double value
 * without bounds checks. setFanOn and setFanOff only flip fanIsOn, which is separate from the
 * inherited isOn of the fireplace itself.
 */
using System;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECFirePlaceDevice
	/// A fireplace: flame, blower fan and its lights
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECFirePlaceDevice: SOLNOTECBaseDeviceOnOff
		{
		#region Properties

		public bool hasSetFlame { get; set; }
		public SOLNOTECRange flame { get; } = new SOLNOTECRange();

		/// <summary>
		/// None of the methods here read hasFan or hasSetFan before acting.
		/// </summary>
		public bool hasFan { get; set; }
		public bool fanIsOn { get; set; }
		public bool hasSetFan { get; set; }
		public SOLNOTECRange fanSpeed { get; } = new SOLNOTECRange();

		public SOLNOTECLightChannel light { get; } = new SOLNOTECLightChannel();
		public SOLNOTECLightChannel upLight { get; } = new SOLNOTECLightChannel();
		public SOLNOTECLightChannel downLight { get; } = new SOLNOTECLightChannel();

		#endregion

		#region Methods

		public virtual void setFlame( long value )
			{
			onConsole?.Invoke( $"Starting setFlame for {ID} to {value}" );
			flame.value = value;
			}

		public virtual void setFanOn()
			{
			onConsole?.Invoke( "Starting setFanOn for " + ID );
			fanIsOn = true;
			}

		public virtual void setFanOff()
			{
			onConsole?.Invoke( "Starting setFanOff for " + ID );
			fanIsOn = false;
			}

		public virtual void setFanSpeed( long value )
			{
			onConsole?.Invoke( $"Starting setFanSpeed for {ID} to {value}" );
			fanSpeed.value = value;
			}

		#endregion
		}
	}
