// Stand-in for Crestron's SDK (Crestron.SimplSharp): console, error log and the controller's Ethernet MAC address.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message)
		{
			Console.Out.WriteLine(message);
		}
	}

	/// <summary>
	/// In this stub these methods print prefixed lines to standard error, unlike Crestron's
	/// ErrorLog, which writes entries to the control processor's error log.
	/// </summary>
	public static class ErrorLog
	{
		public static void Error(string message)
		{
			Console.Error.WriteLine("Error: " + message);
		}

		public static void Warn(string message)
		{
			Console.Error.WriteLine("Warning: " + message);
		}

		public static void Exception(string message, System.Exception ex)
		{
			Console.Error.WriteLine("Exception: " + message + " " + ex);
		}
	}

	public static class CrestronEthernetHelper
	{
		public enum ETHERNET_PARAMETER_TO_GET
		{
			GET_MAC_ADDRESS
		}

		// adapter: index among this machine's running, non-loopback interfaces that have a hardware address
		public static string GetEthernetParameter(ETHERNET_PARAMETER_TO_GET parameter, short adapter)
		{
			List<NetworkInterface> adapters = NetworkInterface.GetAllNetworkInterfaces()
				.Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback && n.GetPhysicalAddress().GetAddressBytes().Length > 0)
				.ToList();
			if (adapter < 0 || adapter >= adapters.Count)
				throw new InvalidOperationException("No Ethernet adapter " + adapter);
			return string.Join(":", adapters[adapter].GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("x2")));
		}
	}
}
