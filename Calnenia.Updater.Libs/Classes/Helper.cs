using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Serialization.Formatters.Binary;
using Calnenia.Updater.Libs.Server;

namespace Calnenia.Updater.Libs.Classes
{
    /// <summary>
    /// Serialization, version and network helpers shared by the pipe, the UDP discovery and the
    /// updater engines.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// BinaryFormatter image of the graph, the format of the pipe and UDP messages.
        /// </summary>
        public static byte[] Serialize(object graph)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new BinaryFormatter().Serialize(ms, graph);
                return ms.ToArray();
            }
        }

        public static object Deserialize(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            {
                return new BinaryFormatter().Deserialize(ms);
            }
        }

        /// <summary>
        /// Null, blank or unparsable text gives 0.0.0.0. Missing parts count as 0, so 1.2 equals
        /// 1.2.0.0, and a plain number (a custom version) is the major part.
        /// </summary>
        public static Version ParseVersion(string version)
        {
            Version v;
            int major;
            if (int.TryParse(version, out major) && major >= 0)
                return new Version(major, 0, 0, 0);
            if (!Version.TryParse(version?.Trim() ?? "", out v))
                return new Version(0, 0, 0, 0);

            return new Version(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));
        }

        public static int CompareVersions(string version1, string version2)
        {
            return ParseVersion(version1).CompareTo(ParseVersion(version2));
        }

        /// <summary>
        /// IPv4 address of the first interface that is up and not a loopback, else the loopback
        /// address.
        /// </summary>
        public static IPAddress GetLocalIPAddress()
        {
            return GetIPv4Addresses(false).Select(x => x.Address).FirstOrDefault() ?? IPAddress.Loopback;
        }

        /// <summary>
        /// Broadcast address of the subnet that hostAddress belongs to; 255.255.255.255 when no
        /// interface holds it.
        /// </summary>
        public static IPAddress GetDefaultClientBroadcastAddress(IPAddress hostAddress)
        {
            var info = GetIPv4Addresses(true).FirstOrDefault(x => x.Address.Equals(hostAddress));
            if (info?.IPv4Mask == null)
                return IPAddress.Broadcast;

            byte[] address = hostAddress.GetAddressBytes();
            byte[] mask = info.IPv4Mask.GetAddressBytes();
            for (int i = 0; i < address.Length; i++)
            {
                address[i] = (byte)(address[i] | ~mask[i]);
            }
            return new IPAddress(address);
        }

        private static IEnumerable<UnicastIPAddressInformation> GetIPv4Addresses(bool withLoopback)
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus != OperationalStatus.Down)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Where(x => x.Address.AddressFamily == AddressFamily.InterNetwork && (withLoopback || !IPAddress.IsLoopback(x.Address)));
        }

        /// <summary>
        /// One line describing a hub message for the logs.
        /// </summary>
        public static string GetMessageInfo(this HubMessage message)
        {
            if (message == null)
                return "";

            var download = message.DownloadInfo;
            var install = message.InstallationInfo;
            string product = download?.ProductName ?? install?.ProductName;
            string version = download?.Version ?? install?.Version;
            var ids = download?.WorkAreaIDs ?? install?.WorkAreaIDs;
            return $"{product} {version} WorkAreas [{string.Join(",", ids ?? new List<string>())}] Configurations {message.ServerConfigInfos?.Count ?? 0} Command {message.CommandInfo?.Command}";
        }

        public static string ConvertToBase64Str(object graph)
        {
            return Convert.ToBase64String(Serialize(graph));
        }

        public static object ConvertFromBase64Str(string value)
        {
            return Deserialize(Convert.FromBase64String(value));
        }

        public static T ConvertFromBase64Str<T>(string value)
        {
            return (T)ConvertFromBase64Str(value);
        }
    }
}
