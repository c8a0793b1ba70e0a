/*
 * Discovers DNS-SD services on the local network over multicast DNS. Browse resets its per-browse
 * tables, sends a PTR query for the service three times, and parses every reply arriving on two
 * SOLNOTECUdp sockets in OnResponse. OnResponse fills the tables from PTR, SRV, TXT and A records
 * and emits an instance through Emit once its SRV host and that host's IPv4 address are known.
 * When the browse time ends, any instance seen but not yet emitted is emitted with partial data,
 * its address falling back to the replier's IP. The tables are touched only under _syncRoot,
 * because replies arrive on socket callbacks while Browse waits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECMdns : IDisposable
    {
        // Delegates
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<SOLNOTECMdnsService> onFound;

        // Members
        private string _service;
        /// <summary>
        /// Instance names from PTR answers for the browsed service; keys in every table compare
        /// case-insensitively.
        /// </summary>
        private HashSet<string> _instances;
        /// <summary>
        /// SRV target host per instance name.
        /// </summary>
        private Dictionary<string, string> _hosts;
        /// <summary>
        /// SRV port per instance name.
        /// </summary>
        private Dictionary<string, int> _ports;
        /// <summary>
        /// IPv4 address per host name, taken from A records.
        /// </summary>
        private Dictionary<string, string> _bindings;
        /// <summary>
        /// IP of the machine that sent the PTR answer, per instance, used when no A record matches.
        /// </summary>
        private Dictionary<string, string> _repliers;
        /// <summary>
        /// TXT key/value pairs per instance name.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> _details;
        /// <summary>
        /// Instances already passed to Emit, so each is reported at most once per browse.
        /// </summary>
        private HashSet<string> _emitted;
        private List<SOLNOTECMdnsService> _results;
        private bool _traceRx;
        private readonly object _syncRoot = new object();

        // Properties
        public bool traceRx { get => _traceRx; set => _traceRx = value; }

        // Methods
        public List<SOLNOTECMdnsService> Browse(string service, int seconds = 3)
        {
            // Blocks for about the browse time and returns a copy of the services found; errors go
            // to onException and yield an empty or partial list instead of an exception.
            onConsole?.Invoke($"Starting Browse for {service} for {seconds} seconds");
            SOLNOTECUdp q5353 = null;
            SOLNOTECUdp qAny = null;
            List<SOLNOTECMdnsService> results = new List<SOLNOTECMdnsService>();

            try
            {
                lock (_syncRoot)
                {
                    // A fresh set of tables per call, so nothing from an earlier browse carries
                    // over.
                    _service = Normalize(service);
                    _instances = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _hosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _ports = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                    _bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _repliers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    _details = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                    _emitted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    _results = new List<SOLNOTECMdnsService>();
                }

                byte[] query = BuildQuery(_service);
                IPEndPoint multicast = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);

                // Both sockets feed OnResponse; only q5353 sends the query.
                q5353 = new SOLNOTECUdp("224.0.0.251", 0, false, false, true, true);
                q5353.traceRx = false;
                q5353.onException = onException;
                q5353.onDataBytes = OnResponse;
                q5353.Start();

                qAny = new SOLNOTECUdp("224.0.0.251", 5353, true, false, true, true);
                qAny.traceRx = false;
                // Errors from qAny go to the private OnException, which only prints the message to
                // the console.
                qAny.onException = OnException;
                qAny.onDataBytes = OnResponse;
                qAny.Start();

                // Example: seconds = 3 gives 3000 ms, so three sends 1000 ms apart; 0 or less is
                // raised to 1, giving 333 ms sleeps.
                int interval = Math.Max(1, seconds) * 1000;

                for (int i = 0; i < 3; i++)
                {
                    q5353.Send(query, multicast);
                    Thread.Sleep(interval / 3);
                }

                lock (_syncRoot)
                {
                    // Instances still not emitted, such as those without an SRV record, are
                    // emitted now with whatever was gathered.
                    foreach (string name in _instances
                        .Where(IsCandidate)
                        .ToList())
                    {
                        Emit(name);
                    }

                    results.AddRange(_results);
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Browse Error", ex);
            }
            finally
            {
                // Disposed in finally so the sockets close even if sending fails.
                q5353?.Dispose();
                qAny?.Dispose();
            }

            onConsole?.Invoke($"ending Browse with {results.Count} services");
            return results;
        }

        /// <summary>
        /// Only logs; each Browse already releases its sockets before returning.
        /// </summary>
        public void Dispose()
        {
            onConsole?.Invoke("Disposing mDns...");
        }

        /// <summary>
        /// Trims spaces and trailing dots, then appends ".local" when missing: "_ipp._tcp." becomes
        /// "_ipp._tcp.local", while "_ipp._tcp.local" is kept.
        /// </summary>
        private static string Normalize(string service)
        {
            string value = (service ?? string.Empty).Trim().TrimEnd('.');

            if (!value.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            {
                return value + ".local";
            }

            return value;
        }

        /// <summary>
        /// Builds a DNS query with one question: a 12-byte header with ID and flags zero and a
        /// question count of 1, the name as length-prefixed labels ending in a zero byte, then type
        /// and class.
        /// </summary>
        private static byte[] BuildQuery(string service)
        {
            List<byte> bytes = new List<byte>
            {
                0, 0, 0, 0,
                0, 1,
                0, 0,
                0, 0,
                0, 0
            };

            // Example: "_ipp._tcp.local" becomes 4 "_ipp" 4 "_tcp" 5 "local" and then 0.
            foreach (string label in service.Split('.'))
            {
                byte[] value = Encoding.UTF8.GetBytes(label);
                bytes.Add((byte)value.Length);
                bytes.AddRange(value);
            }

            bytes.Add(0);

            // PTR, QU
            bytes.AddRange(new byte[] { 0, 12, 128, 1 });
            return bytes.ToArray();
        }

        /// <summary>
        /// Ignores replies shorter than a header or with the response bit clear; any parse
        /// exception is reported as "Parser Error".
        /// </summary>
        private void OnResponse(IPEndPoint remote, byte[] buffer)
        {
            if (traceRx)
            {
                onConsole?.Invoke($"MDNS received {buffer.Length} from {remote}");
            }

            try
            {
                if (buffer.Length < 12)
                {
                    return;
                }

                // QR=1 only; ignore any queries on the wire.
                if ((buffer[2] & 0x80) == 0)
                {
                    return;
                }

                // Counts are big-endian 16-bit fields; records sums the answer, authority and
                // additional counts, since all three sections are read alike.
                int questions = (buffer[4] << 8) | buffer[5];
                int records = (buffer[6] << 8 | buffer[7]) +
                              (buffer[8] << 8 | buffer[9]) +
                              (buffer[10] << 8 | buffer[11]);
                int offset = 12;

                // Skips each question: its name, then 4 bytes of type and class.
                for (int i = 0; i < questions; i++)
                {
                    ReadName(buffer, ref offset);
                    offset += 4;
                }

                lock (_syncRoot)
                {
                    // Replies arriving before any Browse has set the service are dropped.
                    if (_service == null)
                    {
                        return;
                    }

                    // Each record needs at least 10 fixed bytes after its name; the loop stops
                    // when fewer remain.
                    for (int r = 0; r < records && offset + 10 <= buffer.Length; r++)
                    {
                        string owner = ReadName(buffer, ref offset);
                        // Type is the first 2 bytes after the name; the data length sits at bytes
                        // 8-9, after class and TTL.
                        ushort type = (ushort)(buffer[offset] << 8 | buffer[offset + 1]);
                        int length = (buffer[offset + 8] << 8) | buffer[offset + 9];
                        offset += 10;
                        int data = offset;

                        // A record claiming more data than the buffer holds ends parsing of this
                        // reply; records already read stay in the tables.
                        if (data + length > buffer.Length)
                        {
                            return;
                        }

                        switch (type)
                        {
                            // PTR: only answers for the browsed service are kept, and their data
                            // is the instance name.
                            case 12:
                                if (owner.Equals(_service, StringComparison.OrdinalIgnoreCase))
                                {
                                    int target = data;
                                    string instance = ReadName(buffer, ref target);
                                    _instances.Add(instance);
                                    _repliers[instance] = remote.Address.ToString();
                                }
                                break;

                            // SRV: the port is at data bytes 4-5, after priority and weight,
                            // followed by the target host name.
                            case 33:
                            {
                                int target = data + 6;
                                _ports[owner] = (buffer[data + 4] << 8) | buffer[data + 5];
                                _hosts[owner] = ReadName(buffer, ref target);
                                break;
                            }

                            // TXT: a run of length-prefixed strings split at the first '='; "a=1"
                            // stores a as "1", "flag" stores flag with an empty value, empty
                            // strings are skipped, and later duplicate keys overwrite earlier
                            // ones.
                            case 16:
                            {
                                Dictionary<string, string> entries =
                                    new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                                int at = data;
                                while (at < data + length)
                                {
                                    byte size = buffer[at++];
                                    // Math.Min clamps a string length that runs past the record's
                                    // end.
                                    string text = Encoding.UTF8.GetString(
                                        buffer,
                                        at,
                                        Math.Min(size, data + length - at));
                                    int split = text.IndexOf('=');
                                    at += size;

                                    if (text.Length > 0)
                                    {
                                        entries[split < 0 ? text : text.Substring(0, split)] =
                                            split < 0 ? string.Empty : text.Substring(split + 1);
                                    }
                                }

                                // Replaces, rather than merges, any TXT entries stored earlier for
                                // this owner.
                                _details[owner] = entries;
                                break;
                            }

                            // A: only 4-byte data is taken as an IPv4 address, stored under the
                            // owner host name.
                            case 1:
                                if (length == 4)
                                {
                                    _bindings[owner] = new IPAddress(new[]
                                    {
                                        buffer[data], buffer[data + 1], buffer[data + 2], buffer[data + 3]
                                    }).ToString();
                                }
                                break;
                        }

                        // Moves to the next record by the stated length, whatever the type.
                        offset = data + length;
                    }

                    // After each reply, every instance whose SRV host now has an A address is
                    // emitted; IsComplete ensures the _hosts lookup exists.
                    foreach (string name in _instances
                        .Where(IsComplete)
                        .ToList())
                    {
                        if (_bindings.ContainsKey(_hosts[name]))
                        {
                            Emit(name);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                onException?.Invoke("Parser Error", ex);
            }
        }

        /// <summary>
        /// Builds a service from the tables; callers hold _syncRoot, so onFound also runs inside
        /// the lock.
        /// </summary>
        private void Emit(string name)
        {
            _hosts.TryGetValue(name, out string host);

            _ports.TryGetValue(name, out int port);
            _details.TryGetValue(name, out Dictionary<string, string> detail);

            string address;
            // The address is the A record of the SRV host when known, otherwise the IP that sent
            // the PTR answer, otherwise empty.
            if (host == null || !_bindings.TryGetValue(host, out address))
            {
                _repliers.TryGetValue(name, out address);
            }

            SOLNOTECMdnsService found = new SOLNOTECMdnsService
            {
                Name = name.EndsWith("." + _service, StringComparison.OrdinalIgnoreCase)
                    ? name.Substring(0, name.Length - _service.Length - 1)
                    : name,
                Service = _service,
                Host = host ?? string.Empty,
                Address = address ?? string.Empty,
                Port = port
            };

            // Without a TXT record the service keeps its default empty Txt table.
            if (detail != null)
            {
                found.Txt = detail;
            }

            _emitted.Add(name);
            _results.Add(found);

            onConsole?.Invoke($"Found : {found}");

            try
            {
                onFound?.Invoke(found);
            }
            catch (Exception ex)
            {
                onException?.Invoke("Found Callback Error", ex);
            }
        }

        /// <summary>
        /// Reads a possibly compressed DNS name and returns its labels joined by dots. offset ends
        /// just past the name as stored at that spot: past the zero byte, or past the first 2-byte
        /// pointer when the name jumps elsewhere.
        /// </summary>
        private static string ReadName(byte[] buffer, ref int offset)
        {
            int at = offset;
            bool advanced = false;
            List<string> labels = new List<string>();

            // The guard caps a name at 64 steps, so a pointer loop cannot run forever.
            for (int guard = 0; guard < 64 && at < buffer.Length; guard++)
            {
                byte value = buffer[at];

                if (value == 0)
                {
                    at++;
                    break;
                }

                // A byte with both top bits set is a pointer: its low 6 bits and the next byte
                // give the new position, so C0 0C jumps to 12.
                if ((value & 0xC0) == 0xC0)
                {
                    if (at + 1 >= buffer.Length) break;
                    if (!advanced) offset = at + 2;
                    advanced = true;
                    at = ((value & 0x3F) << 8) | buffer[at + 1];
                }
                else
                {
                    // A label running past the buffer stops reading, and the labels read so far
                    // are returned.
                    if (at + 1 + value > buffer.Length) break;
                    labels.Add(Encoding.UTF8.GetString(buffer, at + 1, value));
                    at += value + 1;
                }
            }

            if (!advanced) offset = at;
            return string.Join(".", labels);
        }

        private void OnException(string context, Exception ex)
        {
            onConsole?.Invoke("MDNS callback exception: " + ex.Message);
        }

        /// <summary>
        /// Used at the end of Browse: any instance not emitted yet.
        /// </summary>
        private bool IsCandidate(string name)
        {
            return !_emitted.Contains(name);
        }
        /// <summary>
        /// Used after each reply: not emitted yet and with a known SRV host.
        /// </summary>
        private bool IsComplete(string name)
        {
            return !_emitted.Contains(name) && _hosts.ContainsKey(name);
        }
    }
}
