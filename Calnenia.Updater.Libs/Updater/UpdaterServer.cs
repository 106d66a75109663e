/*
 * Runs the server side of the updater. Start opens a UDP discovery listener, a JSON web service,
 * the hub service and a file server, connects to the hub server on a separate thread and starts a
 * timer, and Stop shuts these down. HandleNewVersion takes each new product version and, by
 * repository mode, downloads, installs, records or announces it to client work areas through
 * HubMessage objects sent over poHubServer.Instance. Client work areas are the active bindings
 * with RunsOnServer false. An active binding with RunsOnServer true links a repository alias to
 * the server's own work area, whose version is the reference that clients are compared against.
 */
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceModel.Web;
using System.Threading;
using System.Threading.Tasks;

namespace Calnenia.Updater.Libs.Updater
{
    public class UpdaterServer : UpdaterBase
    {
        /// <summary>
        /// WCF host for the updater web service, opened in InitServiceHost and closed and set back
        /// to null in Stop.
        /// </summary>
        private WebServiceHost _Host;
        /// <summary>
        /// File server that clients download product files from, using the host, port and key
        /// placed in each DownloadInfo.
        /// </summary>
        private Server.UpdaterFileServer _FileServer;

        public override void Init()
        {
            base.Init();
        }
        public override void Start()
        {
            // Steps run in order and share one try block, so the first step that throws skips all
            // later ones. The error is logged and not rethrown, so Start still returns normally.
            base.Start();
            var curLogger = new MessageLogger();
            try
            {
                StartUdpListener(Settings.UdpPort);

                InitServiceHost();

                InitHubService();

                InitFileServer();

                // Runs after the local services are up, and its connection attempt runs on its own
                // thread, so InitTimer is reached without waiting for the hub server.
                ConnectToHubServer();

                InitTimer();
            }
            catch (Exception e)
            {
                curLogger.AddError(e.Message);
                Logger.Error(e);
            }
        }

        public override void Stop()
        {
            // Teardown roughly reverses Start: file server first, then the UDP listener, the hub
            // service, the web host and finally the timer.
            base.Stop();

            _FileServer.Stop();
            Thread.Sleep(1000);

            StopUdpListener();
            UpdaterHubService.Stop();
            if (_Host != null)
            {
                _Host.Close();
                _Host = null;
            }
            _Timer.Dispose();
        }

        /// <summary>
        /// Connects on a new thread so a slow or unreachable hub server does not block Start. On
        /// failure it records the error and reports connected = false to the client component, if
        /// one is set. It then calls Connect once more with the same URL.
        /// </summary>
        private void ConnectToHubServer()
        {
            Thread t = new Thread
            (
                (args) =>
                {
                    var logger = new MessageLogger();
                    var connected = poHubServer.Instance.Connect(HubServerSetup.GetHubServerUrl(false), true);
                    if (!connected)
                    {
                        logger.AddError(Resources.sCouldNotConnectServer);
                        _CommComponent?.InvokeClientMethod("NotifyConnectionStatus", connected, logger);
                        poHubServer.Instance.Connect(HubServerSetup.GetHubServerUrl(false), true);
                    }
                }
            );
            t.Start();
        }

        protected override void OnReceiveBroadcast(UdpClient client, IPEndPoint endPoint, UpdaterAckMessage message)
        {
            base.OnReceiveBroadcast(client, endPoint, message);

            // Only broadcasts from non-servers get a reply, so two servers on the same network do
            // not answer each other's acknowledgements. If ServicePort is unset, GetValueOrDefault
            // sends 0.
            if (message != null && !message.IsServer)
            {
                // The reply goes out through the listening socket, so it comes from the UDP port. It
                // carries the service port so the client can reach the web service.
                var reply = Helper.Serialize(new UpdaterAckMessage { IsServer = true, ServicePort = Settings.ServicePort.GetValueOrDefault() });
                client.Send(reply, reply.Length, endPoint);
            }
        }

