/*
 * Exercises each support class against loopback servers the tests build themselves or inside temp
 * folders, and checks both its normal job and its error path. Loop finds free ports by binding to
 * port 0, serves HttpListener requests on a background thread, creates unique temp folders and
 * waits on conditions with a timeout. The timing tests rely on real sleeps and wall-clock margins.
 * The logger and fill-in tests change process-wide state: the working directory and the
 * /user/fillins folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.Support;
using Xunit;

namespace SOLNOTEC.Tests
{
	// Support classes: each one's job on loopback or in a temp folder, and the error path it checks.
	internal static class Loop
	{
		/// <summary>
		/// SpinUntil returns false on timeout instead of throwing, so callers wrap it in
		/// Assert.True.
		/// </summary>
		public static bool Wait(Func<bool> done, int ms = 3000)
		{
			return SpinWait.SpinUntil(done, ms);
		}

		public static int TcpPort()
		{
			// Port 0 lets the OS choose a free port. The listener is stopped right after its port
			// is read, so the caller can bind that port again.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static int UdpPort()
		{
			// The UDP client is disposed when the using block ends, which releases the port before
			// it is returned.
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
		}

		// HttpListener on 127.0.0.1 answering each request with handle(context) until stopped
		public static HttpListener Serve(int port, Action<HttpListenerContext> handle)
		{
			var server = new HttpListener();
			server.Prefixes.Add($"http://127.0.0.1:{port}/");
			server.Start();
			new Thread(() =>
			{
				while (server.IsListening)
				{
					// Every exception is swallowed. A failing handler therefore does not end the
					// loop, and when Close throws from GetContext, IsListening turns false and the
					// thread exits.
					try { handle(server.GetContext()); }
					catch { }
				}
			}) { IsBackground = true }.Start();
			return server;
		}

		public static string Temp()
		{
			// The "N" format gives 32 hex digits without hyphens, so each call gets a folder of
			// its own.
			string dir = Path.Combine(Path.GetTempPath(), "suptest-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}

	public class NetworkSupportTests
	{
		[Fact]
		public void HttpGetsAndPostsJsonAndReportsStatusAndFailures()
		{
			int port = Loop.TcpPort();
			var server = Loop.Serve(port, context =>
			{
				string body = new StreamReader(context.Request.InputStream).ReadToEnd();
				string path = context.Request.Url.AbsolutePath;
				// "/missing" answers 404, "/echo" returns the request body and every other path
				// returns {"a":1}.
				context.Response.StatusCode = path == "/missing" ? 404 : 200;
				byte[] reply = Encoding.UTF8.GetBytes(path == "/echo" ? body : "{\"a\":1}");
				context.Response.OutputStream.Write(reply, 0, reply.Length);
				context.Response.Close();
			});
			try
			{
				var http = new SOLNOTECHttp();
				Assert.True(http.Link($"http://127.0.0.1:{port}/"));
				// The relative path "ok" is resolved against the address given to Link, so the
				// request goes to /ok.
				Assert.Equal(1, http.getJSON<Dictionary<string, int>>("ok")["a"]);
				Assert.Equal(HttpStatusCode.OK, http.Response.StatusCode);
				Assert.Equal(2, http.postJSON<Dictionary<string, int>>("echo", new Dictionary<string, object> { { "a", 2 } })["a"]);
				// A 404 makes getJSON return null, while Response still records NotFound.
				Assert.Null(http.getJSON<Dictionary<string, int>>("missing"));
				Assert.Equal(HttpStatusCode.NotFound, http.Response.StatusCode);
				http.Dispose();
			}
			finally { server.Close(); }

			int exceptions = 0;
			var refused = new SOLNOTECHttp { onException = (area, ex) => exceptions++ };
			// A freshly released port has no listener, so the connection is refused. getJSON then
			// returns null, Response reports BadGateway and onException fires exactly once.
			refused.Link($"http://127.0.0.1:{Loop.TcpPort()}/");
			Assert.Null(refused.getJSON<Dictionary<string, int>>("ok"));
			Assert.Equal(HttpStatusCode.BadGateway, refused.Response.StatusCode);
			Assert.Equal(1, exceptions);

			bool invalid = false;
			// Link returns false for text that does not parse as a URI and calls onInvalidUri.
			Assert.False(new SOLNOTECHttp { onInvalidUri = () => invalid = true }.Link("not a uri"));
			Assert.True(invalid);
		}

		// an HTTPS server whose certificate nothing vouches for (self-signed): the owned client, a client from
		// establishClient and Link leave the platform's certificate validation in place, so the request is refused
		[Fact]
		public void HttpRefusesAnUntrustedCertificate()
		{
			X509Certificate2 cert;
			// The certificate is self-signed and valid from a day before now to a day after. It is
			// reloaded from its PKCS#12 export so that AuthenticateAsServer gets a certificate
			// with its private key.
			using (RSA key = RSA.Create(2048))
			using (X509Certificate2 made = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
				cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
			var server = new TcpListener(IPAddress.Loopback, 0);
			server.Start();
			int port = ((IPEndPoint)server.LocalEndpoint).Port;
			new Thread(() =>
			{
				while (true)
				{
					try
					{
						// A client that rejects the certificate surfaces here as an
						// AuthenticationException or IOException, and the loop goes on to accept
						// the next client. After Stop, the socket, disposed and invalid-operation
						// exceptions end the thread.
						using (var ssl = new SslStream(server.AcceptTcpClient().GetStream()))
						{
							ssl.AuthenticateAsServer(cert);
							var reader = new StreamReader(ssl);
							// The request headers are read up to the blank line. Content-Length 7
							// matches the seven characters of {"a":1}.
							while (!string.IsNullOrEmpty(reader.ReadLine())) { }
							byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\n{\"a\":1}");
							ssl.Write(reply, 0, reply.Length);
						}
					}
					catch (AuthenticationException) { }
					catch (IOException) { }
					catch (SocketException) { break; }
					catch (ObjectDisposedException) { break; }
					catch (InvalidOperationException) { break; }
				}
			}) { IsBackground = true }.Start();
			try
			{
				int exceptions = 0;
				var http = new SOLNOTECHttp { onException = (area, ex) => exceptions++ };
				Assert.True(http.Link($"https://127.0.0.1:{port}/"));
				// Link leaves the process-wide certificate callback unset.
				Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
				// The refused handshake yields null and a single onException report.
				Assert.Null(http.getJSON<Dictionary<string, int>>("ok", 1));
				Assert.Equal(1, exceptions);
				using (HttpClient client = SOLNOTECHttp.establishClient())
					Assert.Throws<HttpRequestException>(() => client.Send(new HttpRequestMessage(HttpMethod.Get, $"https://127.0.0.1:{port}/ok")));
				http.Dispose();
			}
			finally { server.Stop(); }
		}

		[Fact]
		public void HttpCwsReceivesPostsAndRefusesADuplicatePrefix()
		{
			string prefix = $"http://127.0.0.1:{Loop.TcpPort()}/";
			string body = null, url = null;
			bool duplicate = false;
			// onUrl receives the request path relative to the prefix, without a leading slash,
			// which is why the test expects "cmd/go".
			var cws = new SOLNOTECHttpCws { onReceived = b => body = b, onUrl = u => url = u };
			var second = new SOLNOTECHttpCws { onDuplicate = () => duplicate = true };
			try
			{
				Assert.True(cws.Link(prefix));
				using (var client = new HttpClient())
					Assert.Equal(HttpStatusCode.OK, client.Send(new HttpRequestMessage(HttpMethod.Post, prefix + "cmd/go") { Content = new StringContent("hello") }).StatusCode);
				// The body callback may run after the response has been sent, so the test waits
				// for it.
				Assert.True(Loop.Wait(() => body == "hello"));
				Assert.Equal("cmd/go", url);

				// A second listener on a prefix already in use fails to Link and reports through
				// onDuplicate.
				Assert.False(second.Link(prefix));
				Assert.True(duplicate);
			}
			finally
			{
				second.Dispose();
				cws.Dispose();
			}
		}

		[Fact]
		public void TcpClientSendsToTheListenerAndReportsRefusalsAndBusyPorts()
		{
			int port = Loop.TcpPort();
			string received = null;
			bool gone = false, busy = false;
			var listener = new SOLNOTECTcpListener { onRxTrim = s => received = s, onClientDisconnected = ep => gone = true };
			var taken = new SOLNOTECTcpListener { onInvalidAddress = ex => busy = true };
			var client = new SOLNOTECTcp();
			try
			{
				Assert.True(listener.Link(port));
				Assert.True(client.Link("127.0.0.1", port));
				client.TxAppend("hello");
				Assert.True(Loop.Wait(() => received == "hello"));
				// UnLink closes the client's connection, and the listener reports it through
				// onClientDisconnected.
				client.UnLink();
				Assert.True(Loop.Wait(() => gone));

				// Linking a second listener to a port already bound returns false and calls
				// onInvalidAddress.
				Assert.False(taken.Link(port));
				Assert.True(busy);

				// a client gone without closing (its socket dropped in repair mode, so no FIN or RST is sent): the
				// listener finds it dead and serves the client that connects next
				var lost = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				lost.Connect(IPAddress.Loopback, port);
				lost.SetRawSocketOption(6, 19, BitConverter.GetBytes(1));
				lost.Close();
				// The same client object connects again after its earlier UnLink.
				Assert.True(client.Link("127.0.0.1", port));
				client.TxAppend("again");
				// The 15 s wait allows the listener time to notice that the dropped socket is
				// dead.
				Assert.True(Loop.Wait(() => received == "again", 15000));
			}
			finally
			{
				client.Dispose();
				taken.Dispose();
				listener.Dispose();
			}

			bool down = false;
			using (var refused = new SOLNOTECTcp { onDisconnected = () => down = true })
			{
				// Nothing listens on the port, so Link returns false and onDisconnected fires.
				// TxSend then returns false.
				Assert.False(refused.Link("127.0.0.1", Loop.TcpPort()));
				Assert.True(Loop.Wait(() => down));
				Assert.False(refused.TxSend("x"));
			}
		}

		[Fact]
		public void UdpAndBroadcastPairsExchangeOnLoopbackAndReportBadAddresses()
		{
			// Three separate ports: one for the Udp pair, one for the UDP listener and one for the
			// broadcast pair.
			int port = Loop.UdpPort(), listen = Loop.UdpPort(), cast = Loop.UdpPort();
			string udpGot = null, listenerGot = null, castGot = null;
			var exceptions = new List<string>();
			var udp = new SOLNOTECUdp("127.0.0.1", port) { onDataString = (ep, s) => udpGot = s };
			var listener = new SOLNOTECUdpListener(listen) { onDataString = (ep, s) => listenerGot = s };
			var castListener = new SOLNOTECBroadcastListener(cast) { onMessageReceived = s => castGot = s };
			var sender = new SOLNOTECBroadcast(cast) { onException = (area, ex) => exceptions.Add(area) };
			try
			{
				udp.Start();
				listener.Start();
				castListener.Start();
				new SOLNOTECUdp("127.0.0.1", port).Send("to udp");
				// The explicit endpoint sends this datagram to the listener instead of to udp's
				// own address.
				udp.Send("to listener", new IPEndPoint(IPAddress.Loopback, listen));
				sender.Send("to broadcast", IPAddress.Loopback);
				Assert.True(Loop.Wait(() => udpGot == "to udp" && listenerGot == "to listener" && castGot == "to broadcast"));

				// A null target address and a target that is not an IP address are each reported
				// through onException and not thrown, for two reports in all.
				sender.Send("nowhere", null);
				new SOLNOTECUdp("not an ip", port) { onException = (area, ex) => exceptions.Add(area) }.Send("nowhere");
				Assert.Equal(2, exceptions.Count);
			}
			finally
			{
				sender.Dispose();
				castListener.Dispose();
				listener.Dispose();
				udp.Dispose();
			}
		}

		[Fact]
		public void WebSocketClientOpensEchoesAndCloses()
		{
			int port = Loop.TcpPort();
			var server = Loop.Serve(port, context =>
			{
				// The server echoes each message back as text. When a close frame arrives it sends
				// its own close and the handler returns.
				WebSocket socket = context.AcceptWebSocketAsync(null).Result.WebSocket;
				var buffer = new byte[1024];
				while (true)
				{
					WebSocketReceiveResult result = socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
					if (result.MessageType == WebSocketMessageType.Close)
					{
						socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, CancellationToken.None).Wait();
						return;
					}
					socket.SendAsync(new ArraySegment<byte>(buffer, 0, result.Count), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
				}
			});
			var ws = new CPLLCWS();
			try
			{
				bool opened = false, closed = false;
				string echo = null;
				ws.onOpened = () => opened = true;
				ws.onClosed = () => closed = true;
				ws.onMessageReceived = s => echo = s;
				Assert.True(ws.Link($"ws://127.0.0.1:{port}/"));
				ws.Open();
				Assert.True(Loop.Wait(() => opened));
				ws.Send("ping");
				Assert.True(Loop.Wait(() => echo == "ping"));
				ws.Close();
				// closed is checked without a wait, so Close must raise onClosed before it
				// returns.
				Assert.True(closed);

				// Link accepts only a WebSocket URI, so the http scheme is refused.
				Assert.False(new CPLLCWS().Link($"http://127.0.0.1:{port}/"));
			}
			finally
			{
				ws.Dispose();
				server.Close();
			}
		}

		// Runs in a network namespace of its own (.ci/run: unshare -n, lo up with multicast, 224.0.0.0/4 via lo)
		[Fact]
		[Trait("Category", "Namespace")]
		public void MdnsBrowseFindsTheServiceOfAResponderAndNothingElse()
		{
			Assert.True(NetworkInterface.GetAllNetworkInterfaces().All(n => n.NetworkInterfaceType == NetworkInterfaceType.Loopback),
				"mDNS is browsed only in a network namespace that has nothing but loopback");

			var responder = new UdpClient();
			responder.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
			responder.Client.Bind(new IPEndPoint(IPAddress.Any, 5353));
			responder.JoinMulticastGroup(IPAddress.Parse("224.0.0.251"));
			new Thread(() =>
			{
				try
				{
					while (true)
					{
						var from = new IPEndPoint(IPAddress.Any, 0);
						byte[] query = responder.Receive(ref from);
						// Bit 0x80 of the third header byte is the DNS QR flag. Only queries,
						// where it is clear, that mention "_babyfan" get an answer.
						if ((query[2] & 0x80) == 0 && Encoding.ASCII.GetString(query).Contains("_babyfan"))
						{
							byte[] answer = MdnsAnswer();
							responder.Send(answer, answer.Length, from);
						}
					}
				}
				catch { }
			}) { IsBackground = true }.Start();
			try
			{
				var mdns = new SOLNOTECMdns();
				// Exactly one service must be found, with its name, address and port taken from
				// the SRV and A records and its Txt entry taken from the TXT record.
				SOLNOTECMdnsService found = Assert.Single(mdns.Browse("_babyfan._tcp", 2));
				Assert.Equal("Fan1", found.Name);
				Assert.Equal("127.0.0.2", found.Address);
				Assert.Equal(8080, found.Port);
				Assert.Equal("AA", found.Txt["mac"]);

				// A type that nobody answers yields an empty result rather than an error.
				Assert.Empty(mdns.Browse("_absent._tcp", 1));
			}
			finally { responder.Close(); }
		}

		// PTR, SRV, TXT and A records of Fan1._babyfan._tcp.local at fan1.local (127.0.0.2:8080)
		private static byte[] MdnsAnswer()
		{
			// The DNS header has ID 0 and flags 0x8400, which mark an authoritative response, then
			// zero questions, four answers and no other records.
			var packet = new List<byte> { 0, 0, 0x84, 0, 0, 0, 0, 4, 0, 0, 0, 0 };
			// Writes each dot-separated label with its length byte in front and ends the name with
			// a zero byte. Name compression is never used.
			Action<List<byte>, string> name = (b, n) =>
			{
				foreach (string label in n.Split('.'))
				{
					b.Add((byte)label.Length);
					b.AddRange(Encoding.ASCII.GetBytes(label));
				}
				b.Add(0);
			};
			Action<string, byte, List<byte>> record = (owner, type, data) =>
			{
				name(packet, owner);
				// After the owner name come the type, class 1 (IN), a TTL of 120 and the two-byte
				// big-endian data length, followed by the data itself.
				packet.AddRange(new byte[] { 0, type, 0, 1, 0, 0, 0, 120, (byte)(data.Count >> 8), (byte)data.Count });
				packet.AddRange(data);
			};
			var ptr = new List<byte>();
			name(ptr, "Fan1._babyfan._tcp.local");
			// SRV data is priority 0, weight 0 and port 8080 in big-endian order, followed by the
			// target name fan1.local.
			var srv = new List<byte> { 0, 0, 0, 0, 8080 >> 8, 8080 & 0xFF };
			name(srv, "fan1.local");
			record("_babyfan._tcp.local", 12, ptr);
			record("Fan1._babyfan._tcp.local", 33, srv);
			// TXT data is a single string, "mac=AA", with its length byte 6 in front.
			record("Fan1._babyfan._tcp.local", 16, new List<byte> { 6 }.Concat(Encoding.ASCII.GetBytes("mac=AA")).ToList());
			record("fan1.local", 1, new List<byte> { 127, 0, 0, 2 });
			return packet.ToArray();
		}
	}

	public class TimingSupportTests
	{
		[Fact]
		public void TimerFiresOnceOrRepeatsUntilDisposed()
		{
			int once = 0, ticks = 0;
			// The third argument, false, makes the timer fire once. The sleep inside the using
			// block gives any extra firing time to show up before disposal.
			using (new SOLNOTECTimer(() => Interlocked.Increment(ref once), 20, false, true))
			{
				Assert.True(Loop.Wait(() => once == 1));
				Thread.Sleep(100);
			}
			Assert.Equal(1, once);

			// The third argument, true, makes the same timer repeat.
			var repeat = new SOLNOTECTimer(() => Interlocked.Increment(ref ticks), 20, true, true);
			Assert.True(Loop.Wait(() => ticks >= 3));
			repeat.Dispose();
			int stopped = ticks;
			Thread.Sleep(100);
			// One tick already running when Dispose is called is allowed.
			Assert.True(ticks <= stopped + 1);
		}

		[Fact]
		public void PollingTicksBacksOffAfterFailuresPollsNowAndStops()
		{
			int ticks = 0;
			var polling = new SOLNOTECPolling { onTimedout = () => Interlocked.Increment(ref ticks) };
			// Start(1) polls every second, so the first tick must come within 2 s.
			polling.Start(1);
			Assert.True(Loop.Wait(() => ticks == 1, 2000));

			polling.Failed();
			polling.Failed();                     // two failures: every 2 s
			// With two failures the interval is 2 s, so no tick arrives within 1.4 s.
			Thread.Sleep(1400);
			Assert.Equal(1, ticks);
			polling.Succeeded();                  // back to every 1 s
			Assert.True(Loop.Wait(() => ticks == 2, 2000));

			polling.PollNow();
			// PollNow fires at once instead of waiting for the next interval.
			Assert.True(Loop.Wait(() => ticks == 3, 900));   // before the restarted 1 s timer
			polling.Stop();
			// Once stopped, PollNow no longer fires, and ticks stays at 3.
			polling.PollNow();
			Thread.Sleep(300);
			Assert.Equal(3, ticks);
		}

		[Fact]
		public void SchedulerFiresDueEventsSkipsPastOnesAndClears()
		{
			var fired = new List<string>();
			using (var scheduler = new SOLNOTECScheduler { onEventFired = e => { lock (fired) fired.Add(e.name); } })
			{
				// An event already in the past never fires, while the one due in 100 ms does. The
				// event scheduled after that is removed by scheduleClear before it is due, so only
				// "due" is recorded.
				scheduler.scheduleEvent("past", DateTime.Now.AddSeconds(-1));
				scheduler.scheduleEvent("due", DateTime.Now.AddMilliseconds(100));
				scheduler.scheduleStart();
				Assert.True(Loop.Wait(() => fired.Count > 0));

				scheduler.scheduleEvent("cleared", DateTime.Now.AddMilliseconds(100));
				scheduler.scheduleClear();
				Thread.Sleep(300);
				Assert.Equal(new[] { "due" }, fired);
			}
		}

		[Fact]
		public void QueueHandsItemsOverInOrderAndRefusesWhenFullOrDisposed()
		{
			var got = new List<int>();
			var taken = new ManualResetEventSlim();
			var release = new ManualResetEventSlim();
			// The handler blocks on release while holding item 1, so item 2 fills the single slot
			// and item 3 is refused. After release the items are handled in the order they were
			// queued.
			var queue = new PCQueue<int>("test", maxQueueDepth: 1);
			queue.onDequeued = i => { taken.Set(); release.Wait(2000); lock (got) got.Add(i); };

			Assert.True(queue.TryEnqueue(1));
			Assert.True(taken.Wait(2000));
			Assert.True(queue.TryEnqueue(2));
			Assert.False(queue.TryEnqueue(3));   // full while 1 is being handled
			release.Set();
			Assert.True(Loop.Wait(() => got.Count == 2));
			Assert.Equal(new[] { 1, 2 }, got);

			queue.Dispose();
			// Enqueueing after Dispose returns false.
			Assert.False(queue.TryEnqueue(4));
		}

		[Fact]
		public void AnalogRampsWhileHeldStopsOnReleaseAndRampsToATarget()
		{
			// ToCrestron(100) equals Crestron100Percent, a negative input clamps to 0, and 50
			// survives a round trip through both conversions.
			Assert.Equal(SOLNOTECAnalog.Crestron100Percent, SOLNOTECAnalog.ToCrestron(100));
			Assert.Equal(0, SOLNOTECAnalog.ToCrestron(-5));
			Assert.Equal(50, SOLNOTECAnalog.FromCrestron(SOLNOTECAnalog.ToCrestron(50)));

			ushort last = 0;
			using (var analog = new SOLNOTECAnalog { Max = 5, startTimer = 10, incrementTimer = 10 })
			{
				analog.onAnalog += v => last = v;
				// Raise(true) ramps up until it reaches Max, 5, and then holds that value.
				analog.Raise(true);
				Assert.True(Loop.Wait(() => last == 5));
				Thread.Sleep(50);
				Assert.Equal(5, analog.uShortValue);   // held at Max

				// Raising Max lets the held ramp climb further. Raise(false) then stops it, and
				// the value stays where it was released.
				analog.Max = 1000;
				analog.Raise(true);
				Assert.True(Loop.Wait(() => last >= 8));
				analog.Raise(false);
				ushort released = analog.uShortValue;
				Thread.Sleep(100);
				Assert.Equal(released, analog.uShortValue);

				// Ramp moves on its own to a target, here two steps above the released value.
				analog.Ramp((ushort)(released + 2));
				Assert.True(Loop.Wait(() => last == released + 2, 4000));
			}
		}
	}

	public class FileSupportTests
	{
		[Fact]
		public void FileWatcherReportsCreatedRenamedAndDeletedFilesThatMatchTheFilter()
		{
			string dir = Loop.Temp();
			var events = new List<SOLNOTECFileEvent>();
			// The "*.txt" filter means a.log is never reported, which the last assertion checks.
			var watcher = new SOLNOTECFileWatcher(dir, "*.txt", false) { onEvent = e => { lock (events) events.Add(e); } };
			try
			{
				Assert.True(watcher.Start());
				File.WriteAllText(Path.Combine(dir, "a.log"), "x");
				File.WriteAllText(Path.Combine(dir, "a.txt"), "x");
				Assert.True(Loop.Wait(() => events.Any(e => e.change == WatcherChangeTypes.Created && e.name == "a.txt")));
				File.Move(Path.Combine(dir, "a.txt"), Path.Combine(dir, "b.txt"));
				// A rename event carries the new name in name and the old one in oldName.
				Assert.True(Loop.Wait(() => events.Any(e => e.change == WatcherChangeTypes.Renamed && e.name == "b.txt" && e.oldName == "a.txt")));
				File.Delete(Path.Combine(dir, "b.txt"));
				Assert.True(Loop.Wait(() => events.Any(e => e.change == WatcherChangeTypes.Deleted && e.name == "b.txt")));
				lock (events) Assert.DoesNotContain(events, e => e.name == "a.log");
			}
			finally
			{
				watcher.Dispose();
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void FileFlagFollowsItsMarkerFile()
		{
			string dir = Loop.Temp();
			var changes = new List<bool>();
			var flag = new SOLNOTECFileFlag(dir, "debug.flag") { onChanged = b => { lock (changes) changes.Add(b); } };
			try
			{
				flag.Start();
				File.WriteAllText(Path.Combine(dir, "debug.flag"), string.Empty);
				Assert.True(Loop.Wait(() => flag.isSet));
				File.Delete(Path.Combine(dir, "debug.flag"));
				Assert.True(Loop.Wait(() => !flag.isSet));
				// Exactly one change is reported per transition: true on create, then false on
				// delete.
				lock (changes) Assert.Equal(new[] { true, false }, changes);
			}
			finally
			{
				flag.Dispose();
				Directory.Delete(dir, true);
			}
		}

		[Fact]
		public void FileListsSortedFilesWithoutWriteAsideCopiesAndNothingForAMissingFolder()
		{
			string dir = Loop.Temp();
			try
			{
				foreach (string file in new[] { "b.json", "a.json", "c.json.tmp", "d.xml" })
					File.WriteAllText(Path.Combine(dir, file), "x");
				// List returns names in sorted order and leaves out .tmp copies. A pattern narrows
				// the result, and a missing folder gives an empty result instead of an exception.
				Assert.Equal(new[] { "a.json", "b.json", "d.xml" }, SOLNOTECFile.List(dir));
				Assert.Equal(new[] { "a.json", "b.json" }, SOLNOTECFile.List(dir, "*.json"));
				SOLNOTECFile.Delete(dir, "a.json");
				Assert.False(SOLNOTECFile.Exists(dir, "a.json"));
				Assert.Empty(SOLNOTECFile.List(Path.Combine(dir, "missing")));
			}
			finally { Directory.Delete(dir, true); }
		}

		[Fact]
		public void LoggerShowsQueuedLinesUntilStoppedAndWritesThemWithDebugCfg()
		{
			string dir = Loop.Temp(), was = Directory.GetCurrentDirectory();
			// The logger writes its lines to files only when debug.cfg exists. The working
			// directory is process-wide, so it is restored in finally.
			File.WriteAllText(Path.Combine(dir, "debug.cfg"), string.Empty);
			Directory.SetCurrentDirectory(dir);                                   // debug.cfg and debug/ are read in the working folder
			try
			{
				var shown = new List<string>();
				var logger = new SOLNOTECLogger { displayMessage = m => { lock (shown) shown.Add(m); } };
				// A line logged before Start is not shown, and neither is one logged after Stop.
				logger.Log("before start");
				logger.Start();
				logger.Log("one");
				logger.Log("two");
				Assert.True(Loop.Wait(() => shown.Count == 2));
				logger.Stop();
				logger.Log("after stop");
				Thread.Sleep(100);
				Assert.Equal(new[] { "one", "two" }, shown);
				// Exactly one file is written under debug/, holding the two lines logged while
				// running.
				Assert.Equal(new[] { "one", "two" }, File.ReadAllLines(Assert.Single(Directory.GetFiles(Path.Combine(dir, "debug")))));
			}
			finally
			{
				Directory.SetCurrentDirectory(was);
				Directory.Delete(dir, true);
			}
		}

		// tests/run gives the run a scratch /user: the controller's fill-in folder
		[Fact]
		public void FillInsReadTheAssemblysFileAndFallBackWithoutOne()
		{
			System.Reflection.Assembly assembly = typeof(FileSupportTests).Assembly;
			Directory.CreateDirectory("/user/fillins");
			// Keys match without regard to case or surrounding spaces, and values are trimmed.
			// "port" and "PORT" both match "Port", and the later entry, "8080", wins. The
			// .bad.json file is not valid JSON.
			File.WriteAllText("/user/fillins/" + assembly.GetName().Name + ".json", "[{\"key\":\" Address \",\"value\":\" 127.0.0.1 \"},{\"key\":\"port\",\"value\":\"80\"},{\"key\":\"PORT\",\"value\":\"8080\"}]");
			File.WriteAllText("/user/fillins/" + assembly.GetName().Name + ".bad.json", "[{\"key\":");

			var fillIns = new FillIns(assembly);
			Assert.Equal("127.0.0.1", fillIns.getParameter("address", "default"));
			Assert.Equal("8080", fillIns.getParameter("Port", "default"));
			Assert.Equal("default", fillIns.getParameter(null, "default"));
			// The second argument picks the file with that suffix. An unreadable file and a
			// missing file both fall back to the default, and so does a null key.
			Assert.Equal("default", new FillIns(assembly, "bad").getParameter("address", "default"));
			Assert.Equal("default", new FillIns(assembly, "absent").getParameter("address", "default"));
		}
	}

	public class TextSupportTests
	{
		[Fact]
		public void StringDecodesEscapesTimesAndEventListsAndRefusesBadInput()
		{
			// \xHH escapes are decoded, so "\x41" becomes 'A'. A non-hex digit, or only one digit,
			// makes the whole result null.
			Assert.Equal("aA\r", SOLNOTECString.toString(@"a\x41\x0d"));
			Assert.Null(SOLNOTECString.toString(@"a\xZ1"));
			Assert.Null(SOLNOTECString.toString(@"a\x4"));
			// "01:30" is read as hours and minutes, which gives 90 minutes, while text that is not
			// a time gives null.
			Assert.Equal(TimeSpan.FromMinutes(90), SOLNOTECString.toTimeSpan("01:30"));
			Assert.Null(SOLNOTECString.toTimeSpan("soon"));
			// The range "0-2" expands to 0, 1 and 2, "x" is dropped and 5 is kept.
			Assert.Equal(new[] { 0, 1, 2, 5 }, SOLNOTECString.toEvents("?0-2,x,5"));
		}

		[Fact]
		public void CopyConvertsBytesAndEscapesAndLeavesBadEscapes()
		{
			byte[] bytes = SOLNOTECCopy.StringToBytes("A\r\u00ff");
			Assert.Equal(new byte[] { 0x41, 0x0D, 0xFF }, bytes);
			Assert.Equal("A\r\u00ff", SOLNOTECCopy.BytesToString(bytes));
			Assert.Equal("a\r\n", SOLNOTECCopy.ToBinaryString(@"a\x0D\x0A"));
			// An escape with bad hex digits is left in the text as it stands.
			Assert.Equal(@"a\xZZ", SOLNOTECCopy.ToBinaryString(@"a\xZZ"));
		}

		[Fact]
		public void DumpListsBytesAsHexTwentyToALine()
		{
			// Bytes are shown as uppercase hex pairs separated by spaces. Null bytes give the
			// prefix alone, and 21 bytes split into two CRLF-separated lines, the second holding
			// only the 21st byte.
			Assert.Equal("Rx: 41 42 0D", SOLNOTECDump.Hex("Rx: ", "AB\r"));
			Assert.Equal("Rx: ", SOLNOTECDump.Hex("Rx: ", (byte[])null));
			string[] lines = SOLNOTECDump.Hex("", new byte[21]).Split("\r\n");
			Assert.Equal(2, lines.Length);
			Assert.Equal("00", lines[1].Trim());
		}
	}

	public class PropertySupportTests
	{
		private class Owner : CPLLCSDKExtensionBase
		{
			public Owner() : base(new DriverControllerCreationArgs(Path.GetTempPath()), new DriverImplementationResources(), "owner")
			{
				// Entity and Base point at the owner itself, so properties registered on it appear
				// in its own GetState.
				Entity = this;
				Base = this;
			}
		}

		[Fact]
		public void PropertiesAndListsReachTheEntityState()
		{
			var owner = new Owner();
			var level = new SOLNOTECProperty<int>(owner, "Level") { Value = 5 };
			var when = new SOLNOTECProperty<DateTime>(owner, "When") { Value = new DateTime(2024, 5, 6, 7, 8, 9) };
			// Naming an int property as avail throws InvalidCastException.
			Assert.Throws<InvalidCastException>(() => new SOLNOTECProperty<int>(owner, "Pick", avail: "Level"));
			var names = new SOLNOTECPropertyList<string>(owner, "Names");
			int errors = 0;
			names.onException = (area, ex) => errors++;
			names.Add("a");
			names.Add("c");
			names.Insert(1, "b");
			names.RemoveAt(0);
			// An out-of-range RemoveAt is reported through onException and not thrown. The list
			// ends as b, c: a is added, then c, b is inserted at index 1, and a is removed at
			// index 0.
			names.RemoveAt(5);
			Assert.Equal(1, errors);

			IDictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue> state = owner.GetState().PropertyValues;
			// The int is stored as a long, and the DateTime as a dictionary whose "Hour" entry is
			// 7.
			Assert.Equal(5, state["Level"].GetValue<long>());
			Assert.Equal(7, state["When"].GetValue<Dictionary<string, Crestron.DeviceDrivers.EntityModel.Data.DriverEntityValue>>()["Hour"].GetValue<long>());
			Assert.Equal(new[] { "b", "c" }, state["Names"].GetValueAsList<string>());
			// Remove takes the property out of the entity state.
			level.Remove();
			Assert.False(owner.GetState().PropertyValues.ContainsKey("Level"));
		}
	}
}
