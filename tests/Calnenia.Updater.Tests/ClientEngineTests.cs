/*
 * Runs a Client service attached to a Server service on the two fixture hosts and checks how the
 * client's pending installations end: installed at registration, requested again after a failed
 * download, or left alone without ending the process. NewServer gives the server a manual Platform
 * repository and a PlatformWA work area at 2.0.0.0. Pending builds records for the client's
 * cPlatform work area, and RegistrationInstalls writes them into the processes file before either
 * service starts. Success is read from installed.txt, which the built setup writes.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Configuration;
using Xunit;
using Status = Calnenia.Updater.Libs.Configuration.PendingInstallation.DownloadStatusEnum;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// The engine of a Client service, driven by a Server service on the other test host.
    /// </summary>
    public class ClientEngineTests : IClassFixture<TwoHosts>
    {
        /// <summary>
        /// A Server service whose repository Platform of the product holds version 2 for its own work area at 2.
        /// </summary>
        static ServiceHost NewServer(string name, string product, bool withSetup = true)
        {
            var server = TwoHosts.NewServer(name);
            var repository = new SetupRepository { Alias = "Platform", ProductName = product, Mode = SetupRepository.ModeEnum.Manual, URI = Path.Combine(server.Folder, "Repositories", "Platform") };
            server.Configuration.Repositories.Add(repository);
            server.Configuration.WorkAreas.Add(new WorkArea { ID = "PlatformWA", Alias = "PlatformWA", ProductName = product, Version = "2.0.0.0", Origin = WorkArea.OriginEnum.User, URI = Path.Combine(server.Folder, "wa", "PlatformWA") });
            // Without the setup, the repository holds no version 2 file, so a test can publish it
            // later at a moment it chooses.
            if (withSetup)
                ServiceHost.BuildSetup(Path.Combine(repository.URI, "platform-2.exe"), product, "2.0.0.0");
            return server;
        }

        static PendingInstallation Pending(Status status, bool published) =>
            new PendingInstallation { WorkAreaID = "cPlatform", WorkAreaAlias = "cPlatform", ProductName = "Pylon Pending", Version = "2.0.0.0", DownloadStatus = status, Published = published };

        /// <summary>
        /// Whether the setup of the product's version 2 ran into cPlatform (it writes installed.txt).
        /// </summary>
        static bool Installed(ServiceHost client, string product) => File.ReadAllText(Path.Combine(client.Folder, "wa", "cPlatform", "installed.txt")).StartsWith(product + " 2.0.0.0");

        /// <summary>
        /// kill -0 delivers no signal and succeeds only while the process whose id is in
        /// service.lock exists, so alive is echoed only for a running service.
        /// </summary>
        static bool Alive(ServiceHost host) => ServiceHost.Run($"kill -0 $(cat {Path.Combine(host.Folder, "service.lock")}) && echo alive").Contains("alive");

        /// <summary>
        /// The client's pending installations, as the processes file holds them, run when it registers.
        /// </summary>
        static void RegistrationInstalls(string name, params PendingInstallation[] pendings)
        {
            using (var server = TwoHosts.NewServer(name + "-server"))
            using (var client = TwoHosts.NewAttachedClient(name + "-client", "Pylon Pending"))
            {
                // The setup is placed in the client's own cPlatform repository, so Downloaded
                // records point at a file already on the client.
                var setup = ServiceHost.BuildSetup(Path.Combine(client.Folder, "Repositories", "cPlatform", "platform-2.exe"), "Pylon Pending", "2.0.0.0");
                foreach (var pending in pendings)
                {
                    // Only Downloaded records point at the setup; any other status gets a null
                    // FileURL, as if nothing had been fetched yet.
                    pending.FileURL = pending.DownloadStatus == Status.Downloaded ? setup : null;
                    // The records are added before Start so that the service finds them in its
                    // processes file when it registers.
                    client.Processes.ClientPendingInstallations.Add(pending);
                }
                server.Start();
                client.Start();

                Assert.True(ServiceHost.WaitFor(() => Installed(client, "Pylon Pending"), 60), client.Log);
            }
        }

        [Fact]
        public void ResettingDownloadStatusKeepsDownloadedInstallations()
        {
            // A waiting, unpublished copy sits beside a downloaded, published one, and the install
            // must still come from the downloaded copy.
            RegistrationInstalls("reset", Pending(Status.WaitToDownload, false), Pending(Status.Downloaded, true));
        }

        [Fact]
        public void TwoPendingCopiesOfTheNewestVersionStillInstall()
        {
            RegistrationInstalls("copies", Pending(Status.Downloaded, true), Pending(Status.Downloaded, true));
        }

        [Fact]
        public void FailedDownloadIsRequestedAgain()
        {
            using (var server = NewServer("retry-server", "Pylon Retry"))
            using (var client = TwoHosts.NewAttachedClient("retry-client", "Pylon Retry"))
            {
                // A folder in the way of the downloaded file makes the first download fail.
                var blocker = Directory.CreateDirectory(Path.Combine(client.Folder, "Repositories", "cPlatform", "platform-2.exe"));
                server.Start();
                client.Start();
                // Polls the processes file until the failed download shows up there as
                // DownloadError.
                Assert.True(ServiceHost.WaitFor(() => client.ReadProcesses().ClientPendingInstallations.Any(x => x.DownloadStatus == Status.DownloadError), 60), client.Log);
                // Removing the folder frees the path, so the install below can only succeed if the
                // client requests the download again.
                blocker.Delete();

                Assert.True(ServiceHost.WaitFor(() => Installed(client, "Pylon Retry"), 60), client.Log);
            }
        }

        [Fact]
        public void DownloadForAWorkAreaTheClientNoLongerHasLeavesItRunning()
        {
            using (var server = NewServer("gone-server", "Pylon Gone", false))
            using (var client = TwoHosts.NewAttachedClient("gone-client", "Pylon Gone"))
            {
                server.Start();
                client.Start();
                // Waits until the client has bound cPlatform to the server's Platform repository,
                // so the server holds a binding it can notify later.
                Assert.True(ServiceHost.WaitFor(() => client.ReadConfiguration().WorkAreas.Single(x => x.ID == "cPlatform").ServerConfigInfo?.ServerRepositoryAlias == "Platform", 30), client.Log);

                // The client's user removes the work area; the server's user then publishes version 2 to it.
                var configuration = client.ReadConfiguration();
                configuration.WorkAreas.RemoveAll(x => x.ID == "cPlatform");
                // The changed configuration is written over the client's configuration file, and
                // RefreshConfiguration makes the running service read it again.
                using (var writer = new StreamWriter(Path.Combine(client.Folder, "eb9eb5a1-33a8-4cc3-bd71-da4de845510e.xml")))
                    new XmlSerializer(typeof(UpdaterConfiguration)).Serialize(writer, configuration);
                client.Invoke<object>("RefreshConfiguration");
                // Only now does version 2 exist on the server; ReloadRepositories lets the server
                // see it before notifying clients of the binding that still names cPlatform.
                ServiceHost.BuildSetup(Path.Combine(server.Folder, "Repositories", "Platform", "platform-2.exe"), "Pylon Gone", "2.0.0.0");
                server.Invoke<object>("ReloadRepositories");
                server.Invoke<object>("NotifyClientsWorkAreaVersions", server.ReadConfiguration().WorkAreaBindings.Where(x => x.ClientWorkAreaID == "cPlatform").ToList());

                Assert.True(ServiceHost.WaitFor(() => client.Log.Contains("In DownloadFromFileServer"), 30), client.Log);
                // The pause gives the download for the missing work area time to fail before the
                // test checks that the process still exists.
                System.Threading.Thread.Sleep(2000);
                Assert.True(Alive(client), client.Log);
            }
        }
    }
}