        /// <summary>
        /// Builds the endpoint URL from the configured IPAddress, or the detected local address
        /// when that setting is empty. It hosts IUpdaterService over plain HTTP with JSON and opens
        /// the host. Any failure is logged as a FaultException and rethrown, which aborts the
        /// remaining steps of Start.
        /// </summary>
        private void InitServiceHost()
        {
            try
            {
                string uri = UpdaterServiceSetup.GetUpdaterServiceUrl(!string.IsNullOrEmpty(Settings.IPAddress) ? IPAddress.Parse(Settings.IPAddress) : Helper.GetLocalIPAddress(), null);
                _Host = new WebServiceHost(typeof(Server.UpdaterServiceHost), new Uri[] { new Uri(uri) });

                WebHttpBinding webHttp = new WebHttpBinding(WebHttpSecurityMode.None);
                // Message size, buffer and reader quotas are raised to int.MaxValue and timeouts
                // to 10 minutes, so large payloads and long calls are not cut off by WCF defaults.
                webHttp.MaxReceivedMessageSize = int.MaxValue;
                webHttp.MaxBufferSize = int.MaxValue;
                webHttp.CloseTimeout = TimeSpan.FromMinutes(10);
                webHttp.SendTimeout = TimeSpan.FromMinutes(10);
                webHttp.ReceiveTimeout = TimeSpan.FromMinutes(10);
                webHttp.MaxBufferPoolSize = int.MaxValue;
                webHttp.ReaderQuotas.MaxDepth = int.MaxValue;
                webHttp.ReaderQuotas.MaxStringContentLength = int.MaxValue;
                webHttp.ReaderQuotas.MaxArrayLength = int.MaxValue;
                webHttp.ReaderQuotas.MaxBytesPerRead = int.MaxValue;
                webHttp.ReaderQuotas.MaxNameTableCharCount = int.MaxValue;
                webHttp.CrossDomainScriptAccessEnabled = true;

                ServiceEndpoint endpoint = _Host.AddServiceEndpoint(typeof(IUpdaterService), webHttp, uri);
                WebHttpBehavior webHttpBehaviour = new WebHttpBehavior();
                webHttpBehaviour.DefaultOutgoingResponseFormat = WebMessageFormat.Json;
                webHttpBehaviour.DefaultOutgoingRequestFormat = WebMessageFormat.Json;
                // WrappedRequest means request bodies are JSON objects whose members are named
                // after the operation parameters, while responses stay unwrapped.
                webHttpBehaviour.DefaultBodyStyle = WebMessageBodyStyle.WrappedRequest;
                webHttpBehaviour.FaultExceptionEnabled = true;
                webHttpBehaviour.HelpEnabled = true;
                endpoint.Behaviors.Add(webHttpBehaviour);

                // Raises the concurrency limits to 10000 sessions, calls and instances so that
                // many clients can call the service at once.
                var throttlingBehavior = new ServiceThrottlingBehavior
                {
                    MaxConcurrentSessions = 10000,
                    MaxConcurrentCalls = 10000,
                    MaxConcurrentInstances = 10000
                };
                _Host.Description.Behaviors.Add(throttlingBehavior);

                _Host.Open();
            }
            catch (Exception e)
            {
                FaultException fe = new FaultException(e.Message);
                Logger.Error(fe);
                throw fe;
            }
        }

        private void InitHubService()
        {
            UpdaterHubService.Start();
        }

        private void InitFileServer()
        {
            _FileServer = new Server.UpdaterFileServer(Settings);
            _FileServer.Start();
        }

