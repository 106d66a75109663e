/*
 * Runs a Server service and a second service on the two fixture hosts along the whole path users
 * take, and also checks the hub's refusal of unregistered callers and the repository time window.
 * The helpers add work areas and manual repositories to a host's configuration before it starts,
 * and ClientWorkArea reads back the configuration that the running service has stored. The
 * end-to-end test goes step by step from discovery and attach, through registration, downloads and
 * installs, to the client going offline; each step waits on the state the previous one leaves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// A Server service and a second service on another test host, as users run them.
    /// </summary>
    public class ServerClientTests : IClassFixture<TwoHosts>
    {
        static WorkArea AddWorkArea(ServiceHost host, string alias, string product, string version, bool custom = false)
        {
            // Prefixing the host folder keeps work area IDs apart between hosts that use the same
            // alias.
            var workArea = new WorkArea { ID = host.Folder + alias, Alias = alias, ProductName = product, Version = version, IsCustom = custom, Origin = WorkArea.OriginEnum.User, URI = Path.Combine(host.Folder, "wa", alias) };
            host.Configuration.WorkAreas.Add(workArea);
            return workArea;
        }

        static SetupRepository AddRepository(ServiceHost host, string alias, string product, ProductClassificationEnum classification = ProductClassificationEnum.Product)
        {
            var repository = new SetupRepository { Alias = alias, ProductName = product, Classification = classification, Mode = SetupRepository.ModeEnum.Manual, URI = Path.Combine(host.Folder, "Repositories", alias) };
            host.Configuration.Repositories.Add(repository);
            return repository;
        }

        /// <summary>
        /// Single throws when the alias is missing or appears twice, so a lost or duplicated work
        /// area fails the test.
        /// </summary>
        static WorkArea ClientWorkArea(ServiceHost host, string alias) => host.ReadConfiguration().WorkAreas.Single(x => x.Alias == alias);

        [Fact]
        public void ClientFindsAttachesDownloadsAndInstallsWhatTheServerPublishes()
        {
            using (var server = TwoHosts.NewServer("e2e-server"))
            using (var client = TwoHosts.NewClient("e2e-client"))
            {
                var platform = AddRepository(server, "Platform", "Pylon Platform");
                var wms = AddRepository(server, "WMS", "Pylon WMS");
                var scripts = AddRepository(server, "Scripts", "Pylon Shop", ProductClassificationEnum.Custom);
                AddWorkArea(server, "PlatformWA", "Pylon Platform", "1.0.0.0");
                AddWorkArea(server, "WmsWA", "Pylon WMS", "3.0.0.0");
                AddWorkArea(server, "ScriptsWA", "Pylon Shop", "1", true);
                ServiceHost.BuildSetup(Path.Combine(wms.URI, "wms-3.exe"), "Pylon WMS", "3.0.0.0");
                AddWorkArea(client, "cPlatform", "Pylon Platform", "1.0.0.0");
                AddWorkArea(client, "cWms", "Pylon WMS", "1.0.0.0");
                AddWorkArea(client, "cScripts", "Pylon Shop", "1", true);
                server.Start();
                client.Start();
                Assert.NotNull(server.Pipe);

                // Discovery over UDP, lookup over the server's web service, attach.
                var found = client.Invoke<List<UpdaterServerAckResponse>>("SearchForServers").Single();
                Assert.Equal(TwoHosts.ServerIP, found.IPAddress.ToString());
                // 9101 is the server's service port for lookups, separate from the hub on 9100
                // that the attach stores below.
                Assert.Equal(9101, found.ServicePort);
                Assert.Equal("calnenia-srv", client.Invoke<string>("GetServerMachineName", TwoHosts.ServerIP, 9101));
                var attach = client.Invoke<MessageLogger>("AttachToServer", found);
                Assert.False(attach.HasErrors(), attach.ToString());
                var connection = client.ReadConfiguration().GetActiveConnection();
                Assert.Equal("http://10.231.0.1:9100", connection.HubServerUrl);
                Assert.Equal(UpdaterSettings.UpdaterModeEnum.Client, client.ReadConfiguration().Settings.Mode);
                // Switching the mode once after attaching, as the UI does, starts the engine that
                // connects to the hub.
                client.Invoke<object>("SwitchUpdaterMode");

                // Registration, bindings and the server's configuration on the client.
                Assert.True(ServiceHost.WaitFor(() => server.Invoke<List<HubRegistration>>("GetRegistrations").Any(x => x.MachineName == "calnenia-cli"), 30), server.Log);
                Assert.True(ServiceHost.WaitFor(() => ClientWorkArea(client, "cPlatform").ServerConfigInfo?.ServerRepositoryAlias == "Platform", 30), client.Log);
                // The server's configuration arrives as a file inside the storage of the client's
                // work area.
                Assert.True(File.Exists(Path.Combine(client.Folder, "wa", "cPlatform", "Storage", "Global", "Config", "CalneniaUpdater", "dc7b0656-fafe-423a-af9a-924e2d38dfdc.cfg")));

                // The outdated client work area gets the server's version.
                Assert.True(ServiceHost.WaitFor(() => ClientWorkArea(client, "cWms").Version == "3.0.0.0", 60), client.Log);
                Assert.Contains("Pylon WMS 3.0.0.0", File.ReadAllText(Path.Combine(client.Folder, "wa", "cWms", "installed.txt")));

                // Publishing by hand sends the file to the client's repository over FTP.
                var setup = ServiceHost.BuildSetup(Path.Combine(server.Folder, "upload", "platform-2.exe"), "Pylon Platform", "2.0.0.0");
                var upload = server.Invoke<MessageLogger>("UploadVersionToRepository", new[] { setup }, platform);
                Assert.False(upload.HasErrors(), upload + server.Log);
                var downloaded = Path.Combine(client.Folder, "Repositories", "cPlatform", "platform-2.exe");
                Assert.True(ServiceHost.WaitFor(() => client.ReadProcesses().ClientPendingInstallations.Any(x => x.Version == "2.0.0.0" && x.DownloadStatus == PendingInstallation.DownloadStatusEnum.Downloaded), 60), client.Log);
                Assert.Equal(File.ReadAllBytes(setup), File.ReadAllBytes(downloaded));
                Assert.Equal("1.0.0.0", ClientWorkArea(client, "cPlatform").Version);

                // Installing on the server installs on the client too.
                server.Invoke<object>("InstallProductManually", platform, null, null);
                Assert.True(ServiceHost.WaitFor(() => ClientWorkArea(client, "cPlatform").Version == "2.0.0.0", 60), client.Log);
                Assert.Contains("Pylon Platform 2.0.0.0", File.ReadAllText(Path.Combine(server.Folder, "wa", "PlatformWA", "installed.txt")));
                Assert.Contains("Pylon Platform 2.0.0.0", File.ReadAllText(Path.Combine(client.Folder, "wa", "cPlatform", "installed.txt")));
                Assert.Contains(client.Ui.Calls, x => x == "NotifyBeginInstall cPlatform");

                // The same for a custom archive.
                Directory.CreateDirectory(Path.Combine(server.Folder, "zip"));
                File.WriteAllText(Path.Combine(server.Folder, "zip", "run.cmd"), "v2");
                var archive = Path.Combine(server.Folder, "upload", "Scripts_v2.zip");
                // The archive holds only run.cmd, whose text v2 lets both work areas be checked
                // for the new content.
                ZipFile.CreateFromDirectory(Path.Combine(server.Folder, "zip"), archive);
                Assert.False(server.Invoke<MessageLogger>("UploadVersionToRepository", new[] { archive }, scripts).HasErrors());
                // The archive keeps its file name in the client's cScripts repository.
                Assert.True(ServiceHost.WaitFor(() => File.Exists(Path.Combine(client.Folder, "Repositories", "cScripts", "Scripts_v2.zip")), 60), client.Log);
                server.Invoke<object>("InstallProductManually", scripts, null, null);
                Assert.True(ServiceHost.WaitFor(() => File.Exists(Path.Combine(client.Folder, "wa", "cScripts", "run.cmd")), 60), client.Log);
                Assert.Equal("v2", File.ReadAllText(Path.Combine(server.Folder, "wa", "ScriptsWA", "run.cmd")));
                // The custom work area's version goes from 1 to 2.
                Assert.True(ServiceHost.WaitFor(() => ClientWorkArea(client, "cScripts").Version == "2", 30), client.Log);

                // The server sees the client go offline.
                client.Stop();
                Assert.True(ServiceHost.WaitFor(() => server.Ui.Calls.Contains("RefreshRegistrationStatus calnenia-cli False"), 60), server.Log);
            }
        }
    
        [Fact]
        public void HubRefusesCallsFromConnectionsThatNeverRegistered()
        {
            using (var server = TwoHosts.NewServer("hub-server"))
            {
                server.Start();
                using (var connection = new HubConnection($"http://{TwoHosts.ServerIP}:9100"))
                {
                    var proxy = connection.CreateHubProxy(poHubServer.HubName);
                    connection.Start().Wait();

                    // Wait wraps the failure of Invoke in an AggregateException; its inner
                    // exception carries the hub's refusal text.
                    var error = Assert.ThrowsAny<AggregateException>(() => proxy.Invoke<List<HubRegistration>>("GetRegistrations").Wait());
                    Assert.Equal(StandaloneEngineTests.Resource("sInvalidHubServerUsage"), error.InnerException.Message);
                }
            }
        }

        [Fact]
        public void DownloadOutsideTheRepositoryTimeWindowWaitsAsPendingDownload()
        {
            using (var server = TwoHosts.NewServer("window-server"))
            using (var client = TwoHosts.NewClient("window-client"))
            {
                var platform = AddRepository(server, "Platform", "Pylon Platform");
                // The window opens an hour from now and lasts a minute, and ImmediateUpdate is
                // off, so nothing may download during the test.
                platform.TimeSettings = new TimeSettings { ImmediateUpdate = false, StartTime = DateTime.Now.AddHours(1), EndTime = DateTime.Now.AddHours(1).AddMinutes(1) };
                AddWorkArea(server, "PlatformWA", "Pylon Platform", "1.0.0.0");
                AddWorkArea(client, "cPlatform", "Pylon Platform", "1.0.0.0");
                client.Configuration.Settings.Mode = UpdaterSettings.UpdaterModeEnum.Client;
                // The client is put straight into Client mode with an active hub connection,
                // skipping discovery and attach.
                client.Configuration.ClientConnections.Add(new ClientConnection { HubServerUrl = $"http://{TwoHosts.ServerIP}:9100", Active = true });
                server.Start();
                client.Start();
                Assert.True(ServiceHost.WaitFor(() => ClientWorkArea(client, "cPlatform").ServerConfigInfo?.ServerRepositoryAlias == "Platform", 30), client.Log);

                var setup = ServiceHost.BuildSetup(Path.Combine(server.Folder, "upload", "platform-2.exe"), "Pylon Platform", "2.0.0.0");
                Assert.False(server.Invoke<MessageLogger>("UploadVersionToRepository", new[] { setup }, platform).HasErrors());

                // The download is recorded as pending, and the setup file must not have reached
                // the client's repository.
                Assert.True(ServiceHost.WaitFor(() => client.ReadProcesses().PendingDownloads.Any(x => x.WorkAreaAlias == "cPlatform"), 30), client.Log);
                Assert.False(File.Exists(Path.Combine(client.Folder, "Repositories", "cPlatform", "platform-2.exe")));
            }
        }
    }
}
