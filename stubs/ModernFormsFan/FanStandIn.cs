// Stand-in for a Modern Forms fan (a device) with its light: the JSON endpoint http://ADDRESS:PORT/mf as the driver
// sends and reads it (generation probe GET, info post {"method":1}, state query {"queryDynamicShadowData":1},
// state keys posted and answered with the new state) and the mDNS answer for _babyfan._tcp (loopback only).
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.ModernForms
{
	public class FanStandIn : IDisposable
	{
		private readonly object _lock = new object();
		private TcpListener _http;
		private UdpClient _mdns;

		public Action<string> onConsole;

		public FanStandIn(IPAddress address, int port)
		{
			Address = address;
			Port = port;
		}

		#region State (readable and settable "at the fan")
		public IPAddress Address { get; private set; }
		public int Port { get; private set; }
		public string Mac { get; set; } = "A0:B1:C2:D3:E4:F5";
		public string DeviceName { get; set; } = "Living Room Fan";
		public string FirmwareVersion { get; set; } = "01.03.0025";
		public bool HasLight { get; set; } = true;
		public bool FanOn { get; set; }
		public int FanSpeed { get; set; } = 3;
		public string FanDirection { get; set; } = "forward";
		public bool Wind { get; set; }
		public int WindSpeed { get; set; } = 2;
		public long FanSleepTimer { get; set; }			// epoch seconds the fan turns off at, 0 = none
		public bool LightOn { get; set; }
		public int LightBrightness { get; set; } = 50;
		public long LightSleepTimer { get; set; }		// epoch seconds the light turns off at, 0 = none
		public bool AwayModeEnabled { get; set; }
		public bool AdaptiveLearning { get; set; }
		public int Reboots { get; set; }
		public bool Silent { get; set; }				// true: drops every request (the fan is offline)
		public string LastPost { get; private set; } = string.Empty;
		public string Instance => "magic-home-" + Mac.Replace(":", string.Empty).ToLowerInvariant();
		#endregion

		#region Start / Stop
		public void Start()
		{
			_http = new TcpListener(Address, Port);
			_http.Start();
			new Thread(serve) { IsBackground = true, Name = "FanStandIn-http" }.Start();

			try
			{
				_mdns = new UdpClient(AddressFamily.InterNetwork);
				_mdns.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
				_mdns.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
				_mdns.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"), IPAddress.Loopback);
				_mdns.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());	// answers leave by lo only
				new Thread(answerMdns) { IsBackground = true, Name = "FanStandIn-mdns" }.Start();
			}
			catch (Exception ex) { onConsole?.Invoke("mDNS not answered: " + ex.Message); }

			onConsole?.Invoke($"Fan {DeviceName} ({Mac}) at http://{Address}:{Port}/mf, mDNS {Instance}._babyfan._tcp.local");
		}

		public void Stop()
		{
			try { _http?.Stop(); } catch { }
			try { _mdns?.Close(); } catch { }
			_http = null;
			_mdns = null;
		}

		public void Dispose() => Stop();
		#endregion

		#region HTTP /mf
		private void serve()
		{
			TcpListener listener = _http;
			while (listener != null)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch { return; }
				ThreadPool.QueueUserWorkItem(_ => handle(client));
			}
		}

		// one request per connection: "METHOD PATH HTTP/1.1", headers, Content-Length body; answered with Connection: close
		private void handle(TcpClient client)
		{
			using (client)
			{
				try
				{
					NetworkStream stream = client.GetStream();
					string head = string.Empty;
					while (!head.EndsWith("\r\n\r\n"))
					{
						int b = stream.ReadByte();
						if (b < 0) return;
						head += (char)b;
					}
					string[] lines = head.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
					string[] request = lines[0].Split(' ');
					int length = 0;
					foreach (string line in lines)
						if (line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) length = int.Parse(line.Substring(15).Trim());
					byte[] content = new byte[length];
					for (int read = 0; read < length; ) read += Math.Max(1, stream.Read(content, read, length - read));
					string body = Encoding.UTF8.GetString(content);

					if (Silent) return;		// the connection closes unanswered: the fan is offline

					string answer = null;
					if (request[1] == "/mf")
					{
						if (request[0] == "GET") answer = config();
						else answer = post(string.IsNullOrWhiteSpace(body) ? new JObject() : JObject.Parse(body));
					}

					onConsole?.Invoke($"{request[0]} {request[1]} {body} -> {answer ?? "404"}");
					byte[] bytes = Encoding.UTF8.GetBytes(answer ?? string.Empty);
					byte[] header = Encoding.ASCII.GetBytes($"HTTP/1.1 {(answer == null ? "404 Not Found" : "200 OK")}\r\nContent-Type: application/json\r\nContent-Length: {bytes.Length}\r\nConnection: close\r\n\r\n");
					stream.Write(header, 0, header.Length);
					stream.Write(bytes, 0, bytes.Length);
				}
				catch (Exception ex) { onConsole?.Invoke("Request failed: " + ex.Message); }
			}
		}

		// generation probe (GET /mf): the legacy configuration
		private string config() => JsonConvert.SerializeObject(new { T = "FAN", N = DeviceName, PO = Port.ToString(), HD = "1", FW = FirmwareVersion, RF = "1.0", certificateId = "MF_" + Mac.Replace(":", string.Empty) });

		private string post(JObject doc)
		{
			lock (_lock)
			{
				LastPost = doc.ToString(Formatting.None);
				if (doc["method"] != null) return info();

				long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				foreach (JProperty key in doc.Properties())
				{
					JToken v = key.Value;
					switch (key.Name)
					{
						case "fanOn": FanOn = (bool)v; break;
						case "fanSpeed": FanSpeed = (int)v; break;
						case "fanDirection": FanDirection = (string)v; break;
						case "wind": Wind = (bool)v; break;
						case "windSpeed": WindSpeed = (int)v; break;
						case "fanTimer": FanSleepTimer = (long)v <= 0 ? 0 : now + (long)v; break;
						case "fanSleepTimer": FanSleepTimer = (long)v; break;
						case "lightOn": LightOn = (bool)v; break;
						case "lightBrightness": LightBrightness = (int)v; break;
						case "lightTimer": LightSleepTimer = (long)v <= 0 ? 0 : now + (long)v; break;
						case "lightSleepTimer": LightSleepTimer = (long)v; break;
						case "awayModeEnabled": AwayModeEnabled = (bool)v; break;
						case "adaptiveLearning": AdaptiveLearning = (bool)v; break;
						case "reboot": if ((bool)v) Reboots++; break;
					}
				}
				return State();
			}
		}

		private string info() => JsonConvert.SerializeObject(new Dictionary<string, object>
		{
			{ "clientId", "MF_" + Mac.Replace(":", string.Empty) }, { "mac", Mac }, { "lightType", HasLight ? "F6IN-120V-R1-30" : string.Empty },
			{ "fanType", "1818-56" }, { "fanMotorType", "DC125X25" }, { "productSku", "FR-W1818-56" }, { "brand", 1 },
			{ "deviceName", DeviceName }, { "firmwareVersion", FirmwareVersion }, { "mainMcuFirmwareVersion", "01.03.3008" }
		});

		// the fan's MFJSONState; a sleep timer that ran out turns its part off
		public string State()
		{
			lock (_lock)
			{
				long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
				if (FanSleepTimer > 0 && FanSleepTimer <= now) { FanOn = false; FanSleepTimer = 0; }
				if (LightSleepTimer > 0 && LightSleepTimer <= now) { LightOn = false; LightSleepTimer = 0; }
				Dictionary<string, object> doc = new Dictionary<string, object>
				{
					{ "clientId", "MF_" + Mac.Replace(":", string.Empty) }, { "fanOn", FanOn }, { "fanSpeed", FanSpeed }, { "fanDirection", FanDirection },
					{ "wind", Wind }, { "windSpeed", WindSpeed }, { "fanSleepTimer", FanSleepTimer },
					{ "awayModeEnabled", AwayModeEnabled }, { "adaptiveLearning", AdaptiveLearning }
				};
				if (HasLight) { doc["lightOn"] = LightOn; doc["lightBrightness"] = LightBrightness; doc["lightSleepTimer"] = LightSleepTimer; }
				return JsonConvert.SerializeObject(doc);
			}
		}

		// a console line "key=value" is applied as if posted: fanOn=false, fanSpeed=5, silent=true
		public void Set(string line)
		{
			int split = line.IndexOf('=');
			if (split <= 0) return;
			string key = line.Substring(0, split).Trim(), value = line.Substring(split + 1).Trim();
			if (key == "silent") { Silent = bool.Parse(value); return; }
			JToken token;
			try { token = JToken.Parse(value); } catch (JsonException) { token = value; }
			post(new JObject { { key, token } });
		}
		#endregion

		#region mDNS _babyfan._tcp
		private void answerMdns()
		{
			UdpClient udp = _mdns;
			while (udp != null)
			{
				IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
				byte[] query;
				try { query = udp.Receive(ref remote); }
				catch (SocketException) { return; }
				catch (ObjectDisposedException) { return; }

				try
				{
					// answer queries only, only from this machine (lo sends from 127.0.0.1, or 0.0.0.0 without a route source), only for _babyfan._tcp.local
					bool local = IPAddress.IsLoopback(remote.Address) || remote.Address.Equals(IPAddress.Any);
					if (Silent || query.Length < 12 || (query[2] & 0x80) != 0 || !local || !asks(query, "_babyfan._tcp.local")) continue;
					byte[] answer = mdnsAnswer();
					udp.Send(answer, answer.Length, new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353));
					if (IPAddress.IsLoopback(remote.Address)) udp.Send(answer, answer.Length, remote);
					onConsole?.Invoke($"mDNS answered {remote}: {Instance}");
				}
				catch (Exception ex) { onConsole?.Invoke("mDNS failed: " + ex.Message); }
			}
		}

		private static bool asks(byte[] query, string service)
		{
			int questions = (query[4] << 8) | query[5], at = 12;
			for (int q = 0; q < questions && at < query.Length; q++)
			{
				List<string> labels = new List<string>();
				while (at < query.Length && query[at] != 0)
				{
					labels.Add(Encoding.UTF8.GetString(query, at + 1, query[at]));
					at += query[at] + 1;
				}
				at += 5;
				if (string.Equals(string.Join(".", labels), service, StringComparison.OrdinalIgnoreCase)) return true;
			}
			return false;
		}

		// PTR service -> instance, SRV instance -> host:port, TXT instance, A host -> address
		private byte[] mdnsAnswer()
		{
			string service = "_babyfan._tcp.local", instance = Instance + "." + service, host = Instance + ".local";
			List<byte> packet = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0 };

			record(packet, service, 12, 0x0001, name(instance));

			List<byte> srv = new List<byte> { 0, 0, 0, 0, (byte)(Port >> 8), (byte)Port };
			srv.AddRange(name(host));
			record(packet, instance, 33, 0x8001, srv.ToArray());

			List<byte> txt = new List<byte>();
			foreach (string entry in new[] { "mac=" + Mac, "name=" + DeviceName })
			{
				byte[] bytes = Encoding.UTF8.GetBytes(entry);
				txt.Add((byte)bytes.Length);
				txt.AddRange(bytes);
			}
			record(packet, instance, 16, 0x8001, txt.ToArray());

			record(packet, host, 1, 0x8001, Address.GetAddressBytes());
			return packet.ToArray();
		}

		private static void record(List<byte> packet, string owner, int type, int cls, byte[] data)
		{
			packet.AddRange(name(owner));
			packet.AddRange(new byte[] { (byte)(type >> 8), (byte)type, (byte)(cls >> 8), (byte)cls, 0, 0, 0, 120, (byte)(data.Length >> 8), (byte)data.Length });
			packet.AddRange(data);
		}

		private static byte[] name(string value)
		{
			List<byte> bytes = new List<byte>();
			foreach (string label in value.Split('.'))
			{
				byte[] text = Encoding.UTF8.GetBytes(label);
				bytes.Add((byte)text.Length);
				bytes.AddRange(text);
			}
			bytes.Add(0);
			return bytes.ToArray();
		}
		#endregion
	}
}