        /// <summary>
        /// The namedArgs entries are read with the dictionary indexer, so DownloadAndInstall and
        /// DownloadAndNotify need the keys "DownloadUrl" and "Version", and NotifyOnly needs
        /// "Version". A missing key throws.
        /// </summary>
        public override void HandleNewVersion(SetupRepository repository, Dictionary<string, object> namedArgs)
        {
            switch (repository.Mode)
            {
                // Both download modes only start the download here. What happens next is decided
                // in Client_DownloadFileCompleted through HandleDownloadedVersion.
                case SetupRepository.ModeEnum.DownloadAndInstall:
                    DownloadFromCloud(repository, Convert.ToString(namedArgs["DownloadUrl"]), Convert.ToString(namedArgs["Version"]), false);
                    break;

                case SetupRepository.ModeEnum.DownloadAndNotify:
                    DownloadFromCloud(repository, Convert.ToString(namedArgs["DownloadUrl"]), Convert.ToString(namedArgs["Version"]), false);
                    break;

                case SetupRepository.ModeEnum.NotifyOnly:
                    NotifyUserNewVersionExists(repository, new Dictionary<string, object>());
                    SetProductConfigVersion(repository, Convert.ToString(namedArgs["Version"]));
                    break;

                // GetProductManually fills updates, and each of its values is announced to clients
                // as a version. The first value becomes the recorded version. If updates is empty,
                // FirstOrDefault yields a default pair and null is passed as the version.
                case SetupRepository.ModeEnum.Manual:
                    Dictionary<string, string> updates;
                    GetProductManually(repository, namedArgs, out updates);
                    foreach (var update in updates)
                    {
                        NewVersionNotifyClients(repository, update.Value);
                    }
                    SetProductConfigVersion(repository, updates.FirstOrDefault().Value);
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Expects UserState to be the (version, repository) tuple attached when the download
        /// started. Base handling runs first, then the mode-specific step, and only after that is
        /// the version stored in the server work area's configuration.
        /// </summary>
        protected override void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            base.Client_DownloadFileCompleted(sender, e);

            var tuple = e.UserState as Tuple<string, SetupRepository>;
            var version = tuple.Item1;
            var repository = tuple.Item2;

            HandleDownloadedVersion(repository);
            SetProductConfigVersion(repository, version);
        }

        /// <summary>
        /// DownloadAndInstall announces the download to clients and installs it locally, but skips
        /// the announcement when the repository is the updater's own. DownloadAndNotify announces
        /// it and notifies the user without installing. Other modes do nothing here.
        /// </summary>
        private void HandleDownloadedVersion(SetupRepository repository)
        {
            switch (repository.Mode)
            {
                case SetupRepository.ModeEnum.DownloadAndInstall:
                    if (repository.Classification != ProductClassificationEnum.Updater)
                    {
                        NewVersionNotifyClients(repository);
                    }

                    InstallProductByRepository(repository, null, null);
                    break;

                case SetupRepository.ModeEnum.DownloadAndNotify:
                    NewVersionNotifyClients(repository);
                    NotifyUserNewVersionDownloaded(repository);
                    break;
            }
        }

        /// <summary>
        /// Looks up the active server-side binding for the repository alias and then the local work
        /// area it points to. If either is missing, nothing is written. The repository mode is
        /// stored as a 16-bit number.
        /// </summary>
        private void SetProductConfigVersion(SetupRepository repository, string version)
        {
            var binding = Configuration.WorkAreaBindings.FirstOrDefault(x => x.Active && x.RunsOnServer && x.RepositoryAlias == repository.Alias);
            if (binding == null) return;

            var workArea = WorkAreas.FirstOrDefault(x => x.ID == binding.ClientWorkAreaID);
            if (workArea == null) return;

            ProductsManager.SetConfigProperties(ProductsManager.GetProductByName(workArea.ProductName), workArea, version, Convert.ToInt16(repository.Mode));
        }

        protected override void NewVersionNotifyClients(SetupRepository repository, string version = null, List<WorkAreaBinding> remoteBindings = null)
        {
            base.NewVersionNotifyClients(repository, version, remoteBindings);

            // An empty or null version falls back to the repository's LastVersion. Without
            // explicit bindings, every active client binding for this repository alias is
            // targeted.
            if (string.IsNullOrEmpty(version))
            {
                version = repository.LastVersion;
            }

            if (remoteBindings == null)
            {
                remoteBindings = Configuration.WorkAreaBindings.Where(x => x.Active && !x.RunsOnServer && x.RepositoryAlias == repository.Alias).ToList();
            }

            var remoteWorkAreaIDs = remoteBindings.Select(x => x.ClientWorkAreaID).ToList();

            var message = new HubMessage();
            message.MessageKind = MessageKindEnum.DownloadProduct;
            message.DownloadInfo = BuildMessageDownloadInfo(repository, remoteWorkAreaIDs, version);

            // The message goes out only when the repository has an existing file for that version.
            // Otherwise BuildMessageDownloadInfo returns null and clients are not told.
            if (message.DownloadInfo != null)
            {
                poHubServer.Instance.Send(message);
            }
        }

        protected override void OnInstallationCompleted(RunWorkerCompletedEventArgs e)
        {
            base.OnInstallationCompleted(e);

            // Expects Result to be an InstallationResult. Only installs without logged errors are
            // announced as published.
            var result = e.Result as InstallationResult;
            if (result.Logger.HasErrors()) return;

            PublishedNotifyClients(result.Repository, result.Version);
        }

        /// <summary>
        /// Sends one InstallProduct message covering every active client work area bound to the
        /// repository alias. It is sent even when no such work area exists.
        /// </summary>
        protected override void PublishedNotifyClients(SetupRepository repository, string version)
        {
            var remoteWorkAreaIDs = Configuration.WorkAreaBindings.Where(x => x.Active && !x.RunsOnServer && x.RepositoryAlias == repository.Alias).Select(x => x.ClientWorkAreaID).ToList();

            var message = new HubMessage();
            message.MessageKind = MessageKindEnum.InstallProduct;
            message.InstallationInfo = BuildMessageInstallInfo(remoteWorkAreaIDs, repository.ProductName, version, repository.Classification);

            poHubServer.Instance.Send(message);
        }

        public List<HubRegistration> GetRegistrations()
        {
            try
            {
                // Waits at most 3 seconds. If the task has not completed by then, or has faulted
                // or been cancelled, an empty list is returned while the task may keep running.
                // Exceptions thrown while waiting are logged and also produce an empty list.
                var task = poHubServer.Instance.GetRegistrations();
                task.Wait(3000);
                return task.Status == TaskStatus.RanToCompletion
                    ? task.Result
                    : new List<HubRegistration>();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return new List<HubRegistration>();
            }
        }

        public WorkAreaBindingsList GetWorkAreaBindings()
        {
            return Configuration.WorkAreaBindings;
        }

        public override void RefreshConfiguration()
        {
            base.RefreshConfiguration();
        }

        public override void SendConfigurationToClients(bool specificClient, string machineName)
        {
            // By default every active client-side binding gets its configuration. Naming a
            // specific machine switches to all active bindings on that machine, because this
            // filter does not check RunsOnServer.
            Func<WorkAreaBinding, bool> filter = x => x.Active && !x.RunsOnServer;
            if (specificClient && !string.IsNullOrEmpty(machineName))
            {
                filter = x => x.Active && x.MachineName == machineName;
            }

            var serverWorkAreaBinds = Configuration.WorkAreaBindings.Where(filter).ToList();

            var message = new HubMessage();
            message.MessageKind = MessageKindEnum.Configuration;
            foreach (var binding in serverWorkAreaBinds)
            {
                // A binding whose alias matches no repository still gets an entry, with
                // RepTimeSettings left null.
                var repository = Configuration.Repositories.FirstOrDefault(x => x.Alias == binding.RepositoryAlias);

                message.ServerConfigInfos.Add
                (
                    new ConfigurationInfo
                    {
                        WorkAreaID = binding.ClientWorkAreaID,
                        WorkAreaAlias = binding.ClientWorkAreaAlias,
                        ServerRepositoryAlias = binding.RepositoryAlias,
                        RepTimeSettings = repository?.TimeSettings.ShallowCopy()
                    }
                );
            }

            // All bindings travel in a single Configuration message, sent even when the list is
            // empty.
            poHubServer.Instance.Send(message);
        }

        public void NotifyClientsWorkAreaVersions(List<WorkAreaBinding> bindings)
        {
            // Groups active client bindings by machine. With none, it returns before calling
            // GetRegistrations, which avoids its wait of up to 3 seconds.
            var clientWABindingsByMachine = bindings.Where(x => !x.RunsOnServer && x.Active).GroupBy(x => x.MachineName).ToList();
            if (clientWABindingsByMachine.Count == 0) return;

            var registrations = GetRegistrations();
            foreach (var group in clientWABindingsByMachine)
            {
                var clientWaIDs = group.Select(x => x.ClientWorkAreaID).ToList();
                var registration = registrations.FirstOrDefault(x => x.MachineName == group.Key);
                // Machines without a hub registration are skipped. For the rest, only the work
                // areas reported by the registration that are also bound here are checked.
                if (registration != null)
                {
                    var clientWorkAreas = new WorkAreasCollection(registration.ClientWorkAreas.Where(x => clientWaIDs.Contains(x.ID)).ToList());
                    var messages = CheckRemoteWAProductVersions(group.Key, clientWorkAreas);
                    if (messages.Count > 0)
                    {
                        foreach (var message in messages)
                        {
                            poHubServer.Instance.Send(message);
                            // Messages to the same machine are sent one at a time with a 200 ms
                            // pause between them.
                            Thread.Sleep(200); //wait 0.2 secs to send next request
                        }
                    }
                }
            }
        }

        /// <summary>
        /// For each client work area it follows a chain of lookups: client binding to repository
        /// alias, to repository, to the server-side binding, to the server work area. If any link
        /// is missing the work area is skipped.
        /// </summary>
        public List<HubMessage> CheckRemoteWAProductVersions(string machineName, WorkAreasCollection workAreas)
        {
            var messages = new List<HubMessage>();
            foreach (var workArea in workAreas)
            {
                var repAlias = Configuration.WorkAreaBindings.FirstOrDefault(x => x.Active && !x.RunsOnServer && x.ClientWorkAreaID == workArea.ID)?.RepositoryAlias;
                if (string.IsNullOrEmpty(repAlias)) continue;

                var repository = Configuration.Repositories.FirstOrDefault(x => x.Alias == repAlias);
                if (repository == null) continue;

                var serverWorkAreaBind = Configuration.WorkAreaBindings.FirstOrDefault(x => x.Active && x.RunsOnServer && x.RepositoryAlias == repository.Alias);
                if (serverWorkAreaBind == null) continue;

                var serverWorkArea = Configuration.WorkAreas.FirstOrDefault(x => x.ID == serverWorkAreaBind.ClientWorkAreaID);
                // An update is queued when the products differ or when CompareVersions returns a
                // negative value for the client version against the server version. The
                // DownloadAndInstall message targets that single work area with the server's
                // version.
                if (workArea.ProductName != serverWorkArea.ProductName || Helper.CompareVersions(workArea.Version, serverWorkArea.Version) < 0)
                {
                    var message = new HubMessage();
                    message.MessageKind = MessageKindEnum.DownloadAndInstall;
                    message.DownloadInfo = BuildMessageDownloadInfo(repository, new List<string>() { workArea.ID }, serverWorkArea.Version);

                    if (message.DownloadInfo != null)
                    {
                        messages.Add(message);
                    }
                }
            }

            return messages;
        }

        public void SendDownloadInfo(InstallationInfo installationInfo)
        {
            // Only the first work area ID is used to find the binding, so WorkAreaIDs must hold at
            // least one entry. The message still lists all IDs, and the repository must match both
            // the binding's alias and the requested classification.
            var binding = Configuration.WorkAreaBindings.FirstOrDefault(x => x.ClientWorkAreaID == installationInfo.WorkAreaIDs[0] && x.ProductName == installationInfo.ProductName && x.Active && !x.RunsOnServer);
            if (binding != null && !string.IsNullOrEmpty(binding.RepositoryAlias))
            {
                var message = new HubMessage();
                message.MessageKind = MessageKindEnum.DownloadProduct;
                var repository = Configuration.Repositories.FirstOrDefault(x => x.Alias == binding.RepositoryAlias && x.Classification == installationInfo.ProductClassification);
                message.DownloadInfo = BuildMessageDownloadInfo(repository, new List<string>(installationInfo.WorkAreaIDs), installationInfo.Version);
                if (message.DownloadInfo != null)
                {
                    poHubServer.Instance.Send(message);
                }
            }
        }

        public void SetRegistrationStatus(HubRegistration registration, bool online)
        {
            // Forwards the online or offline state of a hub registration to the client component
            // under the name "RefreshRegistrationStatus".
            _CommComponent.InvokeClientMethod("RefreshRegistrationStatus", registration, online);
        }

        /// <summary>
        /// Answers a client's reported versions with the server's own product name and version for
        /// each bound work area. An entry is added only when a download file exists, and then it
        /// carries both download and install info. The message is sent even when no entries
        /// qualify.
        /// </summary>
        public void SendClientWorkAreasVersionInfos(List<VersionInfo> versionInfos)
        {
            var message = new HubMessage();
            message.MessageKind = MessageKindEnum.ProductVersionInfo;

            var messageVersionInfos = new List<VersionInfo>();
            foreach (var versionInfo in versionInfos)
            {
                var binding = Configuration.WorkAreaBindings.FirstOrDefault(x => x.ClientWorkAreaID == versionInfo.WorkAreaID && x.ProductName == versionInfo.ProductName && x.Active && !x.RunsOnServer);

                if (binding != null)
                {
                    var repository = Configuration.Repositories.FirstOrDefault(x => x.Alias == binding.RepositoryAlias);
                    var workArea = Configuration.GetWorkAreaByRepository(repository);
                    var messageWorkAreaInfo = new VersionInfo
                    {
                        WorkAreaID = versionInfo.WorkAreaID,
                        ProductName = workArea.ProductName,
                        Version = workArea.Version,
                        ProductClassification = repository.Classification
                    };
                    messageWorkAreaInfo.DownloadInfo = BuildMessageDownloadInfo(repository, new List<string>() { versionInfo.WorkAreaID }, workArea.Version);
                    if (messageWorkAreaInfo.DownloadInfo != null)
                    {
                        messageWorkAreaInfo.InstallationInfo = BuildMessageInstallInfo(new List<string>() { versionInfo.WorkAreaID }, workArea.ProductName, workArea.Version, repository.Classification);
                        messageVersionInfos.Add(messageWorkAreaInfo);
                    }
                }
            }

            message.ProductVersionInfos.AddRange(messageVersionInfos);
            poHubServer.Instance.Send(message);
        }

        /// <summary>
        /// Resolves the repository file for the version and returns null if there is no name or no
        /// file on disk. The host is ExternalAddress when set, otherwise IPAddress. DownloadUrl is
        /// "/" plus the last folder of repository.URI plus "/" plus the file name. For example, a
        /// URI of C:\Repo\ProductA and a file named ProductA_2.0.zip give
        /// "/ProductA/ProductA_2.0.zip".
        /// </summary>
        private DownloadInfo BuildMessageDownloadInfo(SetupRepository repository, List<string> remoteWorkAreaIDs, string version)
        {
            DirectoryInfo directory = new DirectoryInfo(repository.URI);

            var fileName = repository.GetFileNameByVersion(version);
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return null;

            var file = new FileInfo(fileName);

            return new DownloadInfo()
            {
                TimeSettings = repository.TimeSettings.ShallowCopy(),
                ConnectionInfo = new FTPConnectionInfo()
                {
                    Host = !string.IsNullOrEmpty(Settings.ExternalAddress) ? Settings.ExternalAddress : Settings.IPAddress,
                    Port = Settings.FileServerPort,
                    SecretKey = UpdaterFileServer.FILESERVERKEY,
                    DownloadUrl = "/" + directory.Name + "/" + file.Name
                },
                WorkAreaIDs = remoteWorkAreaIDs,
                ServerRepAlias = repository.Alias,
                ProductName = repository.ProductName,
                Version = version,
                ProductClassification = repository.Classification
            };
        }

        private DownloadInfo BuildMessageDownloadUpdaterInfo(string version)
        {
            DirectoryInfo directory = new DirectoryInfo(UpdaterConfigFactory.Instance.UpdaterRepositoryRootPath);

            var fileName = GetFileNameByVersion(directory.FullName, version, "Calnenia Updater", ProductClassificationEnum.Updater);
            if (string.IsNullOrEmpty(fileName) || !File.Exists(fileName)) return null;

            var file = new FileInfo(fileName);

            return new DownloadInfo()
            {
                ConnectionInfo = new FTPConnectionInfo()
                {
                    Host = !string.IsNullOrEmpty(Settings.ExternalAddress) ? Settings.ExternalAddress : Settings.IPAddress,
                    Port = Settings.FileServerPort,
                    SecretKey = UpdaterFileServer.FILESERVERKEY,
                    DownloadUrl = "/" + directory.Name + "/" + file.Name
                },
                ProductName = "Calnenia Updater",
                Version = version,
                ProductClassification = ProductClassificationEnum.Updater
            };
        }

        /// <summary>
        /// Builds install info that names the target work areas, product, version and
        /// classification, without any file or connection data.
        /// </summary>
        private InstallationInfo BuildMessageInstallInfo(List<string> remoteWorkAreaIDs, string productName, string version, ProductClassificationEnum classification)
        {
            return new InstallationInfo()
            {
                WorkAreaIDs = remoteWorkAreaIDs,
                ProductName = productName,
                Version = version,
                ProductClassification = classification
            };
        }

        private InstallationInfo BuildMessageInstallUpdaterInfo(string version)
        {
            return new InstallationInfo()
            {
                Version = version,
                ProductClassification = ProductClassificationEnum.Updater
            };
        }
    }
}
