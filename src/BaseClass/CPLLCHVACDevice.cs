/*
 * Models a thermostat on top of SOLNOTECBaseDevice: capability flags, mode dictionaries, the
 * current selections and three set-point ranges. Each change* and set*Temp method logs through
 * onConsole and then writes only its local field or range value. None of them clamps to the range
 * bounds or checks the mode against the dictionaries. sync reuses pollingUpdate to refresh the
 * state.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass
	{
	///////////////////////////////////////////////
	/// <summary>
	/// SOLNOTEC.BaseClass.CPLLCHVACDevice
	/// A thermostat: modes, fan/swing/smart modes, set points and readings
	/// </summary>
	///////////////////////////////////////////////

	public class CPLLCHVACDevice: SOLNOTECBaseDevice
		{
		#region Properties

		public bool hasThermostat { get; set; }
		public bool isCentigrade { get; set; }
		public bool hasHumidity { get; set; }
		public bool hasModes { get; set; }
		public bool hasFan { get; set; }
		public bool hasSwing { get; set; }
		public bool hasSmart { get; set; }
		public bool hasSync { get; set; }
		public bool hasCurrentTemp { get; set; }
		public bool useSingleSetPoint { get; set; }

		public double humidity { get; set; }
		public double currentTemp { get; set; }

		/// <summary>
		/// Get-only, so each dictionary instance stays fixed per device and callers change only its
		/// entries.
		/// </summary>
		public Dictionary<string, string> modes { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> fanModes { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> swingModes { get; } = new Dictionary<string, string>();
		public Dictionary<string, string> smartModes { get; } = new Dictionary<string, string>();

		public string currentMode { get; set; } = string.Empty;
		public string currentFanMode { get; set; } = string.Empty;
		public string currentSwing { get; set; } = string.Empty;
		public string currentSmart { get; set; } = string.Empty;

		/// <summary>
		/// setHeatTemp, setCoolTemp and setAutoTemp write only value. For example, setCoolTemp(24)
		/// leaves cool.min, max and step unchanged.
		/// </summary>
		public SOLNOTECRange heat { get; } = new SOLNOTECRange();
		public SOLNOTECRange cool { get; } = new SOLNOTECRange();
		public SOLNOTECRange auto { get; } = new SOLNOTECRange();

		#endregion

		#region Methods

		public virtual void changeMode( string mode )
			{
			// When onConsole is null, ?.Invoke skips the log and the field is still written.
			onConsole?.Invoke( $"Starting changeMode for {ID} to {mode}" );
			currentMode = mode;
			}

		public virtual void changeFanMode( string mode )
			{
			onConsole?.Invoke( $"Starting changeFanMode for {ID} to {mode}" );
			currentFanMode = mode;
			}

		public virtual void changeSwingMode( string mode )
			{
			onConsole?.Invoke( $"Starting changeSwingMode for {ID} to {mode}" );
			currentSwing = mode;
			}

		public virtual void changeSmartMode( string mode )
			{
			onConsole?.Invoke( $"Starting changeSmartMode for {ID} to {mode}" );
			currentSmart = mode;
			}

		public virtual void setHeatTemp( double value )
			{
			onConsole?.Invoke( $"Starting setHeatTemp for {ID} to {value}" );
			heat.value = value;
			}

		public virtual void setCoolTemp( double value )
			{
			onConsole?.Invoke( $"Starting setCoolTemp for {ID} to {value}" );
			cool.value = value;
			}

		public virtual void setAutoTemp( double value )
			{
			onConsole?.Invoke( $"Starting setAutoTemp for {ID} to {value}" );
			auto.value = value;
			}

		// bring the device and the model back in step
		public virtual void sync()
			{
			onConsole?.Invoke( "Starting sync for " + ID );
			// The base pollingUpdate only logs, so sync does more only where a subclass overrides
			// pollingUpdate.
			pollingUpdate();
			}

		#endregion
		}
	}
