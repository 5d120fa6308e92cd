/*
 * Collects the host's addresses, network interfaces and MAC addresses. GenerateConnectionString
 * combines port, server name, local IPs plus the last external IP, one MAC per IP, and the unique
 * id into a single '?'-separated string, with the lists joined by '!'. GetNetworkInterfaces yields
 * scored NetInterface entries for picking the most likely LAN interface.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using MediaMonkey_Remote_Library.Online;
using MediaMonkey_Remote_Library.Settings;

namespace MediaMonkey_Remote_Library.Communication.Helpers
{
    public static class IPHelper
    {
        /// <summary>
        ///     Get list of calculated IP addresses.
        /// </summary>
        /// <returns>List of IPAddresses</returns>
        public static List<string> GetIPAddresses()
        {
            string strHostName = Dns.GetHostName();
            // Includes every address family returned by DNS, IPv6 included, as strings.
            var entries = Dns.GetHostAddresses(strHostName).Select(p => p.ToString()).ToList();
            return entries;
        }
        
        /// <summary>
        ///     Get a list of IP interfaces.
        /// </summary>
        /// <returns>Network neterfaces.</returns>
        public static IEnumerable<NetInterface> GetNetworkInterfaces()
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Ethernet adapters count whatever their status; wireless ones only when Up. One
                // entry is yielded per IPv4 address.
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet || (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 && networkInterface.OperationalStatus == OperationalStatus.Up))
                {
                    foreach (var ip in networkInterface.GetIPProperties().UnicastAddresses.Where(p => p.Address.AddressFamily == AddressFamily.InterNetwork))
                    {
                        yield return new NetInterface(networkInterface, ip);
                    }
                }
            }
        }
        
        /// <summary>
        ///     Get MAC address of the computer to get "wake on lan" packets sent.
        /// </summary>
        /// <param name="ipAddress">IP address of the computer.</param>
        /// <returns>MAC address</returns>
        public static string GetMac(string ipAddress)
        {
            foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Unlike GetNetworkInterfaces, operational status is not checked here.
                if (networkInterface.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 || networkInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    if (networkInterface.GetIPProperties()
                        .UnicastAddresses.Where(ip => ip.Address.AddressFamily == AddressFamily.InterNetwork)
                        .Any(ip => ip.Address.ToString() == ipAddress))
                    {
                        string mac = networkInterface.GetPhysicalAddress().ToString();
                        // PhysicalAddress.ToString gives bare hex digits. Dashes are inserted
                        // right to left so earlier indices stay valid: "001A2B3C4D5E" becomes
                        // "00-1A-2B-3C-4D-5E".
                        if (mac.Length == 12)
                        {
                            var macChars = mac.ToCharArray().ToList();
                            for (int i = 10; i >= 2; i -= 2)
                            {
                                macChars.Insert(i, '-');
                            }
                            mac = string.Join("", macChars);
                        }
                        return mac;
                    }
                }
            }
            // No matching IPv4 interface, e.g. for an IPv6 or external address, gives "", which
            // keeps the MAC list aligned with the IP list.
            return "";
        }

        /// <summary>
        ///     Get the IP address that is most likely used by the user.
        /// </summary>
        /// <param name="addresses">List of calculated addresses.</param>
        /// <param name="ip"><see cref="ip"/></param>
        /// <returns>Address that is most relevant.</returns>
        private static string FindSimilar(List<string> addresses, string ip)
        {
            string[] ipParts = ip.Split('.');
            ipParts[ipParts.Length - 1] = "";
            string withoutLast = string.Join(".", ipParts);
            return addresses.FirstOrDefault(p => p.StartsWith(withoutLast)) ?? "";
        }

        /// <summary>
        /// Generates a connection string for connecting to the server.
        /// </summary>
        /// <returns>Connection string.</returns>
        public static string GenerateConnectionString()
        {
            Config settings = MMRS.Instance.Settings;
            List<string> ipAddresses = GetIPAddresses();
            if (!string.IsNullOrWhiteSpace(OnlineConnector.LastExternalIp))
            {
                // Appended last, so it also gets a MAC entry, which is "" unless a local interface
                // holds that address.
                ipAddresses.Add(OnlineConnector.LastExternalIp);
            }
            
            // Example: port 8080, server "PC", IPs a and b give "8080?PC?a!b?macA!macB?" followed
            // by the unique id.
            return
                settings.Port + "?" +
                settings.ServerName + "?" +
                string.Join("!", ipAddresses) + "?" +
                string.Join("!", ipAddresses.Select(GetMac)) +  "?"
                + settings.UniqueId;
        }

        public class NetInterface
        {
            public NetInterface(NetworkInterface nic, UnicastIPAddressInformation ip)
            {
                Description = nic.Description;
                Name = nic.Name;
                IpAddress = ip.Address.ToString();

                if (nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                    Score += 10;

                // Lowercased so the name checks ignore case.
                var name = nic.Name.ToLower();
                if (name.Contains("wireless")) Score += 5;
                
                if (ip.Address.ToString().StartsWith("192.")) Score += 10;
                if (ip.Address.ToString().StartsWith("10.")) Score += 10;

                if (name.Contains("virtualbox")) Score -= 15;
            }

            public string Name { get; set; }
            public string Description { get; set; }
            public string IpAddress { get; set; }
            public int Score { get; set; }

            public override string ToString()
            {
                return Name + ", " + IpAddress + " (" + Description + ")";
            }
        }
    }
}
