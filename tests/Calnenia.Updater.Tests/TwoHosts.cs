using System;
using System.IO;
using Calnenia.Updater.Libs.Configuration;
using Xunit;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// Two test hosts: the server in this test's own network namespace (10.231.0.1, so the test
    /// reaches it directly) and the network namespace cal-cli (10.231.0.2), joined by a veth pair.
    /// Tests must run inside a namespace of their own (unshare -n), never on the machine's network.
    /// </summary>
    public sealed class TwoHosts : IDisposable
    {
        public const string ServerIP = "10.231.0.1", ClientIP = "10.231.0.2", ClientNetns = "cal-cli";

        public TwoHosts()
        {
            Assert.True(ServiceHost.Run("ip -o link | grep -v ' lo:' | wc -l").Trim() == "0", "run the tests inside a network namespace of their own (unshare -n)");
            ServiceHost.Run($"ip netns del {ClientNetns}; ip netns add {ClientNetns} && ip link add cal0 type veth peer name cal1 && ip link set cal1 netns {ClientNetns}"
                + $" && ip addr add {ServerIP}/24 dev cal0 && ip link set cal0 up && ip netns exec {ClientNetns} sh -c 'ip link set lo up; ip addr add {ClientIP}/24 dev cal1; ip link set cal1 up'");
        }

        public static ServiceHost NewServer(string name)
        {
            var host = new ServiceHost(name, ServerIP, null, "calnenia-srv");
            var settings = host.Configuration.Settings;
            settings.Mode = Libs.Configuration.UpdaterSettings.UpdaterModeEnum.Server;
            settings.HubServerPort = 9100;
            settings.ServicePort = 9101;
            settings.FileServerPort = 9102;
            return host;
        }

        public static ServiceHost NewClient(string name) => new ServiceHost(name, ClientIP, ClientNetns, "calnenia-cli");

        /// <summary>
        /// A Client service attached to the server's hub, with the work area cPlatform of the
        /// product at version 1.
        /// </summary>
        public static ServiceHost NewAttachedClient(string name, string product)
        {
            var client = NewClient(name);
            client.Configuration.Settings.Mode = UpdaterSettings.UpdaterModeEnum.Client;
            client.Configuration.ClientConnections.Add(new ClientConnection { HubServerUrl = $"http://{ServerIP}:9100", Active = true });
            client.Configuration.WorkAreas.Add(new WorkArea { ID = "cPlatform", Alias = "cPlatform", ProductName = product, Version = "1.0.0.0", Origin = WorkArea.OriginEnum.User, URI = Path.Combine(client.Folder, "wa", "cPlatform") });
            return client;
        }

        public void Dispose()
        {
            ServiceHost.Run($"ip link del cal0; ip netns del {ClientNetns}");
        }
    }
}
