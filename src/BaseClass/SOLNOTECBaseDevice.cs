using System;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECBaseDevice
	/// The root of the device model: what the platform knows of any device
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECBaseDevice
		{
		#region Events

		public Action<string> onConsole;

		#endregion

		#region Properties

		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string Address { get; set; } = string.Empty;
		public string Manufacturer { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public string SerialNumber { get; set; } = string.Empty;
		public string URL { get; set; } = string.Empty;

		public bool isOn { get; set; }
		public bool isAvailable { get; set; } = true;    // the owner clears it while the device does not answer
		public bool isInitialized { get; set; }

		/// <summary>
		/// Nothing here keeps pollingSeconds between pollingMin and pollingMax; the ModernForms
		/// devices set those bounds to 1 and 300.
		/// </summary>
		public bool hasPolling { get; set; }
		public int pollingSeconds { get; set; }
		public int pollingMin { get; set; }
		public int pollingMax { get; set; }

		#endregion

		#region Methods

		// refresh the device state once, now
		public virtual void pollingUpdate()
			{
			// The base only logs. Overrides call base first, so this line is printed before their
			// own work.
			onConsole?.Invoke( "Starting pollingUpdate for " + ID );
			}

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// A device that is switched on and off
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECBaseDeviceOnOff: SOLNOTECBaseDevice
		{
		#region Methods

		public virtual void setOn()
			{
			onConsole?.Invoke( "Starting setOn for " + ID );
			// On and off are recorded locally only; a subclass override does the sending.
			isOn = true;
			}

		public virtual void setOff()
			{
			onConsole?.Invoke( "Starting setOff for " + ID );
			isOn = false;
			}

		// the lights a fan or a fireplace holds

		public virtual void setLightOn( SOLNOTECLightChannel channel )
			{
			onConsole?.Invoke( "Starting setLightOn for " + ID );
			// The channel belongs to the caller. A null channel throws NullReferenceException
			// after the log line.
			channel.isOn = true;
			}

		public virtual void setLightOff( SOLNOTECLightChannel channel )
			{
			onConsole?.Invoke( "Starting setLightOff for " + ID );
			channel.isOn = false;
			}

		public virtual void setLightLevel( SOLNOTECLightChannel channel, double level )
			{
			onConsole?.Invoke( $"Starting setLightLevel for {ID} to {level}" );
			// The level is stored without clamping to 0..1.
			channel.level = level;
			}

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// A device that opens, closes and stops: closed is on, open is off
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECBaseDeviceOpenCloseStop: SOLNOTECBaseDeviceOnOff
		{
		#region Properties

		public SOLNOTECMoveState state { get; set; } = SOLNOTECMoveState.unknown;
		/// <summary>
		/// Only opening and closing count as moving; stopped, unknown, opened and closed do not.
		/// </summary>
		public bool isMoving => state == SOLNOTECMoveState.opening || state == SOLNOTECMoveState.closing;
		public bool hasStop { get; set; }

		public long transitionOpen { get; set; }         // ms, 0 = no transition
		public long transitionClose { get; set; }        // ms, 0 = no transition

		#endregion

		#region Methods

		public override void setOn()
			{
			// On is routed to close so that on and closed stay one state. An override of setClose
			// therefore changes setOn too.
			setClose();
			}

		public override void setOff()
			{
			setOpen();
			}

		public virtual void setOpen()
			{
			onConsole?.Invoke( "Starting setOpen for " + ID );
			// isOn and state are written together so that they cannot disagree.
			isOn = false;
			state = SOLNOTECMoveState.opened;
			}

		public virtual void setClose()
			{
			onConsole?.Invoke( "Starting setClose for " + ID );
			isOn = true;
			state = SOLNOTECMoveState.closed;
			}

		public virtual void setStop()
			{
			onConsole?.Invoke( "Starting setStop for " + ID );
			// Stop changes only state; isOn keeps its last value.
			state = SOLNOTECMoveState.stopped;
			}

		#endregion
		}
	}
