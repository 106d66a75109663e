/*
 * Starts server and client services on the fixture hosts and also connects the test itself to the
 * server's hub as a SignalR participant, then checks what the hub forwards and how the services'
 * processes and connections behave. Participant opens a connection, subscribes to Broadcast and
 * registers under a given subnet key and machine name. ClientRegistered asks the server for its
 * current registrations. Negative checks use Assert.False on WaitFor, so the condition must stay
 * false for the whole wait.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// The server's hub and the hub connections of the services, with a participant that the test
    /// connects to the hub itself.
    /// </summary>
    public class HubTests : IClassFixture<TwoHosts>
    {
        /// <summary>
        /// Port 9100 on the server host is the hub address that attached clients also use.
        /// </summary>
        static readonly string HubUrl = $"http://{TwoHosts.ServerIP}:9100";

        static bool ClientRegistered(ServiceHost server) => server.Invoke<List<HubRegistration>>("GetRegistrations").Any(x => x.MachineName == "calnenia-cli");

        static IHubProxy Participant(HubConnection connection, string subnetKey, string machineName, ConcurrentQueue<HubMessage> received = null)
        {
            var proxy = connection.CreateHubProxy(poHubServer.HubName);
            // Broadcast messages are queued only when a queue is passed; otherwise they are
            // dropped.
            proxy.On<HubMessage>("Broadcast", message => received?.Enqueue(message));
            connection.Start().Wait();
            proxy.Invoke("Register", subnetKey, machineName, TwoHosts.ServerIP, new WorkAreasCollection(), false).Wait();
            return proxy;
        }

        [Fact]
        public void ClientsRunNoCommandThatAnotherParticipantSends()
        {
            using (var server = TwoHosts.NewServer("cmd-server"))
            using (var client = TwoHosts.NewAttachedClient("cmd-client", "Pylon Platform"))
            {
                server.Start();
                client.Start();
                Assert.True(ServiceHost.WaitFor(() => ClientRegistered(server), 30), server.Log);

                using (var connection = new HubConnection(HubUrl))
                {
                    var proxy = Participant(connection, "", "participant");
                    // A command to re-register, addressed to the client's cPlatform work area and
                    // sent by a participant that is not the server.
                    var command = new HubMessage { MessageKind = MessageKindEnum.ExecuteCommand, CommandInfo = new ExecuteCommandInfo { Command = "RefreshHubRegistration" }, InstallationInfo = new InstallationInfo { WorkAreaIDs = { "cPlatform" } } };
                    proxy.Invoke("Send", command).Wait();

                    Assert.True(ServiceHost.WaitFor(() => client.Log.Contains("Received Message of kind \"ExecuteCommand\": ") && client.Log.Contains(" from participant"), 20), client.Log);
                    // The client logs the message above but must not act on it, so no
                    // re-registration may appear in the server's log during the wait.
                    Assert.False(ServiceHost.WaitFor(() => server.Log.Contains("Client Re-registered: <calnenia-cli."), 5), server.Log);
                }
            }
        }

        [Fact]
        public void MessagesOfOtherKindsStayInTheSendersSubnet()
        {
            using (var server = TwoHosts.NewServer("subnet-server"))
            {
                server.Start();
                using (var sender = new HubConnection(HubUrl))
                using (var other = new HubConnection(HubUrl))
                {
                    var received = new ConcurrentQueue<HubMessage>();
                    Participant(other, "subnet-b", "machine-b", received);
                    // The sender registers in subnet-a and the receiver in subnet-b, so the
                    // DemandRegister must never reach the receiver's queue.
                    Participant(sender, "subnet-a", "machine-a").Invoke("Send", new HubMessage { MessageKind = MessageKindEnum.DemandRegister }).Wait();

                    Assert.False(ServiceHost.WaitFor(() => received.Any(x => x.MessageKind == MessageKindEnum.DemandRegister), 3));
                }
            }
        }

        [Fact]
        public void StoppedServerProcessEnds()
        {
            using (var server = TwoHosts.NewServer("stop-server"))
            {
                server.Start();
                var pid = File.ReadAllText(Path.Combine(server.Folder, "service.lock")).Trim();
                server.Stop();
                // The process is gone once its /proc entry disappears, which holds on Linux.
                Assert.True(ServiceHost.WaitFor(() => !Directory.Exists("/proc/" + pid), 10), server.Log);
            }
        }

        [Fact]
        public void ClientThatSwitchesModeKeepsOneHubConnection()
        {
            using (var server = TwoHosts.NewServer("switch-server"))
            using (var client = TwoHosts.NewAttachedClient("switch-client", "Pylon Platform"))
            {
                server.Start();
                client.Start();
                Func<int> registered = () => Regex.Matches(server.Log, "Client Registered: <calnenia-cli\\.").Count;
                Assert.True(ServiceHost.WaitFor(() => registered() == 1, 30), server.Log);

                // The UI switches the mode after each attach: the engine disconnects and its successor connects.
                client.Invoke<object>("SwitchUpdaterMode");
                Assert.True(ServiceHost.WaitFor(() => registered() == 2, 30), server.Log);
                // A third registration would mean the replaced engine's connection had come back
                // beside its successor's.
                Assert.False(ServiceHost.WaitFor(() => registered() > 2, 25), server.Log);
            }
        }
    }
}
