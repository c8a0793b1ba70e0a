using System;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECRelayDevice
	/// A relay: closed is on, open is off
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECRelayDevice: SOLNOTECBaseDeviceOpenCloseStop
		{
		#region Properties

		// the relay as its base device (names its UI controls)
		public SOLNOTECBaseDevice Base => this;

		#endregion

		#region Methods

		// drive the relay from a value: on when above 0
		public virtual void setFb( double value )
			{
			onConsole?.Invoke( $"Starting setFb for {ID} to {value}" );
			// Above 0 goes to setOn and then setClose, so state becomes closed. Zero, negatives
			// and NaN go to setOff, which opens.
			if( value > 0 )
				setOn();
			else
				setOff();
			}

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECButtonDevice
	/// A push button: on while pressed
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECButtonDevice: SOLNOTECBaseDeviceOnOff
		{
		#region Methods

		public virtual void setPress()
			{
			onConsole?.Invoke( "Starting setPress for " + ID );
			// Press and release map to on and off, so the button reads on while pressed.
			setOn();
			}

		public virtual void setRelease()
			{
			onConsole?.Invoke( "Starting setRelease for " + ID );
			setOff();
			}

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECListButtonsDevice
	/// A list of buttons, each pressed with its values
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECListButtonsDevice: SOLNOTECBaseDevice
		{
		#region Methods

		public virtual void setPress( int index, string[] values )
			{
			// Null values are logged as an empty list. The index is not checked.
			onConsole?.Invoke( $"Starting setPress for {ID} button {index} values {string.Join( ",", values ?? new string[ 0 ] )}" );
			}

		#endregion
		}
	}
