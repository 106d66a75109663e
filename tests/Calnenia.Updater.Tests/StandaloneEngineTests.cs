/*
 * Tests a Standalone updater service end to end, one running ServiceHost per test. Each test seeds
 * configuration, setup files, archives or registry values into the host folder before Start. It
 * then calls server methods by name over the pipe and checks three things: the returned
 * MessageLogger, the configuration file the service saved, and the callbacks recorded by
 * UiRecorder. Expected error texts are read from the same resource managers the product uses, so
 * the checks follow whatever culture both sides resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Resources;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Xunit;

namespace Calnenia.Updater.Tests
{
    /// <summary>
    /// The engine of a Standalone service, as UpdaterEngine.Create builds it, driven over the pipe.
    /// </summary>
    public class StandaloneEngineTests
    {
        static ServiceHost NewStandalone(string name)
        {
            var host = new ServiceHost(name, "127.0.0.1");
            host.Configuration.Repositories.Add(new SetupRepository { Alias = "Shop", ProductName = "Pylon Shop", Mode = SetupRepository.ModeEnum.Manual, URI = Path.Combine(host.Folder, "Repositories", "Shop") });
            host.Configuration.WorkAreas.Add(new WorkArea { ID = "wa-shop", Alias = "ShopWA", ProductName = "Pylon Shop", Version = "1.0.0.0", Origin = WorkArea.OriginEnum.User, URI = Path.Combine(host.Folder, "wa", "shop") });
            return host;
        }

        /// <summary>
        /// Writes one registry key in the on-disk layout that MONO_REGISTRY_PATH points the service
        /// at. Key folder names are lower-case, and each value is stored as a string entry in
        /// values.xml. The value text is inserted without XML escaping.
        /// </summary>
        static void WriteRegistryWorkArea(ServiceHost host, string key, string id, string product, string version, string uri)
        {
            var dir = Path.Combine(host.Folder, "registry", "LocalMachine", "software", "calnenianet", "updater", key.ToLowerInvariant());
            Directory.CreateDirectory(dir);
            var values = new Dictionary<string, string> { ["ID"] = id, ["Alias"] = key, ["ProductName"] = product, ["Version"] = version, ["URI"] = uri };
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values>" + string.Concat(values.Select(x => $"<value name=\"{x.Key}\" type=\"string\">{x.Value}</value>")) + "</values>");
        }

        [Fact]
        public void StartLoadsRegistryAndRepositoriesAndBindsOwnWorkAreas()
        {
            using (var host = NewStandalone("load"))
            {
                WriteRegistryWorkArea(host, "WmsWA", "wa-wms", "Pylon WMS", "2.0.0.0", Path.Combine(host.Folder, "wa", "wms"));
                ServiceHost.BuildSetup(Path.Combine(host.Folder, "Repositories", "Shop", "shop-1.exe"), "Pylon Shop", "1.5.0.0");
                ServiceHost.BuildSetup(Path.Combine(host.Folder, "Repositories", "Shop", "shop-2.exe"), "Pylon Shop", "2.1.0.0");
                host.Start();
                // Three bindings are expected, because three work areas are known by then: the
                // user one, the one from the registry and the service's own.
                Assert.True(ServiceHost.WaitFor(() => host.ReadConfiguration().WorkAreaBindings.Count >= 3, 20), host.Log);

                var config = host.ReadConfiguration();
                var shop = config.Repositories.Single(x => x.Alias == "Shop");
                Assert.Equal("2.1.0.0", shop.LastVersion);
                Assert.EndsWith("shop-2.exe", shop.LastVersionFile);
                Assert.Equal("2.0.0.0", config.WorkAreas.Single(x => x.ID == "wa-wms").Version);
                Assert.Equal(WorkArea.OriginEnum.Setup, config.WorkAreas.Single(x => x.ID == "wa-wms").Origin);
                Assert.Contains(config.WorkAreas, x => x.Origin == WorkArea.OriginEnum.Self && x.Version == "1.0.0.0");
                var shopBinding = config.WorkAreaBindings.Single(x => x.ClientWorkAreaID == "wa-shop");
                Assert.Equal(WorkAreaBinding.KindEnum.Default, shopBinding.Kind);
                Assert.Equal("Shop", shopBinding.RepositoryAlias);
                Assert.True(shopBinding.RunsOnServer);
                // No repository serves the registry work area's product, so its binding has kind
                // Unknown.
                Assert.Equal(WorkAreaBinding.KindEnum.Unknown, config.WorkAreaBindings.Single(x => x.ClientWorkAreaID == "wa-wms").Kind);
            }
        }
    
        [Fact]
        public void PublishingByHandCopiesTheSetupsIntoTheRepository()
        {
            using (var host = NewStandalone("publish"))
            {
                // A second repository in DownloadAndInstall mode, used to show that uploads by
                // hand are refused when the mode is not Manual.
                host.Configuration.Repositories.Add(new SetupRepository { Alias = "Auto", ProductName = "Pylon WMS", Mode = SetupRepository.ModeEnum.DownloadAndInstall, URI = Path.Combine(host.Folder, "Repositories", "Auto") });
                host.Start();
                // The setup is built outside the repository, so it appears there only if the
                // upload copies it.
                var setup = ServiceHost.BuildSetup(Path.Combine(host.Folder, "upload", "shop-3.exe"), "Pylon Shop", "3.0.0.0");
                var shop = host.ReadConfiguration().Repositories.Single(x => x.Alias == "Shop");

                var log = host.Invoke<MessageLogger>("UploadVersionToRepository", new[] { setup }, shop);

                Assert.False(log.HasErrors(), log.ToString());
                Assert.True(File.Exists(Path.Combine(shop.URI, "shop-3.exe")));
                Assert.Equal("3.0.0.0", host.ReadConfiguration().Repositories.Single(x => x.Alias == "Shop").LastVersion);
                Assert.Equal(Resource("sSourcePathNotExists"), host.Invoke<MessageLogger>("UploadVersionToRepository", new[] { setup + ".missing" }, shop).Errors.Single());
                var auto = host.ReadConfiguration().Repositories.Single(x => x.Alias == "Auto");
                var service = Assembly.LoadFrom(Path.Combine(host.Folder, "Calnenia.Updater.Service.exe"));
                // This message comes from the service assembly's resources rather than the
                // library's, so it is loaded from the copied executable. NotNull guards against a
                // name missing from those resources, which would otherwise compare null with null.
                var notManual = new ResourceManager("Calnenia.Updater.Service.Resources", service).GetString("sModeIsNotManual");
                Assert.NotNull(notManual);
                Assert.Equal(notManual, host.Invoke<MessageLogger>("UploadVersionToRepository", new[] { setup }, auto).Errors.Single());
                // The refused upload leaves no copy in the Auto repository.
                Assert.False(File.Exists(Path.Combine(auto.URI, "shop-3.exe")));
            }
        }

        [Fact]
        public void InstallingARepositoryRunsItsSetupIntoTheBoundWorkArea()
        {
            using (var host = NewStandalone("install"))
            {
                ServiceHost.BuildSetup(Path.Combine(host.Folder, "Repositories", "Shop", "shop-2.exe"), "Pylon Shop", "2.0.0.0");
                host.Start();
                var shop = host.ReadConfiguration().Repositories.Single(x => x.Alias == "Shop");
                // Installation runs in the background, so completion is detected by the
                // ShowLoggerMessages callback, not by this call returning.
                host.Invoke<object>("InstallProductManually", shop, null, null);

                var installed = Path.Combine(host.Folder, "wa", "shop", "installed.txt");
                Assert.True(ServiceHost.WaitFor(() => host.Ui.Calls.Any(x => x.StartsWith("ShowLoggerMessages")), 30), host.Log);
                // The text shows that the service passes /VERYSILENT as the first argument, along
                // with a /DIR= pointing at the bound work area.
                Assert.Contains("Pylon Shop 2.0.0.0 /VERYSILENT", File.ReadAllText(installed));
                Assert.Equal("2.0.0.0", host.ReadConfiguration().WorkAreas.Single(x => x.ID == "wa-shop").Version);
                // Subset is used because other callbacks, such as further progress values, may be
                // interleaved.
                Assert.Subset(new HashSet<string>(host.Ui.Calls), new HashSet<string> { "NotifyBeginInstall ShopWA", "ReportInstallationProgress 10", "ReportInstallationProgress 100" });

                // A setup that fails leaves the recorded version as it was and reports the error.
                ServiceHost.BuildSetup(Path.Combine(host.Folder, "Repositories", "Shop", "shop-4.exe"), "Pylon Shop", "4.0.0.0", 1);
                host.Invoke<object>("ReloadRepositories");
                // The stale shop object is reused; the version argument selects the failing setup,
                // which exits with code 1.
                host.Invoke<object>("InstallProductManually", shop, null, "4.0.0.0");
                // The count of 2 waits for the end of this second install, not the first.
                Assert.True(ServiceHost.WaitFor(() => host.Ui.Calls.Count(x => x.StartsWith("ShowLoggerMessages")) == 2, 30), host.Log);
                Assert.Contains(Resource("sInstallError"), host.Ui.Calls.Last(x => x.StartsWith("ShowLoggerMessages")));
                Assert.Equal("2.0.0.0", host.ReadConfiguration().WorkAreas.Single(x => x.ID == "wa-shop").Version);
            }
        }

        [Fact]
        public void InstallingACustomRepositoryExtractsItsArchive()
        {
            using (var host = NewStandalone("custom"))
            {
                var scripts = Path.Combine(host.Folder, "Repositories", "Scripts");
                // A Custom repository with last version "2" is served from an archive instead of a
                // setup program. The archive is named Scripts_v2.zip.
                host.Configuration.Repositories.Add(new SetupRepository { Alias = "Scripts", ProductName = "Custom Scripts", Classification = ProductClassificationEnum.Custom, Mode = SetupRepository.ModeEnum.Manual, URI = scripts, LastVersion = "2" });
                host.Configuration.WorkAreas.Add(new WorkArea { ID = "wa-scripts", Alias = "ScriptsWA", ProductName = "Custom Scripts", Version = "1", IsCustom = true, Origin = WorkArea.OriginEnum.User, URI = Path.Combine(host.Folder, "wa", "scripts") });
                Directory.CreateDirectory(Path.Combine(host.Folder, "wa", "scripts", "bin"));
                File.WriteAllText(Path.Combine(host.Folder, "wa", "scripts", "bin", "run.cmd"), "old");
                Directory.CreateDirectory(Path.Combine(host.Folder, "zip", "bin"));
                File.WriteAllText(Path.Combine(host.Folder, "zip", "bin", "run.cmd"), "new");
                Directory.CreateDirectory(scripts);
                // The archive entries are relative to the zip folder, so bin/run.cmd lands over
                // the work area's existing bin/run.cmd.
                ZipFile.CreateFromDirectory(Path.Combine(host.Folder, "zip"), Path.Combine(scripts, "Scripts_v2.zip"));
                host.Start();

                host.Invoke<object>("InstallProductManually", host.ReadConfiguration().Repositories.Single(x => x.Alias == "Scripts"), null, null);

                Assert.True(ServiceHost.WaitFor(() => host.Ui.Calls.Any(x => x.StartsWith("ShowLoggerMessages")), 30), host.Log);
                // The existing file holding "old" is overwritten with the archive's content.
                Assert.Equal("new", File.ReadAllText(Path.Combine(host.Folder, "wa", "scripts", "bin", "run.cmd")));
                Assert.Equal("2", host.ReadConfiguration().WorkAreas.Single(x => x.ID == "wa-scripts").Version);
            }
        }

        [Fact]
        public void DeletingARepositoryRemovesItsBindingsAndFolder()
        {
            using (var host = NewStandalone("delete"))
            {
                host.Start();
                // Deleting before the binding exists would not show that bindings are removed.
                Assert.True(ServiceHost.WaitFor(() => host.ReadConfiguration().WorkAreaBindings.Any(x => x.RepositoryAlias == "Shop"), 20), host.Log);
                var shop = host.ReadConfiguration().Repositories.Single(x => x.Alias == "Shop");

                Assert.False(host.Invoke<MessageLogger>("DeleteRepositoryAndBindings", shop).HasErrors());

                var config = host.ReadConfiguration();
                Assert.DoesNotContain(config.Repositories, x => x.Alias == "Shop");
                Assert.DoesNotContain(config.WorkAreaBindings, x => x.RepositoryAlias == "Shop");
                // The check is only that the repository folder does not exist after deletion.
                Assert.False(Directory.Exists(shop.URI));
                // A second delete of the same repository finds nothing and reports
                // sProductNotFound.
                Assert.Equal(Resource("sProductNotFound"), host.Invoke<MessageLogger>("DeleteRepositoryAndBindings", shop).Errors.Single());
            }
        }

        [Fact]
        public void CloudChecksReportTheRefusalOrTheMissingAddress()
        {
            // Starts an in-process cloud service on port 9200 for the first host only. Both the
            // cloud service and that host are disposed before the second host starts.
            using (new Calnenia.CloudService.CloudService("http://127.0.0.1:9200/"))
            using (var host = NewStandalone("cloud"))
            {
                host.Configuration.Settings.CloudServerUrl = "http://127.0.0.1:9200/";
                host.Start();
                var shop = host.ReadConfiguration().Repositories.Single(x => x.Alias == "Shop");

                var refused = host.Invoke<Tuple<string, string, MessageLogger>>("CheckRepositoryNewVersion", shop);
                // A refused check returns no version in Item1; the reason is carried in the logger
                // in Item3.
                Assert.Null(refused.Item1);
                Assert.Equal(Resource("sNoUpdatesAllowed"), refused.Item3.Errors.Single());
                Assert.Equal(Resource("sNoUpdatesAllowed"), host.Invoke<Tuple<string, string, MessageLogger>>("CheckForNewUpdaterVersion").Item3.Errors.Single());
            }

            // This host has no CloudServerUrl set, so the check fails before any request is made
            // and reports sNoServerInfo.
            using (var host = NewStandalone("nocloud"))
            {
                host.Start();
                var shop = host.ReadConfiguration().Repositories.Single(x => x.Alias == "Shop");
                Assert.Equal(Resource("sNoServerInfo"), host.Invoke<Tuple<string, string, MessageLogger>>("CheckRepositoryNewVersion", shop).Item3.Errors.Single());
            }
        }

        /// <summary>
        /// Reads a message from the library assembly's resources, whose texts the service's loggers
        /// carry. GetString returns null for an unknown name.
        /// </summary>
        internal static string Resource(string name) => new ResourceManager("Calnenia.Updater.Libs.Resources", typeof(MessageLogger).Assembly).GetString(name);
    }
}
