using System;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECLightDevice
	/// A light: intensity I, hue H, saturation S (relative 0..1), temperature T (Kelvin)
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECLightDevice: SOLNOTECBaseDeviceOnOff
		{
		#region Properties

		public bool isDimmable { get; set; }
		public bool isColor { get; set; }
		public bool isCCT { get; set; }
		public bool hasIntRamp { get; set; }           // the device ramps the intensity by itself
		public bool hasCCTRamp { get; set; }           // the device ramps the temperature by itself

		/// <summary>
		/// The category is derived with isColor first, then isCCT, then isDimmable. For example,
		/// isColor false, isCCT true and isDimmable false gives dimmableTunable.
		/// </summary>
		public SOLNOTECLightCat LightCategory
			{
			get
				{
				if( isColor )
					return isCCT ? SOLNOTECLightCat.colorHSVTunable : SOLNOTECLightCat.colorHSV;
				if( isCCT )
					return SOLNOTECLightCat.dimmableTunable;
				return isDimmable ? SOLNOTECLightCat.dimmable : SOLNOTECLightCat.switched;
				}
			}

		/// <summary>
		/// Mode starts as hsv. The set methods switch it: H and S select hsv, T selects cct.
		/// </summary>
		public SOLNOTECLightMode Mode { get; set; } = SOLNOTECLightMode.hsv;

		/// <summary>
		/// I, H and S are relative 0..1, and IScale, HScale and SScale map them to device values.
		/// </summary>
		public double I { get; set; }
		public double H { get; set; }
		public double S { get; set; }
		public int T { get; set; }
		public long TT { get; set; }                   // transition time in ms

		public SOLNOTECRange cct { get; } = new SOLNOTECRange();
		public SOLNOTECScale IScale { get; } = new SOLNOTECScale();
		public SOLNOTECScale HScale { get; } = new SOLNOTECScale();
		public SOLNOTECScale SScale { get; } = new SOLNOTECScale();

		#endregion

		#region Methods

		// send the intensity
		public virtual void setI()
			{
			onConsole?.Invoke( $"Starting setI for {ID} to {I}" );
			isOn = I > 0;
			}

		public virtual void setH()
			{
			// setH, setS and setT send nothing and only switch Mode. They read values already
			// assigned to H, S or T.
			onConsole?.Invoke( $"Starting setH for {ID} to {H}" );
			Mode = SOLNOTECLightMode.hsv;
			}

		public virtual void setS()
			{
			onConsole?.Invoke( $"Starting setS for {ID} to {S}" );
			Mode = SOLNOTECLightMode.hsv;
			}

		public virtual void setT()
			{
			onConsole?.Invoke( $"Starting setT for {ID} to {T}" );
			Mode = SOLNOTECLightMode.cct;
			}

		// send H + S + I
		public virtual void setHSV()
			{
			onConsole?.Invoke( $"Starting setHSV for {ID} to {H} {S} {I}" );
			// Mode is set and then setI runs, so an override of setI does the sending. H and S are
			// only logged here.
			Mode = SOLNOTECLightMode.hsv;
			setI();
			}

		// send T + I
		public virtual void setTV()
			{
			onConsole?.Invoke( $"Starting setTV for {ID} to {T} {I}" );
			// This is the same pattern with T: Mode switches to cct and the base sends through
			// setI alone.
			Mode = SOLNOTECLightMode.cct;
			setI();
			}

		// ramps run by the device itself (hasIntRamp / hasCCTRamp): a driver that sets the flag starts and stops them here
		public virtual void setIntUp()
			{
			// The base only logs, whatever hasIntRamp or hasCCTRamp hold.
			onConsole?.Invoke( "Starting setIntUp for " + ID );
			}

		public virtual void setIntDown()
			{
			onConsole?.Invoke( "Starting setIntDown for " + ID );
			}

		public virtual void setIntStop()
			{
			onConsole?.Invoke( "Starting setIntStop for " + ID );
			}

		public virtual void setCCTUp()
			{
			onConsole?.Invoke( "Starting setCCTUp for " + ID );
			}

		public virtual void setCCTDown()
			{
			onConsole?.Invoke( "Starting setCCTDown for " + ID );
			}

		public virtual void setCCTStop()
			{
			onConsole?.Invoke( "Starting setCCTStop for " + ID );
			}

		#endregion
		}
	}
