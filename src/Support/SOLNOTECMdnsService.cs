/*
 * Holds one discovered service as Emit fills it: instance name, service type, SRV host, address,
 * port and TXT pairs, with ToString giving a one-line summary for console output.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    public class SOLNOTECMdnsService
    {
        // Members
        private string _name;
        private string _service;
        private string _host;
        private string _address;
        private int _port;
        /// <summary>
        /// Starts empty and case-insensitive, so a service without a TXT record still has a usable
        /// table.
        /// </summary>
        private Dictionary<string, string> _txt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Properties
        public string Name { get => _name; set => _name = value; }
        public string Service { get => _service; set => _service = value; }
        public string Host { get => _host; set => _host = value; }
        public string Address { get => _address; set => _address = value; }
        public int Port { get => _port; set => _port = value; }
        public Dictionary<string, string> Txt { get => _txt; set => _txt = value; }

        // Methods
        public override string ToString()
        {
            // Name, then Address:Port, then Host, separated by spaces; empty fields leave gaps.
            return $"{Name} {Address}:{Port} {Host}";
        }
    }
}
