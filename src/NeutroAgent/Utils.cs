using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace MilaLia.Neutro.Agent
{
    internal static class Utils
    {
        private static readonly DateTime UNIX_EPOCH = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private static string ipAddress;

        internal static List<string> GetMasterAddresses()
        {
            List<string> addresses = new List<string>();
            foreach (string address in Settings.Default.NE_MASTER_ADDRESSES.Split(','))
            {
                if (!address.IsBlank())
                {
                    addresses.Add(AgentConstants.TCP_PROTOCOL_PREFIX + address.Trim());
                }
            }
            return addresses;
        }

        internal static string GetHostname()
        {
            return Dns.GetHostName();
        }

        internal static bool IsIpAddressForced()
        {
            return !Settings.Default.NE_AGENT_IP_ADDRESS.IsBlank();
        }

        /// <summary>
        /// The forced IP address, or else the first IPv4 address of the host name, resolved once: it is the address the agent announces.
        /// </summary>
        internal static string GetIpAddress()
        {
            if (IsIpAddressForced())
            {
                return Settings.Default.NE_AGENT_IP_ADDRESS.Trim();
            }
            if (ipAddress == null)
            {
                foreach (IPAddress address in Dns.GetHostAddresses(GetHostname()))
                {
                    if (address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        ipAddress = address.ToString();
                        break;
                    }
                }
            }
            return ipAddress;
        }

        internal static long UtcNowMillisec()
        {
            return (long)(DateTime.UtcNow - UNIX_EPOCH).TotalMilliseconds;
        }
    }
}
