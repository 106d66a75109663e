/*
 * Holds the part of the update engine that does not depend on the mode. Subclasses fill in the
 * empty mode operations, and the base supplies configuration access, the install worker, cloud
 * version checks and downloads, UDP discovery and work area binding. Start calls Init, which
 * builds and wires the BackgroundWorker, so InstallProductByRepository needs Init to have run
 * first. DoInstall runs on the worker thread and reports back to the pipe through progress and
 * completion events. Most changes to Configuration are saved at once through
 * UpdaterConfigFactory.Instance.SaveConfiguration.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.InterprocessComm;
using Calnenia.Updater.Libs.Server;
using FluentFTP;
using Newtonsoft.Json.Linq;

namespace Calnenia.Updater.Libs.Updater
{
    /// <summary>
    /// The half of the update engine that Standalone, Server and Client share: configuration,
    /// install worker, new-version timer, server discovery and lookup, work area bindings,
    /// publishing and installing, and the cloud checks. Notices for the UI go through the pipe.
    /// </summary>
    public abstract class UpdaterBase
    {
        #region Fields

        /// <summary>
        /// Switches passed on every silent install; RunSilentSetup appends the /DIR target after
        /// them.
        /// </summary>
        public const string SETUP_SILENT_ARGS = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART";

        /// <summary>
        /// Guards _InstallationRunning, which DoInstall sets on the worker thread and
        /// OnInstallationCompleted clears.
        /// </summary>
        protected object _Lock = new object();
        /// <summary>
        /// The pipe to the UI. It may be null, so every notice goes through a null-conditional call
        /// and is dropped when there is no pipe.
        /// </summary>
        protected PipeServer _CommComponent;
        protected BackgroundWorker _Worker;
        protected bool _InstallationRunning;
        protected Timer _Timer;
        /// <summary>
        /// Replaced as a whole by SearchForServers and copied by GetAvailableServers; both lock on
        /// the list object itself.
        /// </summary>
        protected List<UpdaterServerAckResponse> _AvailableServers = new List<UpdaterServerAckResponse>();
        /// <summary>
        /// Null until StartUdpListener runs, and null again after StopUdpListener.
        /// </summary>
        private UDPListener _UdpListener;

        #endregion

        #region Properties

        /// <summary>
        /// The engine constructed last; the hub client and hub service call into it.
        /// </summary>
        public static UpdaterBase Instance { get; private set; }

        public UpdaterConfiguration Configuration { get; set; }
        public ProcessesConfiguration ProcessesConfig { get; set; }
        public UpdaterSettings Settings => Configuration.Settings;
        public WorkAreasCollection WorkAreas => Configuration.WorkAreas;

        #endregion

        /// <summary>
        /// Base constructors run first, so Instance points at the new engine before the subclass
        /// constructor body has finished.
        /// </summary>
        protected UpdaterBase()
        {
            Instance = this;
        }

        #region Life Cycle

        /// <summary>
        /// Until this is called, every notice meant for the UI is skipped.
        /// </summary>
        public void SetCommunicationServer(PipeServer commServer)
        {
            _CommComponent = commServer;
        }

        public virtual void Init()
        {
            // Each Init builds a new worker. Progress reporting and cancellation are switched on
            // here, and Stop relies on the cancellation setting.
            _Worker = new BackgroundWorker { WorkerReportsProgress = true, WorkerSupportsCancellation = true };
            // The InstallationResult from DoInstall becomes e.Result, which
            // OnInstallationCompleted reads back.
            _Worker.DoWork += (s, e) => e.Result = DoInstall(e);
            _Worker.ProgressChanged += (s, e) => OnInstallProgressReport(e);
            _Worker.RunWorkerCompleted += (s, e) => OnInstallationCompleted(e);
        }

        public virtual void Start()
        {
            Init();
        }

        public virtual void Stop()
        {
            // Only a busy worker is asked to cancel. Before Init the field is null and nothing
            // happens.
            if (_Worker != null && _Worker.IsBusy)
            {
                _Worker.CancelAsync();
            }
        }

        /// <summary>
        /// Asks the cloud for a new version of every repository once a minute after start, then
        /// every hour. Manual repositories only get versions by hand.
        /// </summary>
        protected void InitTimer()
        {
            // The first check runs after one minute and then once every hour, each on a
            // thread-pool thread.
            _Timer = new Timer(CheckRepositoriesNewVersion, null, TimeSpan.FromMinutes(1), TimeSpan.FromHours(1));
        }

        private void CheckRepositoriesNewVersion(object state)
        {
            // ToList takes a snapshot, so adding or removing repositories during the network calls
            // does not break the loop.
            foreach (var repository in Configuration.Repositories.Where(x => x.Mode != SetupRepository.ModeEnum.Manual).ToList())
            {
                try
                {
                    // Item1 is the newer version and Item2 its download URL. Both are null when
                    // nothing newer exists or the cloud cannot be reached.
                    var result = SingleRepNewVersionExists(repository);
                    if (!string.IsNullOrEmpty(result.Item1))
                    {
                        // Passes the result on under the keys DownloadUrl and Version, the same
                        // keys that ImmediateDownloadFromCloud reads.
                        HandleNewVersion(repository, new Dictionary<string, object> { ["DownloadUrl"] = result.Item2, ["Version"] = result.Item1 });
                    }
                }
                catch (Exception ex)
                {
                    // A failing repository is logged and does not stop the checks for the others.
                    Logger.Error(ex);
                }
            }
        }

        #endregion

        #region Server Discovery

        protected void StartUdpListener(int? port)
        {
            _UdpListener = new UDPListener();
            // Every broadcast that arrives calls OnReceiveBroadcast with the sender's client,
            // endpoint and message.
            _UdpListener.StartListen(port, OnReceiveBroadcast);
        }

        protected void StopUdpListener()
        {
            _UdpListener?.StopListen();
            _UdpListener = null;
        }

        /// <summary>
        /// The base only logs the sender; message may be null.
        /// </summary>
        protected virtual void OnReceiveBroadcast(UdpClient client, IPEndPoint endPoint, UpdaterAckMessage message)
        {
            Logger.Info($"Broadcast from {message?.MachineName} at {endPoint}");
        }

        /// <summary>
        /// Replaces the list of available servers with those that answer a broadcast now. The
        /// first search clears FirstRun.
        /// </summary>
        public void SearchForServers(object state = null)
        {
            // Sends the ack message from Settings.IPAddress and gathers the answers. The list is
            // replaced even when nobody answers, which leaves it empty.
            var servers = UdpBroadcast.BroadcastMessage(Settings.IPAddress, new UpdaterAckMessage());
            lock (_AvailableServers)
            {
                _AvailableServers.Clear();
                _AvailableServers.AddRange(servers);
            }

            // The flag is saved at once, so it stays cleared across restarts.
            if (Settings.FirstRun)
            {
                Settings.FirstRun = false;
                UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
            }
        }

        public List<UpdaterServerAckResponse> GetAvailableServers()
        {
            lock (_AvailableServers)
            {
                // Returns a copy, so callers can enumerate it while a new search replaces the
                // list.
                return _AvailableServers.ToList();
            }
        }

        public string GetServerMachineName(string serverAddr, int? port)
        {
            // Returns null when the server does not answer.
            return InvokeUpdaterService(serverAddr, port, nameof(IUpdaterService.GetServerMachineName));
        }

        /// <summary>
        /// POSTs an empty JSON object to a method of the server's web service and returns the
        /// method's wrapped result, or null when the server does not answer.
        /// </summary>
        private string InvokeUpdaterService(string serverAddr, int? port, string method)
        {
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // The URL is the service base from GetUpdaterServiceUrl, then "/" and the
                    // method name, for example .../GetHubUrl.
                    var answer = client.UploadString(UpdaterServiceSetup.GetUpdaterServiceUrl(serverAddr, port) + "/" + method, "{}");
                    // The value sits under the method name plus Result, for example
                    // GetHubUrlResult; a missing property gives null.
                    return (string)JObject.Parse(answer)[method + "Result"];
                }
            }
            catch (Exception ex)
            {
                // Any failure ends here and yields null: network errors, HTTP status errors and
                // JSON that does not parse.
                Logger.Error(ex, $"{method} at {serverAddr}:{port}");
                return null;
            }
        }

        /// <summary>
        /// Makes this machine a client of the server: its hub URL becomes the active connection and
        /// the mode Client, saved. The caller restarts the engine in the new mode.
        /// </summary>
        public MessageLogger AttachToServer(UpdaterServerAckResponse serverInfo)
        {
            var logger = new MessageLogger();
            // A null serverInfo or address leaves serverAddr null and skips the call, which leads
            // to the no-server error below.
            var serverAddr = serverInfo?.IPAddress?.ToString();
            var hubUrl = serverAddr == null ? null : InvokeUpdaterService(serverAddr, serverInfo.ServicePort, nameof(IUpdaterService.GetHubUrl));
            if (string.IsNullOrEmpty(hubUrl))
            {
                logger.AddError(Resources.sNoServerInfo);
                return logger;
            }

            // Drops any earlier entry for the same address so the server is listed once, then
            // deactivates the others so the new entry is the only active one.
            Configuration.ClientConnections.RemoveAll(x => x.ServerIPAddress == serverAddr);
            Configuration.ClientConnections.ForEach(x => x.Active = false);
            Configuration.ClientConnections.Add(new ClientConnection
            {
                ServerIPAddress = serverAddr,
                ServerMachineName = serverInfo.MachineName,
                HubServerUrl = hubUrl,
                Active = true
            });
            Settings.Mode = UpdaterSettings.UpdaterModeEnum.Client;
            Settings.ApplyDefaultValues();
            // Saved before returning; nothing here restarts the engine.
            UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);

            logger.AddInfo(Resources.sConnected);
            return logger;
        }

        #endregion

        #region Configuration

        /// <summary>
        /// Binds each work area that has no Default binding to the repository of its product, else
        /// gives it an Unknown binding; a found repository replaces an Unknown binding. Saved when
        /// anything changed.
        /// </summary>
        public void TryBindWorkAreas(WorkAreasCollection workAreas, string machineName, string updaterVersion, bool runsOnServer)
        {
            var changed = false;
            foreach (var workArea in workAreas)
            {
                // A binding counts only when it matches both the work area ID and this machine
                // name.
                var bindings = Configuration.WorkAreaBindings.Where(x => x.ClientWorkAreaID == workArea.ID && x.MachineName == machineName).ToList();
                // A work area that already has a Default binding is left alone, and no repository
                // is looked up for it.
                if (bindings.Exists(x => x.Kind == WorkAreaBinding.KindEnum.Default))
                    continue;

                // The product names must match and so must the custom flag: a custom work area
                // binds only to a Custom repository, and any other work area only to a non-Custom
                // one.
                var repository = Configuration.Repositories.FirstOrDefault(x => x.ProductName == workArea.ProductName && (x.Classification == ProductClassificationEnum.Custom) == workArea.IsCustom);
                if (repository != null)
                {
                    // Removes this work area's earlier non-Default bindings, such as an Unknown
                    // one, before the Default binding is added.
                    Configuration.WorkAreaBindings.RemoveAll(bindings.Contains);
                    Configuration.WorkAreaBindings.AddDefaultBinding(repository.Alias, workArea, machineName, runsOnServer, updaterVersion);
                    changed = true;
                }
                else if (bindings.Count == 0)
                {
                    Configuration.WorkAreaBindings.AddUnknownBinding(workArea, machineName, runsOnServer, updaterVersion);
                    changed = true;
                }
            }

            // The whole pass is saved once, and not at all when nothing changed.
            if (changed)
            {
                UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
            }
        }

        public virtual void RefreshConfiguration()
        {
            // Replaces the whole configuration object, so Settings or WorkAreas references taken
            // earlier no longer see later changes.
            Configuration = UpdaterConfigFactory.Instance.GetOrCreateConfiguration();
        }

        /// <summary>
        /// Takes the repositories as saved, each refreshed from its folder.
        /// </summary>
        public void ReloadRepositories()
        {
            // Only the repositories come from the newly loaded configuration; the rest of the
            // configuration in memory, unsaved changes included, is kept.
            Configuration.Repositories = UpdaterConfigFactory.Instance.GetOrCreateConfiguration().Repositories;
        }

        public void RefreshHubRegistration()
        {
            poHubServer.Instance.RefreshRegistration();
        }

        public MessageLogger DeleteRepositoryAndBindings(SetupRepository repository)
        {
            var logger = new MessageLogger();
            // Looked up by alias, because the argument may be a copy that came over the pipe.
            var ownRepository = Configuration.Repositories.FirstOrDefault(x => x.Alias == repository.Alias);
            if (ownRepository == null)
            {
                logger.AddError(Resources.sProductNotFound);
                return logger;
            }

            // The repository and every binding to its alias are removed before the folder is
            // touched, so the configuration changes even when the delete fails.
            Configuration.Repositories.Remove(ownRepository);
            Configuration.WorkAreaBindings.RemoveAll(x => x.RepositoryAlias == ownRepository.Alias);
            try
            {
                if (!string.IsNullOrEmpty(ownRepository.URI) && Directory.Exists(ownRepository.URI))
                {
                    // Deletes the repository folder together with everything in it.
                    Directory.Delete(ownRepository.URI, true);
                }
            }
            catch (Exception ex)
            {
                // A failed delete is reported to the caller, but the configuration without the
                // repository is still saved.
                logger.AddError(ex.Message);
            }

            UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
            return logger;
        }

        public virtual Tuple<bool, MessageLogger> GetConnectionStatus()
        {
            var connected = poHubServer.Instance.Connected;
            // The status text is always an info, never an error, whatever the connection state.
            return new Tuple<bool, MessageLogger>(connected, MessageLogger.Info(connected ? Resources.sConnected : Resources.sDisconnected));
        }

        public virtual void NotifyConnectionStatus(MessageLogger logger)
        {
            // Pushes the current hub connection state along with the given messages to the UI.
            _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.NotifyConnectionStatus), poHubServer.Instance.Connected, logger);
        }

        /// <summary>
        /// Runs a public method of the engine by name, its arguments converted to the parameter
        /// types (they arrive as JSON values); missing arguments take their defaults.
        /// </summary>
        public object InvokeCommand(string command, object[] args)
        {
            // GetMethod with only a name finds public methods only, and it throws
            // AmbiguousMatchException when the name is overloaded.
            var method = GetType().GetMethod(command);
            if (method == null)
                throw new MissingMethodException(GetType().Name, command);

            // Extra arguments are ignored and missing ones take DefaultValue. For example,
            // RunPendingInstallations called with [true] runs with reload true and resetStatus
            // false.
            var values = method.GetParameters()
                .Select((p, i) => args != null && i < args.Length ? Convert.ChangeType(args[i], p.ParameterType) : p.DefaultValue)
                .ToArray();
            // An exception thrown by the invoked method arrives wrapped in
            // TargetInvocationException.
            return method.Invoke(this, values);
        }

        /// <summary>
        /// The engine's own instance of a repository that came in as a copy (over the pipe).
        /// </summary>
        private SetupRepository GetOwnRepository(SetupRepository repository)
        {
            // Falls back to the given copy when no repository has that alias, so callers always
            // get a repository to work with.
            return Configuration.Repositories.FirstOrDefault(x => x.Alias == repository.Alias) ?? repository;
        }

        #endregion

        #region Mode Operations

        /// <summary>
        /// The base does nothing, so a version found by the timer has no effect unless the mode
        /// overrides this.
        /// </summary>
        public virtual void HandleNewVersion(SetupRepository repository, Dictionary<string, object> namedArgs)
        {
        }

        /// <summary>
        /// The base reports that there is nothing to take from the file server.
        /// </summary>
        public virtual bool CheckDownloadFromFileServer(DownloadInfo downloadInfo, bool addPending = false)
        {
            return false;
        }

        public virtual void DownloadFromFileServer(DownloadInfo downloadInfo, bool setPublished = false)
        {
        }

        public virtual void InstallProductByWorkArea(InstallationInfo installationInfo = null)
        {
        }

        public virtual void RunPendingInstallations(bool reload = false, bool resetStatus = false)
        {
        }

        public virtual void SaveServerConfigInfo(List<ConfigurationInfo> serverConfigInfos)
        {
        }

        public virtual void SendConfigurationToClients(bool specificClient, string machineName)
        {
        }

        protected virtual void NewVersionNotifyClients(SetupRepository repository, string version = null, List<WorkAreaBinding> remoteBindings = null)
        {
        }

        protected virtual void PublishedNotifyClients(SetupRepository repository, string version)
        {
        }

        #endregion

        #region Publishing And Installing

        /// <summary>
        /// Copies namedArgs["SourcePaths"] into the repository folder and refreshes the repository.
        /// updates maps each copied file to its version.
        /// </summary>
        public void GetProductManually(SetupRepository repository, Dictionary<string, object> namedArgs, out Dictionary<string, string> updates)
        {
            updates = new Dictionary<string, string>();
            repository = GetOwnRepository(repository);
            // SourcePaths must be a string array; a value of any other type reads as null and
            // fails the check below.
            var sourcePaths = namedArgs.ContainsKey("SourcePaths") ? namedArgs["SourcePaths"] as string[] : null;
            // Every file is checked before anything is copied, so one missing file stops the whole
            // call.
            if (sourcePaths == null || sourcePaths.Length == 0 || !sourcePaths.All(File.Exists))
                throw new FileNotFoundException(Resources.sSourcePathNotExists);

            // Creates the repository folder when needed; a file with the same name already in it
            // is overwritten.
            Directory.CreateDirectory(repository.URI);
            foreach (var sourcePath in sourcePaths)
            {
                var target = Path.Combine(repository.URI, Path.GetFileName(sourcePath));
                File.Copy(sourcePath, target, true);
                // Custom packages carry their version in the file name after the last _v, so
                // Report_v1.2.zip gives 1.2, and a name without _v gives the whole name. Other
                // files use the parsed ProductVersion of the copied file.
                var version = repository.Classification == ProductClassificationEnum.Custom
                    ? Path.GetFileNameWithoutExtension(target).Split(new[] { "_v" }, StringSplitOptions.None).Last()
                    : Helper.ParseVersion(FileVersionInfo.GetVersionInfo(target).ProductVersion).ToString();
                updates[target] = version;
            }

            if (repository.Classification == ProductClassificationEnum.Custom)
            {
                // Custom repositories take the highest copied version as LastVersion, ordered by
                // the values Helper.ParseVersion returns.
                repository.LastVersion = updates.Values.OrderBy(Helper.ParseVersion).Last();
            }
            Configuration.RefreshRepository(repository);
            UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
        }

        /// <summary>
        /// Installs the repository's file (the given one, the one of the given version, or its
        /// last) into the work area bound to it, on the install worker.
        /// </summary>
        public void InstallProductByRepository(SetupRepository repository, string specificFile = null, string version = null)
        {
            // A request that arrives while the worker is busy is dropped with a warning, not
            // queued.
            if (_Worker.IsBusy)
            {
                Logger.Warning($"Installation of {repository.Alias} skipped: another installation is running");
                return;
            }

            // DoInstall reads these three keys; File and Version may be null.
            _Worker.RunWorkerAsync(new Dictionary<string, object>
            {
                ["Repository"] = GetOwnRepository(repository),
                ["File"] = specificFile,
                ["Version"] = version
            });
        }

        protected virtual InstallationResult DoInstall(DoWorkEventArgs e)
        {
            var logger = new MessageLogger();
            var args = (Dictionary<string, object>)e.Argument;
            var repository = (SetupRepository)args["Repository"];
            var version = args["Version"] as string;
            var result = new InstallationResult { Logger = logger, Repository = repository, Version = version };
            try
            {
                var workArea = Configuration.GetWorkAreaByRepository(repository);
                if (workArea == null)
                {
                    logger.AddError(Resources.sNoWorkArea);
                    return result;
                }

                // An explicit file wins. Otherwise the file of the requested version is used, or
                // the repository's last version file when no version was asked for.
                var file = args["File"] as string ?? (string.IsNullOrEmpty(version) ? repository.GetLastVersionFilePath() : repository.GetFileNameByVersion(version));
                if (string.IsNullOrEmpty(file) || !File.Exists(file))
                {
                    logger.AddError(Resources.sFileNotExists);
                    return result;
                }

                // A non-Custom product with no requested version takes its version from the setup
                // file; a Custom one falls back to LastVersion on the next line.
                if (repository.Classification != ProductClassificationEnum.Custom)
                {
                    version = version ?? Helper.ParseVersion(FileVersionInfo.GetVersionInfo(file).ProductVersion).ToString();
                }
                result.Version = version = version ?? repository.LastVersion;
                // A result below zero stops the install; an equal version goes ahead and installs
                // again.
                if (Helper.CompareVersions(version, workArea.Version) < 0)
                {
                    logger.AddError(Resources.sFileVerionLower);
                    return result;
                }

                // The flag is set only after every check has passed, so a refused install never
                // marks the engine as busy.
                lock (_Lock)
                {
                    _InstallationRunning = true;
                }
                _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.NotifyBeginInstall), workArea.Alias, repository.ProductName);
                var progress = new Dictionary<string, object> { ["ProductName"] = repository.ProductName, ["WorkAreaURI"] = workArea.URI };
                // Progress is reported only at 10 and 100 percent, each time with the same product
                // name and folder.
                _Worker.ReportProgress(10, progress);

                if (repository.Classification == ProductClassificationEnum.Custom)
                {
                    // For a custom package, looks for the standard work area of the same product
                    // whose folder is this work area's path above its Apps folder. Paths are
                    // compared ignoring case and trailing separators.
                    var basePath = NormalizePath(GetBaseInstallationPath(workArea.URI, "Apps"));
                    var originalWa = WorkAreas.FirstOrDefault(x => x.ProductName == repository.ProductName && !x.IsCustom && string.Compare(NormalizePath(x.URI), basePath, StringComparison.OrdinalIgnoreCase) == 0);
                    // originalWa is null when there is no such work area; both hooks receive it
                    // anyway.
                    BeforeRunCustomInstallation(repository, originalWa);
                    ExtractToWorkArea(file, workArea.URI);
                    AfterRunCustomInstallation(repository, originalWa);
                }
                else
                {
                    // The setup's messages are merged in, so a failed setup leaves the work area
                    // version unchanged below.
                    logger.Merge(RunSilentSetup(file, workArea.URI));
                }

                if (!logger.HasErrors())
                {
                    // Only a run without errors records the new version and product name, and that
                    // call saves the configuration.
                    UpdateWorkAreaVersion(workArea, repository.ProductName, version);
                }
                _Worker.ReportProgress(100, progress);
            }
            catch (Exception ex)
            {
                // Any exception is logged and is also returned to the UI as an error in the
                // result.
                Logger.Error(ex);
                logger.AddError(ex.Message);
            }

            return result;
        }

        protected virtual void OnInstallProgressReport(ProgressChangedEventArgs e)
        {
            var progressInfo = e.UserState as Dictionary<string, object>;
            // When there is no user state, Convert.ToString turns the null values into empty
            // strings.
            _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.ReportInstallationProgress), e.ProgressPercentage, Convert.ToString(progressInfo?["ProductName"]), Convert.ToString(progressInfo?["WorkAreaURI"]));
        }

        protected virtual void OnInstallationCompleted(RunWorkerCompletedEventArgs e)
        {
            // Cleared first, even for a cancelled run.
            lock (_Lock)
            {
                _InstallationRunning = false;
            }

            // A cancelled run sends nothing to the UI.
            if (e.Cancelled)
                return;

            _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.ShowLoggerMessages), (e.Result as InstallationResult)?.Logger);
        }

        /// <summary>
        /// Runs the setup silently into the target folder and waits for it to end.
        /// </summary>
        public MessageLogger RunSilentSetup(string setupFile, string targetDir)
        {
            var logger = new MessageLogger();
            try
            {
                // For target C:\Prod the arguments are the silent switches followed by
                // /DIR="C:\Prod"; the quotes keep paths with spaces together.
                var startInfo = new ProcessStartInfo(setupFile, $"{SETUP_SILENT_ARGS} /DIR=\"{targetDir}\"") { UseShellExecute = false, CreateNoWindow = true };
                using (var process = Process.Start(startInfo))
                {
                    // Blocks the calling thread until setup exits; when called from DoInstall this
                    // is the install worker.
                    process.WaitForExit();
                    // Only exit code 0 counts as success.
                    if (process.ExitCode == 0)
                        logger.AddInfo(Resources.sInstallSuccess);
                    else
                        logger.AddError(Resources.sInstallError);
                }
            }
            catch (Exception ex)
            {
                // A setup that cannot be started reports the same error as one that fails; the
                // exception itself goes only to the log.
                Logger.Error(ex);
                logger.AddError(Resources.sInstallError);
            }

            return logger;
        }

        /// <summary>
        /// Extracts every entry of the archive into the folder, overwriting existing files.
        /// </summary>
        public void ExtractToWorkArea(string zipFile, string targetDir)
        {
            using (var archive = ZipFile.OpenRead(zipFile))
            {
                foreach (var entry in archive.Entries)
                {
                    // Each entry keeps its folder path relative to the target folder.
                    var target = Path.Combine(targetDir, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    // Entries with an empty Name are folder entries, so only their directory is
                    // created.
                    if (!string.IsNullOrEmpty(entry.Name))
                    {
                        entry.ExtractToFile(target, true);
                    }
                }
            }
        }

        /// <summary>
        /// The folder that holds the given folder name in the path (C:\Prod\Apps\X gives C:\Prod);
        /// the path itself when it has no such folder.
        /// </summary>
        protected string GetBaseInstallationPath(string uri, string folderName)
        {
            // Walks up from the path itself, so the deepest matching folder wins. The root is
            // never tested because its Parent is null.
            for (var dir = new DirectoryInfo(uri); dir?.Parent != null; dir = dir.Parent)
            {
                if (string.Equals(dir.Name, folderName, StringComparison.OrdinalIgnoreCase))
                    return dir.Parent.FullName;
            }

            return uri;
        }

        protected string NormalizePath(string path)
        {
            // GetFullPath resolves relative parts, and trimming the trailing separators makes
            // C:\Prod\ equal C:\Prod.
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        protected virtual void BeforeRunCustomInstallation(SetupRepository repository, WorkArea originalWorkArea)
        {
            Logger.Info($"Custom installation of {repository?.Alias} for {originalWorkArea?.URI} started");
        }

        protected virtual void AfterRunCustomInstallation(SetupRepository repository, WorkArea originalWorkArea)
        {
            Logger.Info($"Custom installation of {repository?.Alias} for {originalWorkArea?.URI} completed");
        }

        public void UpdateWorkAreaVersion(WorkArea workArea, string productName, string version)
        {
            // The version is always overwritten; an empty productName keeps the old product name.
            workArea.Version = version;
            if (!string.IsNullOrEmpty(productName))
            {
                workArea.ProductName = productName;
            }
            UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
        }

        /// <summary>
        /// As SetupRepository.GetFileNameByVersion, for a repository folder.
        /// </summary>
        protected string GetFileNameByVersion(string path, string version, string productName, ProductClassificationEnum classification)
        {
            // Only the last folder name is passed on, not the full path.
            return SetupRepository.GetFileNameByVersion(new DirectoryInfo(path).Name, version, productName, classification);
        }

        protected FtpClient CreateFtpClient(FTPConnectionInfo connectionInfo)
        {
            // Uses port 21 when none is configured. The client is connected before it is returned
            // and must be disposed by the caller.
            var client = new FtpClient(connectionInfo.Host, "updater", connectionInfo.SecretKey, connectionInfo.Port ?? 21);
            client.Connect();
            return client;
        }

        #endregion

        #region Cloud

        public Tuple<string, string, MessageLogger> SingleRepNewVersionExists(SetupRepository repository)
        {
            // Updater repositories are checked under the updater licence key, and all other
            // repositories under their own key.
            var key = repository.Classification == ProductClassificationEnum.Updater ? UpdaterConfigFactory.UPDATER_LICENSEKEY : repository.LicenseKey;
            return AskCloudForNewVersion(repository.ProductName, key, repository.LastVersion);
        }

        public Tuple<string, string, MessageLogger> CheckForNewUpdaterVersion()
        {
            // The running updater's version is that of the work area whose Origin is Self; when
            // there is none, the current version is null.
            var self = WorkAreas.FirstOrDefault(x => x.Origin == WorkArea.OriginEnum.Self);
            return AskCloudForNewVersion(UpdaterConfigFactory.UPDATER_PRODUCT, UpdaterConfigFactory.UPDATER_LICENSEKEY, self?.Version);
        }

        /// <summary>
        /// Asks the cloud service for the newest version of the product under its licence key.
        /// Returns version and download URL when it is newer than the current one.
        /// </summary>
        private Tuple<string, string, MessageLogger> AskCloudForNewVersion(string productName, string licenseKey, string currentVersion)
        {
            var logger = new MessageLogger();
            // Without a cloud URL no request is made.
            if (string.IsNullOrEmpty(Settings.CloudServerUrl))
            {
                logger.AddError(Resources.sNoServerInfo);
                return new Tuple<string, string, MessageLogger>(null, null, logger);
            }

            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    var request = new JObject { ["ProductName"] = productName, ["LicenseKey"] = licenseKey, ["Version"] = currentVersion };
                    // Posts ProductName, LicenseKey and Version as JSON to CheckVersion under the
                    // cloud URL, with any trailing slash removed first.
                    var answer = JObject.Parse(client.UploadString(Settings.CloudServerUrl.TrimEnd('/') + "/CheckVersion", request.ToString()));
                    var version = (string)answer["Version"];
                    // Only a strictly newer version is returned; an equal or older one logs that
                    // the repository is up to date.
                    if (Helper.CompareVersions(version, currentVersion) > 0)
                        return new Tuple<string, string, MessageLogger>(version, (string)answer["DownloadUrl"], logger);

                    logger.AddInfo(Resources.sRepUpToDate);
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden || (ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
            {
                logger.AddError(Resources.sNoUpdatesAllowed);
            }
            catch (Exception ex)
            {
                // Every other failure, including bad JSON, is logged in full and reported as no
                // server information.
                Logger.Error(ex);
                logger.AddError(Resources.sNoServerInfo);
            }

            return new Tuple<string, string, MessageLogger>(null, null, logger);
        }

        /// <summary>
        /// Downloads the file at url into the repository folder; Client_DownloadFileCompleted gets
        /// the version and repository as user state. notifyUser reports begin and progress to the UI.
        /// </summary>
        public void DownloadFromCloud(SetupRepository repository, string url, string version, bool notifyUser)
        {
            // The client is not disposed here; Client_DownloadFileCompleted disposes it when the
            // download ends.
            var client = new WebClient();
            client.DownloadFileCompleted += Client_DownloadFileCompleted;
            if (notifyUser)
            {
                _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.NotifyBeginDownload), repository.Alias, repository.ProductName);
                // Every progress event is forwarded to the UI with its percentage and the product
                // name.
                client.DownloadProgressChanged += (s, e) => _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.ReportDownloadProgress), e.ProgressPercentage, repository.ProductName);
            }

            Directory.CreateDirectory(repository.URI);
            var uri = new Uri(url);
            // The file is saved under the last segment of the URL path, so .../files/Setup.exe?x=1
            // is saved as Setup.exe. The tuple is the user state that comes back on completion.
            client.DownloadFileAsync(uri, Path.Combine(repository.URI, Path.GetFileName(uri.LocalPath)), new Tuple<string, SetupRepository>(version, repository));
        }

        protected virtual void Client_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            (sender as WebClient)?.Dispose();
            // The repository comes from the user state that DownloadFromCloud set.
            var repository = (e.UserState as Tuple<string, SetupRepository>)?.Item2;
            // A failed or cancelled download is only logged; the repository is still refreshed and
            // saved.
            if (e.Error != null)
            {
                Logger.Error(e.Error);
            }
            if (repository != null)
            {
                Configuration.RefreshRepository(repository);
                UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
            }
        }

        public void ImmediateDownloadFromCloud(SetupRepository repository, Dictionary<string, object> namedArgs)
        {
            repository = GetOwnRepository(repository);
            // A missing key throws KeyNotFoundException; null values become empty strings.
            DownloadFromCloud(repository, Convert.ToString(namedArgs["DownloadUrl"]), Convert.ToString(namedArgs["Version"]), true);
        }

        public void ImmediateSelfUpdate(string url, string version)
        {
            // Throws InvalidOperationException when no repository has the Updater classification.
            DownloadFromCloud(Configuration.Repositories.First(x => x.Classification == ProductClassificationEnum.Updater), url, version, true);
        }

        public void NotifyUserNewVersionExists(SetupRepository repository, Dictionary<string, object> namedArgs)
        {
            _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.NotifyNewVersionExists), repository.Alias, repository.ProductName);
        }

        public void NotifyUserNewVersionDownloaded(SetupRepository repository)
        {
            _CommComponent?.InvokeClientMethod(nameof(ICommunicationService.NotifyNewVersionDownloaded), repository.Alias, repository.ProductName);
        }

        #endregion
    }
}
