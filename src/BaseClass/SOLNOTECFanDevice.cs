/*
 * Defines a light channel that other devices hold, and a fan built on the open/close/stop base, so
 * closing the fan turns it on. The fan keeps capability flags (has*), UI visibility flags (show*,
 * which start true) and its current values. Each setFan* method logs via onConsole and stores its
 * argument in the matching field or range value, with no range check in these base methods. The
 * three light channels are changed through the inherited setLightOn, setLightOff and
 * setLightLevel, which take the channel to act on.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECLightChannel
	/// A light inside another device (fan, fireplace): light, up light, down light
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECLightChannel
		{
		#region Properties

		public bool isPresent { get; set; }
		public bool hasLevel { get; set; }
		/// <summary>
		/// isShown starts true while isPresent starts false, so a new channel counts as shown but
		/// not present until isPresent is set.
		/// </summary>
		public bool isShown { get; set; } = true;
		public bool isOn { get; set; }
		/// <summary>
		/// Neither the setter nor setLightLevel enforces the 0..1 range.
		/// </summary>
		public double level { get; set; }              // 0..1

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECFanDevice
	/// A fan: closed is on, open is off
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECFanDevice: SOLNOTECBaseDeviceOpenCloseStop
		{
		#region Properties

		public bool hasSetSpeed { get; set; }
		public bool hasDirection { get; set; }
		public bool hasBreeze { get; set; }
		public bool hasBreezeSpeed { get; set; }
		public bool hasSleepTimer { get; set; }
		public bool hasOscillate { get; set; }
		public bool hasPresets { get; set; }

		public bool showSpeed { get; set; } = true;
		public bool showDirection { get; set; } = true;
		public bool showBreeze { get; set; } = true;
		public bool showBreezeSpeed { get; set; } = true;
		public bool showOscillate { get; set; } = true;
		public bool showPresets { get; set; } = true;
		public bool showSleepTimer { get; set; } = true;

		/// <summary>
		/// These are get-only ranges. setFanSpeed and setFanBreezeSpeed store a long as the double
		/// value, so 3 becomes 3.0, and min, max and step are left alone.
		/// </summary>
		public SOLNOTECRange speed { get; } = new SOLNOTECRange();
		public SOLNOTECRange breezeSpeed { get; } = new SOLNOTECRange();
		public bool isReverse { get; set; }
		public bool breeze { get; set; }
		public bool oscillate { get; set; }
		public string preset { get; set; } = string.Empty;
		public List<string> presets { get; } = new List<string>();
		/// <summary>
		/// setFanSleepTimer stores the seconds as given, and nothing in this class counts them
		/// down.
		/// </summary>
		public long sleepTimer { get; set; }           // remaining seconds

		/// <summary>
		/// Each channel is a fixed instance, so callers pass fan.light, fan.upLight or
		/// fan.downLight to the inherited light setters.
		/// </summary>
		public SOLNOTECLightChannel light { get; } = new SOLNOTECLightChannel();
		public SOLNOTECLightChannel upLight { get; } = new SOLNOTECLightChannel();
		public SOLNOTECLightChannel downLight { get; } = new SOLNOTECLightChannel();

		#endregion

		#region Methods

		public virtual void setFanSpeed( long value )
			{
			onConsole?.Invoke( $"Starting setFanSpeed for {ID} to {value}" );
			speed.value = value;
			}

		public virtual void setFanDirection( bool reverse )
			{
			onConsole?.Invoke( $"Starting setFanDirection for {ID} to {reverse}" );
			isReverse = reverse;
			}

		public virtual void setFanBreeze( bool on )
			{
			onConsole?.Invoke( $"Starting setFanBreeze for {ID} to {on}" );
			breeze = on;
			}

		public virtual void setFanBreezeSpeed( long value )
			{
			onConsole?.Invoke( $"Starting setFanBreezeSpeed for {ID} to {value}" );
			breezeSpeed.value = value;
			}

		public virtual void setFanSleepTimer( long seconds )
			{
			onConsole?.Invoke( $"Starting setFanSleepTimer for {ID} to {seconds}" );
			sleepTimer = seconds;
			}

		public virtual void setFanOscillate( bool on )
			{
			onConsole?.Invoke( $"Starting setFanOscillate for {ID} to {on}" );
			oscillate = on;
			}

		public virtual void setFanPreset( string value )
			{
			onConsole?.Invoke( $"Starting setFanPreset for {ID} to {value}" );
			preset = value;
			}

		#endregion
		}
	}
