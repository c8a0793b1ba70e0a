/*
 * Controls one networked fan controller over HTTP. It probes the device generation, posts state
 * changes as JSON to "/mf", and passes each parsed state reply to its fan and light children.
 * onUpdate is raised only when a child's rendered state changes. A single lock serialises use of
 * the shared HTTP client, and online status and the polling helper are updated after that lock is
 * released. The static Discover and identify find devices over mDNS without an instance.
 */
using System;
using System.Collections.Generic;
using System.Net;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
	public partial class SOLNOTECModernForms : SOLNOTECBaseActions
	{
		#region Variable
		/// <summary>
		/// Guards _http and _address and is held for the whole request, so two commands never use
		/// the client at the same time.
		/// </summary>
		private readonly object _lock = new object();
		private SOLNOTECHttp _http;
		private SOLNOTECPolling _polling;
		/// <summary>
		/// Last ToString text of each child, used to skip onUpdate when a reply changes nothing
		/// visible.
		/// </summary>
		private string _lastFanState = string.Empty, _lastLightState = string.Empty;

		private string
		_address = string.Empty,
		_mac = string.Empty,
		_name = string.Empty,
		_firmwareRev = string.Empty;

		private int _generation;

		public Action onInvalidAddress;

		private bool

		_hasLight,
		_hasWind,
		_hasRelativeTimers,
		_awayMode,
		_adaptiveLearning,
		_isOnline;

		private ModernFormsFan _fan;
		private ModernFormsLight _light;
		private int _pollingSeconds = 30;
		#endregion

		#region Constructor

		public SOLNOTECModernForms() { }
		#endregion

		#region Properties
		public string Address => _address;
		private void _addressSet(string address) => _address = address;

		public string MAC => _mac;
		private void _macSet(string MAC) => _mac = MAC;

		public string Name => _name;
		private void _nameSet(string name) => _name = name;

		public string FirmwareVersion => _firmwareRev;
		private void _firmwareRevSet(string firmware) => _firmwareRev = firmware;

		public int Generation => _generation;
		private void _generationSet(int generation) => _generation = generation;

		public bool hasLight => _hasLight;
		private void _hasLightSet(bool on) => _hasLight = on;

		public bool hasWind => _hasWind;
		private void _hasWindSet(bool on) => _hasWind = on;

		public bool hasRelativeTimers => _hasRelativeTimers;
		private void _hasRelativeTimersSet(bool on) => _hasRelativeTimers = on;

		public bool awayMode => _awayMode;
		private void _awayModeSet(bool on) => _awayMode = on;

		public bool adaptiveLearning => _adaptiveLearning;
		private void _adaptiveLearningSet(bool on) => _adaptiveLearning = on;

		public bool isOnline => _isOnline;
		private void _isOnlineSet(bool on) => _isOnline = on;

		public int pollingSeconds { get => _pollingSeconds; set { _pollingSeconds = value; } }

		public ModernFormsFan Fan => _fan;
		private void _fanSet(ModernFormsFan fan) => _fan = fan;

		public ModernFormsLight Light => _light;
		private void _lightSet(ModernFormsLight light) => _light = light;
		#endregion

		#region Methods
		/// <summary>
		/// Passes the logger to members that already exist; objects created after this call are not
		/// updated here.
		/// </summary>
		public void setConsole(Action<string> console)
		{
			onConsole = console;
			onConsole?.Invoke("Console setup");
			if (_http != null) _http.onConsole = console;
			if (_polling != null) _polling.onConsole = console;
			if (Fan != null) Fan.onConsole = console;
			if (Light != null) Light.onConsole = console;
		}

		public void setAddress(string address)
		{
			onConsole?.Invoke("Setting device address: " + address);
			// Null, empty or unchanged addresses are ignored, so nothing is relinked or polled.
			if (string.IsNullOrEmpty(address) || address == Address) return;

			lock (_lock)
			{
				_addressSet(address.Trim());
				_http?.Link($"http://{Address}/mf", 5);
			}

			// Runs after the lock is released, so the immediate poll does not start while this
			// method holds it.
			_polling?.PollNow();
		}

		public override void Dispose()
		{
			onConsole?.Invoke($"Disposing device {Address}");
			// Polling stops before the HTTP client goes away, and both are nulled, so
			// _postJSONState afterwards returns null without sending.
			_polling?.Dispose();
			_polling = null;

			_http?.Dispose();
			_http = null;
		}

		/// <summary>
		/// _http must be non-null. The probes run in order: a successful GET of "/mf" means
		/// generation 2, then a successful empty POST to "/mf" means generation 3. A
		/// "/camera/command" metadata POST whose systemType contains "mf" means generation 4, which
		/// is reported through onError and returns false. If none match, onInvalidAddress fires
		/// after the lock is released; the generation 4 path does not fire it.
		/// </summary>
		private bool _initialize()
		{
			onConsole?.Invoke("Starting _initialize");
			lock (_lock)
			{
				_http.getJSON<MFJSONConfigLegacy>("/mf", 1);
				if (_http.Response?.StatusCode == HttpStatusCode.OK)
				{
					_generationSet(2);
					return true;
				}

				_http.postJSON<MFJSONConfig>("/mf", new Dictionary<string, object>(), 1);
				if (_http.Response?.StatusCode == HttpStatusCode.OK)
				{
					_generationSet(3);
					return true;
				}

				MFJSONGen4Device device = _http.postJSON<MFJSONGen4Device>("/camera/command", new Dictionary<string, object> { { "metadata", true } }, 1);
				if (device?.systemType != null && device.systemType.Contains("mf"))
				{
					_generationSet(4);
					onError?.Invoke($"ModernForms {Address} Gen 4 register not supported.");
					return false;
				}
			}

			onInvalidAddress?.Invoke();
			return false;
		}
		#endregion

		#region Device Commands
		public void setAwayMode(bool on)
		{
			onConsole?.Invoke($"Starting setAwayMode: {on}");
			_postJSONState(new Dictionary<string, object> { { "awayModeEnabled", on } });
		}

		public void setAdaptiveLearning(bool on)
		{
			onConsole?.Invoke($"Starting setAdaptiveLearning: {on}");
			_postJSONState(new Dictionary<string, object> { { "adaptiveLearning", on } });
		}

		public void reboot()
		{
			onConsole?.Invoke("Starting reboot");
			_postJSONState(new Dictionary<string, object> { { "reboot", true } });
		}

		internal void _postJSONTimer(bool forFan, int seconds)
		{
			onConsole?.Invoke($"Starting _postJSONTimer for {(forFan ? "FAN" : "LIGHT")} To {seconds}");
			// Clamped to one day, e.g. 90000 becomes 86400. Relative-timer devices get the seconds
			// as they are. Others get an absolute Unix time, e.g. 600 at now 1000000 sends
			// 1000600, while 0 stays 0 to clear the timer.
			seconds = Math.Min(Math.Max(seconds, 0), 86400);
			if (hasRelativeTimers)
			{
				_postJSONState(new Dictionary<string, object> { { (forFan ? "fanTimer" : "lightTimer"), seconds } });
			}
			else
			{
				_postJSONState(new Dictionary<string, object> { { (forFan ? "fanSleepTimer" : "lightSleepTimer"), (seconds == 0 ? 0 : DateTimeOffset.UtcNow.ToUnixTimeSeconds() + seconds) } });
			}
		}

		/// <summary>
		/// Returns the parsed reply only for HTTP 200; another status, a null client or an
		/// exception gives null. Success or failure goes to _isOnlineCheck and the polling helper,
		/// but a null client returns before either is told.
		/// </summary>
		private T _postJSONState<T>(Dictionary<string, object> doc) where T : class
		{
			onConsole?.Invoke($"Starting _postJSONState: {typeof(T).Name}");
			try
			{
				T data;
				bool success;
				lock (_lock)
				{
					if (_http == null) return null;
					data = _http.postJSON<T>("/mf", doc, 1);
					success = _http.Response?.StatusCode == HttpStatusCode.OK;
				}

				_isOnlineCheck(success);
				if (success) _polling?.Succeeded(); else _polling?.Failed();

				return success ? data : null;
			}
			catch (Exception exception) { onException?.Invoke("Responding to error", exception); }
			return null;
		}

		/// <summary>
		/// Acts only on transitions, so repeated results do not flood onUpdate; on a change, each
		/// existing child gets isAvailable set and one onUpdate.
		/// </summary>
		private void _isOnlineCheck(bool success)
		{
			if (success == isOnline) return;

			onConsole?.Invoke($"Starting _isOnlineCheck for {Address} success:{success}");
			_isOnlineSet(success);

			if (Fan != null)
			{
				Fan.isAvailable = success;
				onUpdate?.Invoke(Fan);
			}

			if (Light != null)
			{
				Light.isAvailable = success;
				onUpdate?.Invoke(Light);
			}
		}

		private void _jsonProcessState(MFJSONState doc)
		{
			onConsole?.Invoke($"Processing _jsonProcessState for {Address}");
			// Stored only when present in the reply; these raise no update here.
			if (doc.awayModeEnabled.HasValue) _awayModeSet((bool)doc.awayModeEnabled);
			if (doc.adaptiveLearning.HasValue) _adaptiveLearningSet((bool)doc.adaptiveLearning);

			if (Fan != null)
			{
				Fan._jsonProcessState(doc);
				string json = Fan.ToString();
				// The first reply always differs from the initial empty string, so it always
				// raises onUpdate.
				if (json != _lastFanState)
				{
					_lastFanState = json;
					onUpdate?.Invoke(Fan);
				}
			}

			if (Light != null)
			{
				Light._jsonProcessState(doc);
				string json = Light.ToString();
				if (json != _lastLightState)
				{
					_lastLightState = json;
					onUpdate?.Invoke(Light);
				}
			}
		}
		#endregion

		#region Static Methods
		public static List<SOLNOTECModernFormsFound> Discover(int seconds = 3, Action<string> console = null, Action<string, Exception> exception = null)
		{
			if (console != null) console($"Starting device discovering for {seconds} seconds");
			List<SOLNOTECModernFormsFound> found = new List<SOLNOTECModernFormsFound>();
			try
			{
				// Any failure while browsing or probing is reported through exception, and the
				// devices found so far are still returned.
				SOLNOTECMdns discover = new SOLNOTECMdns();
				discover.onConsole = console;
				discover.onException = exception;

				foreach (SOLNOTECMdnsService service in discover.Browse("_babyfan._tcp", seconds))
				{
					// Only services with this name prefix and a reported address are probed; each
					// one identify answers is kept with its mDNS name.
					if (service.Name.StartsWith("magic-home-", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(service.Address))
					{
						SOLNOTECModernFormsFound device = identify(service.Address, console);
						if (device != null) { device.Instance = service.Name; found.Add(device); }
					}
				}
			}
			catch (Exception ex) { if (exception != null) exception("Failed to discover devices", ex); }

			if (console != null) console($"Finished device discovering, found {found.Count} devices");
			return found;
		}

		public static SOLNOTECModernFormsFound identify(string address, Action<string> console = null)
		{
			if (console != null) console("Starting identify for " + address);
			// Uses its own client, disposed on return, so it touches no instance's lock or state.
			using (SOLNOTECHttp http = new SOLNOTECHttp(false))
			{
				http.onConsole = console;
				http.TimeOut = 5;
				http.Link($"http://{address}/mf", 5);

				MFJSONInfo info = http.postJSON<MFJSONInfo>("/mf", new Dictionary<string, object> { { "method", 1 } }, 1);
				// A non-200 status or an empty parse means the address is not treated as such a
				// device, and null is returned.
				if (http.Response?.StatusCode != HttpStatusCode.OK || info == null) return null;

				string mac = !string.IsNullOrEmpty(info.mac) ? info.mac : (info.clientId ?? address);
				return new SOLNOTECModernFormsFound { Address = address, MAC = mac, Name = string.IsNullOrEmpty(info.deviceName) ? $"ModernForms {mac}" : info.deviceName, hasLight = !string.IsNullOrEmpty(info.lightType) };
			}
		}
		#endregion
	}

	public class SOLNOTECModernFormsFound
	{
		#region Variable
		private string
		_instance = string.Empty,
		_address = string.Empty,
		_mac = string.Empty,
		_name = string.Empty;

		private bool _hasLight;
		#endregion

		#region Constructor
		public SOLNOTECModernFormsFound() { }
		#endregion

		#region Properties
		public string Instance { get => _instance; set { _instance = value; } }
		public string Address { get => _address; set { _address = value; } }
		public string MAC { get => _mac; set { _mac = value; } }
		public string Name { get => _name; set { _name = value; } }
		public bool hasLight { get => _hasLight; set { _hasLight = value; } }
		#endregion

		#region Methods
		public override string ToString()
		{
			return Name + " Address: " + Address + " MAC: " + MAC + " " + (hasLight ? "[Light]" : string.Empty);
		}
		#endregion
	}
}
