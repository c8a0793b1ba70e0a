using System;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECRange
	/// A value and its bounds (speed, flame, set points, colour temperature)
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECRange
		{
		#region Properties

		/// <summary>
		/// Nothing keeps min at or below max or value within bounds, and step is stored but never
		/// applied.
		/// </summary>
		public double min { get; set; }
		public double max { get; set; }
		public double step { get; set; }
		public double value { get; set; }

		#endregion

		#region Methods

		public override string ToString()
			{
			return $"Value: {value} Min: {min} Max: {max} Step: {step}";
			}

		#endregion
		}

	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.SOLNOTECScale
	/// Linear map between the relative level 0..1 and the device range deviceMin..deviceMax
	/// </summary>
	///////////////////////////////////////////////

	public class SOLNOTECScale
		{
		#region Properties

		public double deviceMin { get; set; }
		public double deviceMax { get; set; }

		#endregion

		#region Methods

		// relative level 0..1 to the device value
		public long toDevice( double level )
			{
			// The level is clamped to 0..1 before mapping. On 0..100, level 0.456 gives 45.6 and
			// then 46, while 1.2 gives 100. Math.Round rounds half to even, so 0.125 gives 12.
			return (long)Math.Round( deviceMin + Math.Min( 1d, Math.Max( 0d, level ) ) * ( deviceMax - deviceMin ) );
			}

		// device value to the relative level 0..1
		public double fromDevice( double raw )
			{
			double span = deviceMax - deviceMin;
			// A zero span returns 0 rather than dividing by zero.
			if( span == 0 )
				return 0d;

			// On 0..100, raw 50 gives 0.5, raw 150 gives 1 and raw -5 gives 0.
			return Math.Min( 1d, Math.Max( 0d, ( raw - deviceMin ) / span ) );
			}

		#endregion
		}
	}
