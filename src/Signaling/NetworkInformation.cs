/*
 * Finds the host's usable IPv4 addresses and adapters through the .NET NetworkInterface API and
 * the Windows GetBestInterface routing call. Most queries share one filter: the adapter must be
 * Up, must not be PPP or loopback, and its description must not contain any listed substring,
 * compared case-sensitively. GetBestInterface(string) maps a destination address to the index of
 * the adapter Windows would route through, then back to a NetworkInterface. Errors inside the try
 * blocks are logged and skipped, so callers get partial or empty results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;

namespace WebsocketConnection.Signaling
{
	public static class NetworkInformation
	{
		/// <summary>
		/// Native routing helper from iphlpapi.dll that takes an IPv4 address as a uint in network
		/// byte order and writes the interface index; a return of 0 means success, and anything
		/// else is a Win32 error code.
		/// </summary>
		[DllImport("iphlpapi.dll", EntryPoint = "GetBestInterface", CharSet = CharSet.Auto)]
		public static extern int GetBestInterface(uint destAddr, out uint bestIfIndex);

		public static Dictionary<string, IPAddress> GetNicIdAndLocalAddress()
		{
			Dictionary<string, IPAddress> ret = new Dictionary<string, IPAddress>();
			// Substring match against the adapter description; for example an adapter described as
			// "Hyper-V Virtual Ethernet Adapter" is dropped because it contains "Virtual".
			string[] inValid = { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };

			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				try
				{
					if (adapter.OperationalStatus == OperationalStatus.Up &&
						adapter.NetworkInterfaceType != NetworkInterfaceType.Ppp &&
						adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
						!inValid.Any(adapter.Description.Contains))
					{
						UnicastIPAddressInformationCollection uniCast = adapter.GetIPProperties().UnicastAddresses;
						if (uniCast.Count > 0)
						{
							foreach (var address in uniCast)
							{
								if (address.Address.AddressFamily == AddressFamily.InterNetwork)
								{
									// Keyed by adapter Id, so a second IPv4 address on the same
									// adapter makes Add throw; the catch logs it and that adapter
									// keeps only its first address.
									ret.Add(adapter.Id, address.Address);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogManager.Log("[GetNicIdAndLocalAddress] Exception: $" + ex.Message, LogManager.LogLevel.Exception);
				}
			}
			return ret;
		}

		public static List<IPAddress> GetLocalAddress()
		{
			List<IPAddress> ret = new List<IPAddress>();
			string[] inValid = { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };

			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				try
				{
					if (adapter.OperationalStatus == OperationalStatus.Up &&
						adapter.NetworkInterfaceType != NetworkInterfaceType.Ppp &&
						adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
						!inValid.Any(adapter.Description.Contains))
					{
						UnicastIPAddressInformationCollection uniCast = adapter.GetIPProperties().UnicastAddresses;
						if (uniCast.Count > 0)
						{
							foreach (var address in uniCast)
							{
								if (address.Address.AddressFamily == AddressFamily.InterNetwork)
								{
									ret.Add(address.Address);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					LogManager.Log("[GetLocalAddress()] Exception: $" + ex.Message, LogManager.LogLevel.Exception);
				}
			}
			return ret;
		}

		public static List<IPAddress> GetLocalAddress(string destAddr)
		{
			List<IPAddress> ret = new List<IPAddress>();
			string[] inValid = { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };
			try
			{
				// Throws on an unparseable address or a Win32 error, and yields null when no
				// adapter has the index, which makes the next line throw; every one of these cases
				// ends in the catch with an empty list.
				NetworkInterface bestAdapter = GetBestInterface(destAddr);
				if (bestAdapter.OperationalStatus == OperationalStatus.Up &&
					bestAdapter.NetworkInterfaceType != NetworkInterfaceType.Ppp &&
					bestAdapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
					!inValid.Any(bestAdapter.Description.Contains))
				{
					UnicastIPAddressInformationCollection uniCast = bestAdapter.GetIPProperties().UnicastAddresses;
					if (uniCast.Count > 0)
					{
						foreach (var address in uniCast)
						{
							if (address.Address.AddressFamily == AddressFamily.InterNetwork)
							{
								ret.Add(address.Address);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				LogManager.Log("[GetLocalAddress(string destAddr)] Exception: $" + ex.Message, LogManager.LogLevel.Exception);
			}

			return ret;
		}

		public static int GetNetworkInterfaceCount()
		{
			string[] inValid = { "Loopback", "ISATAP", "Teredo", "VMware", "Virtual", "Docker" };
			int count = 0;
			// Counts adapters, not addresses, using the same filter; with no try block here, an
			// exception from enumeration reaches the caller.
			foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (adapter.OperationalStatus == OperationalStatus.Up &&
						adapter.NetworkInterfaceType != NetworkInterfaceType.Ppp &&
						adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
						!inValid.Any(adapter.Description.Contains))
				{
					count++;
				}
			}
			return count;
		}

		public static NetworkInterface GetBestInterface(string destAddr)
		{
			uint destAddrUint = BitConverter.ToUInt32(IPAddress.Parse(destAddr).GetAddressBytes(), 0);

			uint ifIndex;
			int ret = GetBestInterface(destAddrUint, out ifIndex);
			if (ret != 0) throw new Win32Exception(ret);
			return GetNetworkInterfaceByIndex(ifIndex);
		}

		static NetworkInterface GetNetworkInterfaceByIndex(uint index)
		{
			// IPv4 indexes are tried first, then IPv6; SingleOrDefault returns null when no
			// adapter matches and throws if more than one does.
			var adapterAndIpv4 = from thisInterface in NetworkInterface.GetAllNetworkInterfaces()
								 where thisInterface.Supports(NetworkInterfaceComponent.IPv4)
								 select new { thisInterface, ipv4Properties = thisInterface.GetIPProperties().GetIPv4Properties() };
			var ret1 = (from e in adapterAndIpv4
						where e.ipv4Properties != null && e.ipv4Properties.Index == index
						select e.thisInterface).SingleOrDefault();
			if (ret1 != null) return ret1;

			var adapterAndIpv6 = from thisInterface in NetworkInterface.GetAllNetworkInterfaces()
								 where thisInterface.Supports(NetworkInterfaceComponent.IPv6)
								 select new { thisInterface, ipv6Properties = thisInterface.GetIPProperties().GetIPv6Properties() };
			var ret2 = (from e in adapterAndIpv6
						where e.ipv6Properties != null && e.ipv6Properties.Index == index
						select e.thisInterface).SingleOrDefault();
			return ret2;
		}

		public static bool CheckAddress(IPAddress addr)
		{
			foreach (NetworkInterface wifiAdapter in NetworkInterface.GetAllNetworkInterfaces())
			{
				// Only Wi-Fi and Ethernet adapters are searched; a matching address on any other
				// adapter type leads to false.
				if (wifiAdapter.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ||
					wifiAdapter.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
				{
					foreach (UnicastIPAddressInformation address in wifiAdapter.GetIPProperties().UnicastAddresses)
					{
						if (address.Address.AddressFamily == AddressFamily.InterNetwork &&
							address.Address.Equals(addr))
						{
							LogManager.Log(string.Format("[CheckAddress] {0}: {1}",
								wifiAdapter.Name, wifiAdapter.OperationalStatus), LogManager.LogLevel.Critical);

							// Only Up and Down end the search; any other status, such as Dormant,
							// falls through and the loop keeps looking for another adapter holding
							// the same address.
							if (wifiAdapter.OperationalStatus == OperationalStatus.Up)
							{
								return true;
							}
							else if (wifiAdapter.OperationalStatus == OperationalStatus.Down)
							{
								return false;
							}
						}
					}
				}
			}

			return false;
		}
	}
}
