/*
 * Plain data classes that Newtonsoft.Json fills from the device's HTTP replies.
 * MFJSONConfigLegacy, MFJSONConfig and MFJSONGen4Device are the reply shapes used to probe the
 * device generation. MFJSONInfo is the identity reply read during discovery, and MFJSONState is
 * the state reply that the controller and its fan and light read. Properties bind to JSON keys of
 * the same name unless a JsonProperty attribute sets another key.
 */
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
	public class MFJSONConfig
	{
		#region Variable
		private string
		_name,
		_protocol,
		_firmware,
		_rf,
		_certificate;
		#endregion

		#region Properties
		public string Name { get => _name; set { _name = value; } }
		public string Protocol { get => _protocol; set { _protocol = value; } }

		/// <summary>
		/// The JSON key contains a space, so the attribute is needed to bind it to a normal
		/// property name.
		/// </summary>
		[JsonProperty(PropertyName = "Firmware Rev")]
		public string FW { get => _firmware; set { _firmware = value; } }

		[JsonProperty(PropertyName = "RF Rev")]
		public string RF { get => _rf; set { _rf = value; } }

		public string certificateId { get => _certificate; set { _certificate = value; } }
		#endregion
	}

	public class MFJSONConfigLegacy
	{
		#region Variable
		private string
		_type,
		_name,
		_port,
		_hardware,
		_firmware,
		_rf,
		_certificate;
		#endregion

		#region Properties
		/// <summary>
		/// With no attributes, these bind to JSON keys with exactly these short names; a successful
		/// GET into this shape marks the device as generation 2.
		/// </summary>
		public string T { get => _type; set { _type = value; } }
		public string N { get => _name; set { _name = value; } }
		public string PO { get => _port; set { _port = value; } }
		public string HD { get => _hardware; set { _hardware = value; } }
		public string FW { get => _firmware; set { _firmware = value; } }
		public string RF { get => _rf; set { _rf = value; } }
		public string certificateId { get => _certificate; set { _certificate = value; } }
		#endregion
	}

	public class MFJSONGen4Device
	{
		#region Variable
		private string
		_systemType,
		_name,
		_mac;
		#endregion

		#region Properties
		public string systemType { get => _systemType; set { _systemType = value; } }
		public string deviceName { get => _name; set { _name = value; } }
		/// <summary>
		/// systemType must contain "mf" for the probe to treat the device as generation 4.
		/// </summary>
		public string staMac { get => _mac; set { _mac = value; } }
		#endregion
	}

	public class MFJSONInfo
	{
		#region Variable
		private string
		_client,
		_mac,
		_light,
		_fanType,
		_fanMotor,
		_sku,
		_dateCode,
		_lotNumber,
		_owner,
		_name,
		_firmware,
		_mainFirmware;

		private int? _brand;
		#endregion

		#region Properties
		public string clientId { get => _client; set { _client = value; } }
		/// <summary>
		/// identify takes mac first, then clientId, then the address as the device's MAC.
		/// </summary>
		public string mac { get => _mac; set { _mac = value; } }
		/// <summary>
		/// Any non-empty value marks the found device as having a light.
		/// </summary>
		public string lightType { get => _light; set { _light = value; } }
		public string fanType { get => _fanType; set { _fanType = value; } }
		public string fanMotorType { get => _fanMotor; set { _fanMotor = value; } }
		public string productSku { get => _sku; set { _sku = value; } }
		public int? brand { get => _brand; set { _brand = value; } }
		public string dateCode { get => _dateCode; set { _dateCode = value; } }
		public string productionLotNumber { get => _lotNumber; set { _lotNumber = value; } }
		public string owner { get => _owner; set { _owner = value; } }
		public string deviceName { get => _name; set { _name = value; } }
		public string firmwareVersion { get => _firmware; set { _firmware = value; } }
		public string mainMcuFirmwareVersion { get => _mainFirmware; set { _mainFirmware = value; } }
		#endregion
	}

	/// <summary>
	/// Every value field is nullable, so keys missing from a reply stay null and readers apply only
	/// the keys that are present; a partial reply leaves the other state untouched.
	/// </summary>
	public class MFJSONState
	{
		#region Variable
		private string
		_client,
		_direction;

		private bool?
		_fanOn,
		_wind,
		_lightOn,
		_awayMode,
		_adaptiveLearning;

		private int?
		_fanSpeed,
		_lightBrightness,
		_windSpeed;

		private long?
		_fanSleepTimer,
		_lightSleepTimer,
		_fanTimer,
		_lightTimer;
		#endregion

		#region Properties
		public string clientId { get => _client; set { _client = value; } }
		public bool? fanOn { get => _fanOn; set { _fanOn = value; } }
		public int? fanSpeed { get => _fanSpeed; set { _fanSpeed = value; } }
		/// <summary>
		/// Compared against "reverse"; any other non-null text is read as forward.
		/// </summary>
		public string fanDirection { get => _direction; set { _direction = value; } }

		public bool? lightOn { get => _lightOn; set { _lightOn = value; } }
		public int? lightBrightness { get => _lightBrightness; set { _lightBrightness = value; } }

		public bool? wind { get => _wind; set { _wind = value; } }
		public int? windSpeed { get => _windSpeed; set { _windSpeed = value; } }

		/// <summary>
		/// Absolute Unix time in seconds at which the timer ends, or zero or less for no timer, as
		/// the fan reads it.
		/// </summary>
		public long? fanSleepTimer { get => _fanSleepTimer; set { _fanSleepTimer = value; } }
		public long? lightSleepTimer { get => _lightSleepTimer; set { _lightSleepTimer = value; } }

		/// <summary>
		/// Relative seconds left; the fan uses this in preference to fanSleepTimer when both are
		/// present.
		/// </summary>
		public long? fanTimer { get => _fanTimer; set { _fanTimer = value; } }
		public long? lightTimer { get => _lightTimer; set { _lightTimer = value; } }

		public bool? awayModeEnabled { get => _awayMode; set { _awayMode = value; } }

		public bool? adaptiveLearning { get => _adaptiveLearning; set { _adaptiveLearning = value; } }
		#endregion
	}
}
