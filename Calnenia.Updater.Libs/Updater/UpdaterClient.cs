/*
 * Keeps a client's products current: it connects to the hub server, collects pending setup
 * downloads and installations, fetches setup files over FTP and installs them in a background
 * worker. DownloadImmediately asks the hub for download information. CheckDownloadFromFileServer
 * either starts DownloadFromFileServer now or queues the download until the repository's time
 * window or a periodic timer allows it. Each finished transfer calls RunPendingInstallations, and
 * through InstallProductByWorkArea that starts the worker, whose DoInstall drains the in-memory
 * queue. The in-memory bags and the persisted ProcessesConfig lists hold the same
 * PendingInstallation objects. Changes to the persisted lists are guarded by _Lock and saved with
 * SaveProcessConfig.
 */
using Microsoft.AspNet.SignalR.Client;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using FluentFTP;
using FluentFTP.Client.BaseClient;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;
using Newtonsoft.Json.Linq;

namespace Calnenia.Updater.Libs.Updater
{
    /// <summary>
    /// Client side of the updater; the connection, download and install flows below share the
    /// queues and flags declared here.
    /// </summary>
    public class UpdaterClient : UpdaterBase
    {
    
        /// <summary>
        /// Fires CheckPendingDownloads first after 7 seconds and then every 5 minutes; Stop
        /// disposes it.
        /// </summary>
        private Timer _DownloadTimer;
        /// <summary>
        /// Work queue drained by DoInstall. It is refilled from
        /// ProcessesConfig.ClientPendingInstallations on reload and replaced wholesale in
        /// InstallProductByWorkArea, holding the same object references as the persisted list, so
        /// status changes made through either are seen by both.
        /// </summary>
        private ConcurrentBag<PendingInstallation> _PendingInstallations = new ConcurrentBag<PendingInstallation>();
        /// <summary>
        /// Downloads waiting for their repository's time window or for the FTP slot; seeded at
        /// start from the persisted PendingDownloads and retried by the timer.
        /// </summary>
        private ConcurrentBag<DownloadInfo> _PendingDownloads = new ConcurrentBag<DownloadInfo>();
        /// <summary>
        /// True while CheckPendingDownloads drains and refills _PendingDownloads;
        /// AddPendingDownload polls until it clears before adding, so new entries are not mixed
        /// into a drain in progress.
        /// </summary>
        private bool _CheckingPendingDownloads = false;
        /// <summary>
        /// Count of FTP transfers in progress, changed only with Interlocked; new downloads are
        /// skipped while it equals 1.
        /// </summary>
        public volatile int FtpClientWorking;

        /// <summary>
        /// Blocks the caller for about three seconds: the hub connection runs on its own thread,
        /// and the two-second pause gives it a head start before pending downloads are loaded and
        /// the timer is armed.
        /// </summary>
        public override void Start()
        {
            base.Start();


            ConnectToHubServer();

            Thread.Sleep(2000);
            InitPendingDownloads();
            InitDownloadTimer();

            // wait worker start
            Thread.Sleep(1000);
          
        }

        public override void Stop()
        {
            // The timer is disposed first so no new download checks start; download threads and
            // the worker already running are not stopped here.
            _DownloadTimer?.Dispose();
            poHubServer.Instance.Disconnect();
        }

        public void TestWebService()
        {
        }

        private void ConnectToHubServer()
        {
            // Tries to connect once. On failure it logs, tells clients the status is false and
            // tries a second time, whose result is not checked or reported.
            Thread t = new Thread((args) =>
            {

                MessageLogger logger = new MessageLogger();

                // When there is no active connection the null-conditional passes a null URL to
                // Connect.
                bool connected = poHubServer.Instance.Connect(Configuration.GetActiveConnection()?.HubServerUrl);
                if (!connected)
                {
                    logger.AddError(Resources.sCouldNotConnectServer);
                    Logger.Error(Resources.sCouldNotConnectServer);
                    _CommComponent?.InvokeClientMethod("NotifyConnectionStatus", connected, logger);
                    poHubServer.Instance.Connect(Configuration.GetActiveConnection()?.HubServerUrl);
                }                
            });

            t.Start();
            
  
        }

        public void InitDownloadTimer()
        {
            _DownloadTimer = new Timer(CheckPendingDownloads, null, TimeSpan.FromSeconds(7), TimeSpan.FromMinutes(5));
        }

        private void InitPendingDownloads()
        {
            // Each persisted PendingDownload stores its full DownloadInfo as a base64 string in
            // DownloadReference, written by AddPendingDownload and decoded back here.
            foreach (var pDownload in ProcessesConfig.PendingDownloads)
            {
                _PendingDownloads.Add(Helper.ConvertFromBase64Str<DownloadInfo>(pDownload.DownloadReference));
            }
        }

        /// <summary>
        /// Older pending versions are always pruned and the worker is always started if idle. Only
        /// with reload is the in-memory queue rebuilt from the persisted list, statuses optionally
        /// reset and missing files requested.
        /// </summary>
        public override void RunPendingInstallations(bool reload = false, bool resetStatus = false)
        {
            ClearOlderPending();

            if (reload)
            {
                // if is not installing, then worker would not report progress and will not know that something changed
                // so, cancel the worker and restart it
                if (!_InstallationRunning)
                {
                    // Busy-waits in 100 ms steps, so the caller blocks until DoInstall has
                    // returned before the queue is replaced.
                    if (_Worker.IsBusy && !_Worker.CancellationPending)
                    {
                        _Worker.CancelAsync();
                        while (_Worker.IsBusy)
                        {
                            Thread.Sleep(100);
                        }
                    }
                }

                // refresh pending installations
                var pendings = ProcessesConfig.ClientPendingInstallations.ToList();
                // The queue is emptied and refilled with the same persisted objects, so entries
                // already taken by the worker come back.
                ClearPendingInstallations();
                foreach (var p in pendings)
                {
                    _PendingInstallations.Add(p);
                }

                if (resetStatus)
                {
                    // verify download status, because a PendingInstallation can be in Downloaded status and the file can't exists anymore
                    ResetDownloadStatus();
                }

                //Check if there's anyone that wasn't downloaded
                foreach (var p in ProcessesConfig.ClientPendingInstallations.ToList().Where(x => x.DownloadStatus != PendingInstallation.DownloadStatusEnum.Downloaded).ToList())
                {
                    // DownloadImmediately ignores entries already in WaitToDownload or
                    // Downloading, so only NotDownloaded and DownloadError entries cause a new
                    // request to the hub.
                    DownloadImmediately(p);
                }
            }

            // run worker
            InstallProductByWorkArea();
        }

        /// <summary>
        /// Drains with TryTake until the bag reports empty; anything another thread adds during the
        /// loop is removed as well.
        /// </summary>
        private void ClearPendingInstallations()
        {
            while (!_PendingInstallations.IsEmpty)
            {
                PendingInstallation pi;
                _PendingInstallations.TryTake(out pi);
            }
        }

        /// <summary>
        /// The flag in the tuple is read from Connected, and the logger carries either an error or
        /// an info message to match it.
        /// </summary>
        public override Tuple<bool, MessageLogger> GetConnectionStatus()
        {
            MessageLogger logger = new MessageLogger();
            if (!poHubServer.Instance.Connected)
            {
                logger.AddError(Resources.sCouldNotConnectServer);
            }
            else
            {
                logger.AddInfo(Resources.sConnected);
            }

            return new Tuple<bool, MessageLogger>(poHubServer.Instance.Connected, logger);
        }

        public override void NotifyConnectionStatus(MessageLogger logger)
        {
            // Uses HubClientStatus compared with Connected as the flag sent to clients, together
            // with the caller's logger.
            _CommComponent.InvokeClientMethod("NotifyConnectionStatus", poHubServer.Instance.HubClientStatus==HubClientStatus.Connected, logger);
        }

        /// <summary>
        /// With installation info, the persisted entries that match the work areas and version are
        /// marked published and queued, and any missing entries are created first. Without it, only
        /// the filtering and worker start below run. The queue is then reduced to the newest
        /// published version per product and work area, saved, and the worker is started if idle.
        /// </summary>
        public override void InstallProductByWorkArea(InstallationInfo installationInfo = null)
        {
            // refresh pending installations
            if (installationInfo!=null && installationInfo.WorkAreaIDs!=null)
            {
                // Matches entries whose work area is in the list and whose version equals the
                // requested one under CompareVersions.
                var pis = ProcessesConfig.ClientPendingInstallations.Where(x => installationInfo.WorkAreaIDs.Contains(x.WorkAreaID) && Helper.CompareVersions(x.Version, installationInfo.Version) == 0).ToList();
                // New entries are created only when nothing matches at all. For WorkAreaIDs {A, B}
                // with an existing entry for A at that version, pis has one item and no entry is
                // created for B.
                if (pis.Count == 0)
                {
                    //if there's no pending installations that has the work area and version specified, we have to create one
                    foreach(string workAreaID in installationInfo.WorkAreaIDs)
                    {
                        string workAreaAlias = Configuration.WorkAreas.FirstOrDefault(x => x.ID == workAreaID)?.Alias;

                        // A non-empty path means the setup is already in the local repository, so
                        // the entry starts as Downloaded. Otherwise it starts as NotDownloaded,
                        // and DoInstall will request it.
                        var setupFilePath = SetupRepository.GetFileNameByVersion(workAreaAlias, installationInfo.Version, installationInfo.ProductName, installationInfo.ProductClassification);

                        PendingInstallation newInstallation = new PendingInstallation
                        {
                            WorkAreaID = workAreaID,
                            Published = true,
                            WorkAreaAlias = workAreaAlias,
                            ProductName = installationInfo.ProductName,
                            Version = installationInfo.Version,
                            ProductClassification = installationInfo.ProductClassification,
                            FileURL = setupFilePath,
                            DownloadStatus = !string.IsNullOrEmpty(setupFilePath) ? PendingInstallation.DownloadStatusEnum.Downloaded : PendingInstallation.DownloadStatusEnum.NotDownloaded
                        };
                        // The persisted list is also changed by download threads and
                        // ClearOlderPending, so additions go through the same lock.
                        lock (_Lock)
                        {
                            ProcessesConfig.ClientPendingInstallations.Add(newInstallation);
                        }
                        pis.Add(newInstallation);
                    }
                }

                foreach (var installation in pis)
                {
                    installation.Published = true;
                    // An entry is not queued twice for the same work area and parsed version, even
                    // though this comparison uses ParseVersion while the selection above uses
                    // CompareVersions.
                    if (_PendingInstallations.ToList().FirstOrDefault(x => x.WorkAreaID == installation.WorkAreaID && Helper.ParseVersion(x.Version).CompareTo(Helper.ParseVersion(installationInfo.Version)) == 0) == null)
                    {
                        _PendingInstallations.Add(installation);
                    }
                  
                }

                // if there's a pending installation for a newer version, should not install
                ClearOlderPending();
            }

            // The filtering works on a snapshot list and then replaces the bag, because entries
            // cannot be removed from a ConcurrentBag by condition.
            var piListToInstall = _PendingInstallations.ToList();

            // group by product to validate if there's a lower version
            foreach (var group in piListToInstall.Where(x=>x.Published).GroupBy(x => new { x.ProductName, x.WorkAreaID }).ToList())
			{
                // select unique versions ordered desc
                var versions = group.Select(x => Helper.ParseVersion(x.Version)).Distinct().ToList();
                // Example: versions 1.2, 2.0 and 1.3 sort to 1.2, 1.3, 2.0. After removing the
                // maximum 2.0, every entry of that product and work area at 1.2 or 1.3 is removed
                // from the snapshot, whether it is published or not.
                versions.Sort();
                if (versions.Count > 1)
                {
                    versions.Remove(versions.Max());
                    // deleteVers is a lazy query, evaluated again for each entry the predicate
                    // checks; versions are compared through their parsed string form.
                    var deleteVers = versions.Select(x => x.ToString());
                    piListToInstall.RemoveAll(x => x.WorkAreaID == group.Key.WorkAreaID && x.ProductName == group.Key.ProductName && deleteVers.Contains(Helper.ParseVersion(x.Version).ToString()));
                }
            }

            // DoInstall reads this field on every loop pass, so a running worker picks up the new
            // bag without a restart.
            _PendingInstallations = new ConcurrentBag<PendingInstallation>(piListToInstall);
            UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);

            
            // A busy worker is left alone, since it keeps taking items until the queue is empty.
            if (!_Worker.IsBusy)
            {
                _Worker.WorkerReportsProgress = true;
                _Worker.RunWorkerAsync(new Dictionary<string, object>());
            }


        }

        /// <summary>
        /// Within each work area, every entry below the highest published version is removed,
        /// published or not. For entries 1.0 (published), 1.1 (unpublished) and 2.0 (published),
        /// 1.0 and 1.1 go. Unpublished entries newer than the maximum stay.
        /// </summary>
        private void ClearOlderPending()
        {			
			// this fix is for if during a installation, the updater receives another installation notification with a bigger version
			// so, clear all the lower versions not applied yet

            lock (_Lock)
            {
                // group by work area
                foreach (var group in ProcessesConfig.ClientPendingInstallations.GroupBy(x => x.WorkAreaID).ToList())
                {
                    // find the highest version published
                    var maxPublished = group.Where(x => x.Published).Select(x => Helper.ParseVersion(x.Version)).Max();

                    // remove lower versions pending
                    ProcessesConfig.ClientPendingInstallations.RemoveAll(x => x.WorkAreaID == group.Key && Helper.ParseVersion(x.Version).CompareTo(maxPublished) <0);
                }
                // Saved inside the lock so the file reflects the list as pruned.
                UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
            }
		}

        /// <summary>
        /// Runs on the worker thread and takes one queued entry per pass until the queue is empty.
        /// Entries not yet downloaded are requested if needed and put back after a one-second
        /// pause, so the loop polls until their files arrive or the worker is cancelled.
        /// Unpublished entries, unknown work areas and versions lower than the installed one are
        /// dropped from the queue. Messages from all installations in this run collect in one
        /// logger, which is returned as the result.
        /// </summary>
        protected override InstallationResult DoInstall(DoWorkEventArgs e)
        {
            MessageLogger logger = new MessageLogger();
            int progress = 0;
            
            // Only marks the result as cancelled; the loop's own check returns as soon as it runs,
            // and with an empty queue the method falls through to the final return.
            if (_Worker.CancellationPending)
            {
                e.Cancel = true;
            }
            while (!_PendingInstallations.IsEmpty)
            {
                try
                {
                    if (_Worker.CancellationPending)
                    {                        
                        e.Cancel = true;
                        return new InstallationResult { Logger = logger };
                    }

                    PendingInstallation installation = null;
                    if (_PendingInstallations.TryTake(out installation))
                    {
                        // Dropped only from the in-memory queue; the entry stays in the persisted
                        // list and comes back on the next reload.
                        if (!installation.Published)
                        {
                            continue;
                        }

                        if (installation.Published && installation.DownloadStatus != PendingInstallation.DownloadStatusEnum.Downloaded)
                        {
                            // A request is sent only when there is no file path or the last
                            // transfer failed, and no request or transfer is already in flight.
                            if ((string.IsNullOrEmpty(installation.FileURL) || installation.DownloadStatus == PendingInstallation.DownloadStatusEnum.DownloadError) &&
                                installation.DownloadStatus != PendingInstallation.DownloadStatusEnum.Downloaded &&
                                installation.DownloadStatus != PendingInstallation.DownloadStatusEnum.Downloading && 
                                installation.DownloadStatus != PendingInstallation.DownloadStatusEnum.WaitToDownload)
                            {
                                DownloadImmediately(installation);
                            }

                            // Paces the polling: with only undownloaded entries in the queue, the
                            // loop cycles about once per second.
                            Thread.Sleep(1000);

                            if (_Worker.CancellationPending)
                            {
                                
                                e.Cancel = true;
                                return new InstallationResult { Logger = logger };
                            }

                            // The entry goes back into the queue so a later pass installs it once
                            // its status becomes Downloaded.
                            _PendingInstallations.Add(installation);
                            continue;
                        }

                        // The entry is skipped when no work area has its ID, for example after the
                        // work area was removed.
                        WorkArea workArea = WorkAreas.FirstOrDefault(x => x.ID == installation.WorkAreaID);
                        if(workArea == null)
                        {
                            continue;
                        }

                        // For a setup at 1.4 and a work area at 1.5, CompareTo is negative, so an
                        // error is logged and nothing is installed; equal versions go ahead and
                        // reinstall.
                        if (Helper.ParseVersion(installation.Version).CompareTo(Helper.ParseVersion(workArea.Version)) < 0)
                        {
                            logger.AddError(string.Format(Resources.sSetupVersionLower, installation.ProductName));
                            Logger.Error(string.Format(Resources.sSetupVersionLower, installation.ProductName));
                            continue;
                        }

                        _CommComponent.InvokeClientMethod("NotifyBeginInstall", installation.WorkAreaAlias, installation.ProductName);

                        lock (_Lock)
                        {
                            // RunPendingInstallations reads this flag on reload to decide whether
                            // the idle worker must be cancelled and restarted.
                            _InstallationRunning = true;
                        }

                        if (workArea == null)
                        {
                            return new InstallationResult { Logger = logger };
                        }


                        // Progress steps: Custom goes 10, 40, 70, 100 and Product goes 10 then
                        // 100.
                        progress = 10;
                        _Worker.ReportProgress(progress, new Dictionary<string, object>
                        {
                            ["ProductName"] = installation.ProductName,
                            ["WorkAreaURI"] = workArea.URI
                        });
                            
                        if ((installation.ProductClassification == ProductClassificationEnum.Custom || installation.ProductClassification == ProductClassificationEnum.Product))
                        {

                            Logger.Info($"Installation started: {installation.ProductName}, {installation.Version} for Work Area {installation.WorkAreaAlias}");


                            //Extract the components archive to the work area
                            if (installation.ProductClassification == ProductClassificationEnum.Custom )
                            {

                                // The repository is found by the work area alias, and its
                                // ProductName selects the original work area below.
                                SetupRepository repository = this.Configuration.Repositories.FirstOrDefault(x => x.Alias == workArea.Alias);

                                var basePath = GetBaseInstallationPath(workArea.URI, "Apps");
                                // The original work area is the non-custom one of the same product
                                // whose full path, normalized and compared case-insensitively,
                                // equals the Apps base path derived from this work area's URI; it
                                // can be null.
                                WorkArea originalWa = this.Configuration.WorkAreas.FirstOrDefault(x => x.ProductName == repository.ProductName && !x.IsCustom && String.Compare(NormalizePath(new DirectoryInfo(x.URI).FullName), NormalizePath(new DirectoryInfo(basePath).FullName), StringComparison.OrdinalIgnoreCase) == 0);

                                BeforeRunCustomInstallation(repository, originalWa);

                                progress += 30;

                                _Worker.ReportProgress(progress, new Dictionary<string, object>
                                {
                                    ["ProductName"] = installation.ProductName,
                                    ["WorkAreaURI"] = workArea.URI
                                });

                                Logger.Info($"Extracting dlls: {installation.ProductName}, {installation.Version} for Work Area {installation.WorkAreaAlias}");

                                // The downloaded archive is extracted straight into the work
                                // area's directory, between the before and after hooks.
                                this.ExtractToWorkArea(installation.FileURL, workArea.URI);

                                Logger.Info($"Extracting dlls completed: {installation.ProductName}, {installation.Version} for Work Area {installation.WorkAreaAlias}");

                                progress += 30;
                                _Worker.ReportProgress(progress, new Dictionary<string, object>
                                {
                                    ["ProductName"] = installation.ProductName,
                                    ["WorkAreaURI"] = workArea.URI
                                });
                                AfterRunCustomInstallation(repository, originalWa);

                            }
                            else
                            {
                                // Messages from the setup run are merged into the logger, so setup
                                // errors stop the version update below.
                                logger.Merge(RunSilentSetup(installation.FileURL, workArea.URI));

                                // The version recorded by UpdateWorkAreaVersion comes from the
                                // setup file's ProductVersion, not from installation.Version.
                                FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(installation.FileURL);
                                string fileVersion = Helper.ParseVersion(fvi.ProductVersion).ToString();
                                string prodName = fvi.ProductName;
                                this.UpdateWorkAreaVersion(workArea, prodName, fileVersion);
                            }
                            


                            Logger.Info($"Installation completed: {installation.ProductName}, {installation.Version} for Work Area {installation.WorkAreaAlias}");

                            if (!logger.HasErrors())
                            {
                                // A Configuration message may have reloaded the configuration while the setup ran
                                workArea = this.Configuration.WorkAreas.FirstOrDefault(x => x.ID == workArea.ID) ?? workArea;
                                // Checks the logger shared by the whole run, so an error from an
                                // earlier installation in the same run also leaves this version
                                // unchanged.
                                workArea.Version = installation.Version;
                            }

                            lock (_Lock)
                            {
                                // Removed from the persisted list even when errors were logged, so
                                // a failed install is not retried automatically.
                                this.ProcessesConfig.ClientPendingInstallations.Remove(installation);
                            }
                            UpdaterConfigFactory.Instance.SaveConfiguration(this.Configuration);
                            UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);

                            progress = 100;
                            _Worker.ReportProgress(progress, new Dictionary<string, object>
                            {
                                ["ProductName"] = installation.ProductName,
                                ["WorkAreaURI"] = workArea.URI
                            });
                        }
                       //if classification is Updater
                        else if (installation.ProductClassification == ProductClassificationEnum.Updater)
                        {
                            //remove from pending list so it won't run again
                            Task.Run(async () => 
                            {
                                //wait a little so it can answer that the installation worked
                                await Task.Delay(500);
                                lock (_Lock)
                                {
                                    this.ProcessesConfig.ClientPendingInstallations.Remove(installation);
                                }
                                UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
                                Logger.Info($"Installation of Updater started");

                                RunSilentSetup(installation.FileURL, workArea.URI);
                            });
                           
                            // Leaves the loop with any other entries still queued and skips the
                            // flag reset below; OnInstallationCompleted clears the flag when the
                            // worker finishes.
                            break;

                        }
                        // Cleared after each product so a reload in between may cancel and restart
                        // an idle worker.
                        lock (_Lock)
                        {
                            _InstallationRunning = false;
                        }
                        // Called after each product that reaches this point.
                        poHubServer.Instance.RefreshRegistration();

                    }
 
                }
                catch (Exception ex)
                {
                    // The failing entry was already taken from the queue, so it is not retried in
                    // this run; the loop goes on with the rest.
                    logger.AddError(ex.Message);
                    Logger.Error(ex);
                }
            }

            return new InstallationResult { Logger = logger };
        }

        protected override void OnInstallProgressReport(ProgressChangedEventArgs e)
        {
            // Expects the dictionary with ProductName and WorkAreaURI that DoInstall passes with
            // every ReportProgress call.
            Dictionary<string, object> progressInfo = e.UserState as Dictionary<string, object>;

            string productName = Convert.ToString(progressInfo["ProductName"]);
            string uri = Convert.ToString(progressInfo["WorkAreaURI"]);
            _CommComponent.InvokeClientMethod("ReportInstallationProgress", e.ProgressPercentage, productName, uri);
        }

        protected override void OnInstallationCompleted(RunWorkerCompletedEventArgs e)
        {
            // Cleared before the cancel check, because a cancelled run can stop in the middle of
            // an installation.
            _InstallationRunning = false;

            if (e.Cancelled)
            {
                // Result is not read here, since reading Result of a cancelled
                // RunWorkerCompletedEventArgs throws InvalidOperationException.
                return;
            }

            MessageLogger logger = (e.Result as InstallationResult).Logger;
            _CommComponent?.InvokeClientMethod("ShowLoggerMessages", logger);

        }

        /// <summary>
        /// Timer callback. It takes every queued download and tries each once with addPending
        /// false. Downloads that were not started are put back, and started ones leave the
        /// persisted list inside DownloadFromFileServer.
        /// </summary>
        public void CheckPendingDownloads(object state)
        {
            lock (_Lock)
            {
                _CheckingPendingDownloads = true;
            }

            // Items are gathered first and added back after the drain, so the while loop does not
            // take them again.
            List<DownloadInfo> toKeep = new List<DownloadInfo>();
            while (!_PendingDownloads.IsEmpty)
            {
                DownloadInfo downloadInfo;
                this._PendingDownloads.TryTake(out downloadInfo);

                if (!CheckDownloadFromFileServer(downloadInfo))
                {
                    toKeep.Add(downloadInfo);
                }
            }

            foreach (DownloadInfo downloadInfo in toKeep)
            {
                this._PendingDownloads.Add(downloadInfo);
            }

            lock (_Lock)
            {
                _CheckingPendingDownloads = false;
            }
        }

        /// <summary>
        /// Returns true when a download thread was started, not when the file has arrived. It
        /// starts one when no transfer is counted and the repository allows it now, either by
        /// ImmediateUpdate or because the current time of day lies within StartTime and EndTime;
        /// otherwise, with addPending, it queues the download. Example: a 22:00 to 23:30 window at
        /// 22:45 passes both checks. Only the time of day is compared; the date is ignored.
        /// </summary>
        public override bool CheckDownloadFromFileServer(DownloadInfo downloadInfo, bool addPending = false)
        {
            // Only the first work area ID decides the work area, and through it the repository and
            // its time window.
            string ownerWorkAreaID = downloadInfo.WorkAreaIDs.FirstOrDefault();
            WorkArea workArea = WorkAreas.FirstOrDefault(x => ownerWorkAreaID == x.ID);
            if (workArea == null)
            {
                return false; // the work area was removed; the download stays pending
            }

            SetupRepository repository = this.Configuration.Repositories.FirstOrDefault(x => x.Alias == workArea.Alias);

            if (FtpClientWorking != 1 && (repository.TimeSettings.ImmediateUpdate || ((repository.TimeSettings.StartTime != null && DateTime.Now.TimeOfDay >= repository.TimeSettings.StartTime.Value.TimeOfDay) && (repository.TimeSettings.EndTime != null && DateTime.Now.TimeOfDay <= repository.TimeSettings.EndTime.Value.TimeOfDay))))
            {
                DownloadFromFileServer(downloadInfo);
                return true;
            }
            else if (addPending)
            {
                // Without addPending a refused download is simply not started;
                // CheckPendingDownloads relies on this to re-add it itself.
                AddPendingDownload(workArea, downloadInfo);
            }

            return false;
        }

        /// <summary>
        /// Waits for any drain in progress, skips duplicates, then records the download both in the
        /// persisted PendingDownloads and in the in-memory bag.
        /// </summary>
        private void AddPendingDownload(WorkArea workArea, DownloadInfo downloadInfo)
        {
            if (_CheckingPendingDownloads)
            {
                while (_CheckingPendingDownloads)
                {
                    Thread.Sleep(100);
                }
            }
            // Duplicate means same classification, product and version, with every work area ID of
            // the queued item found in the new one. Existing {A} and new {A, B} leaves nothing
            // after Except, so it is skipped; existing {A, B} and new {A} leaves {B}, so it is
            // added.
            if (_PendingDownloads.ToList().Exists(x => x.ProductClassification == downloadInfo.ProductClassification && x.ProductName == downloadInfo.ProductName && Helper.CompareVersions(x.Version, downloadInfo.Version) == 0 && x.WorkAreaIDs.Except(downloadInfo.WorkAreaIDs).Count() == 0))
            {
                return;
            }

            // The persisted record keeps the work area's current product name and version; the
            // requested download lives only in DownloadReference, which DownloadFromFileServer
            // decodes to match it.
            ProcessesConfig.PendingDownloads.Add(
                new PendingDownload
                {
                    WorkAreaID = workArea.ID,
                    WorkAreaAlias = workArea.Alias,
                    ProductName = workArea.ProductName,
                    Version = workArea.Version,
                    DownloadReference = Helper.ConvertToBase64Str(downloadInfo)
                }
            );

            this._PendingDownloads.Add(downloadInfo);
            UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
        }

        /// <summary>
        /// Asks the hub for version info about every configured work area, sending each one's
        /// current version; the classification is null when no repository shares the work area's
        /// alias.
        /// </summary>
        private void CheckDownloadForWorkAreas()
        {
            // send message to hub server
            HubMessage message = new HubMessage();
            message.MessageKind = MessageKindEnum.DemandVersionInfo;
            message.ProductVersionInfos = Configuration.WorkAreas.Select(x => new VersionInfo { WorkAreaID = x.ID, ProductName =x.ProductName , Version = x.Version, ProductClassification = Configuration.Repositories.FirstOrDefault(y => y.Alias == x.Alias)?.Classification }).ToList();

            poHubServer.Instance.SendToServer(message);
        }

        /// <summary>
        /// Acts only for NotDownloaded and DownloadError. The status is set to WaitToDownload and
        /// saved before sending, so DoInstall polling every second does not send the request again.
        /// </summary>
        public void DownloadImmediately(PendingInstallation installation)
        {
            if (installation.DownloadStatus == PendingInstallation.DownloadStatusEnum.NotDownloaded || installation.DownloadStatus == PendingInstallation.DownloadStatusEnum.DownloadError)
            {
                HubMessage message = new HubMessage();
                message.MessageKind = MessageKindEnum.DemandDownloadInfo;
                message.InstallationInfo = new InstallationInfo { WorkAreaIDs = new List<string> { installation.WorkAreaID }, ProductName = installation.ProductName, Version = installation.Version, ProductClassification = installation.ProductClassification };
                installation.DownloadStatus = PendingInstallation.DownloadStatusEnum.WaitToDownload;
                UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);

                poHubServer.Instance.SendToServer(message);
            }


        }

        /// <summary>
        /// Returns at once while a transfer is counted; otherwise the work runs on a new thread.
        /// That thread finds or creates the pending installation, clears the matching persisted
        /// pending download and fetches the file with retries. It records Downloaded or
        /// DownloadError and ends by starting pending installations.
        /// </summary>
        public override void DownloadFromFileServer(DownloadInfo downloadInfo, bool setPublished = false)
        {
            Logger.Info("In DownloadFromFileServer");

            if (FtpClientWorking == 1)
            {
                //wait to finish download
                return;
            }

            Thread t = new Thread((args) =>
            {
                FTPConnectionInfo connectionInfo = downloadInfo.ConnectionInfo;
                List<string> ownerWorkAreaIDs = downloadInfo.WorkAreaIDs;
                // The first configured work area among the owners is used for the file location
                // and the lookup.
                WorkArea workArea = WorkAreas.Where(x => ownerWorkAreaIDs.Contains(x.ID)).FirstOrDefault();
                string fileURL = null;

                // The local file name is the last segment of the download URL after the final
                // slash.
                string fileName = connectionInfo.DownloadUrl.Split(new[] { '/' }).Last();
                PendingInstallation installation = null;
                bool ftpCounted = false;
                try
                {
                    // Lookup, creation and the persisted-list edits run under the lock shared with
                    // installation code.
                    lock (_Lock)
                    {
                        installation = ProcessesConfig.ClientPendingInstallations.FirstOrDefault(x => x.WorkAreaID == workArea.ID && x.ProductName == downloadInfo.ProductName && Helper.CompareVersions(x.Version, downloadInfo.Version) == 0);
                        if (installation != null)
                        {
                            // Returning here still runs the finally block, which saves but does
                            // not decrement because nothing was counted; RunPendingInstallations
                            // is not called on this path.
                            if (installation.DownloadStatus == PendingInstallation.DownloadStatusEnum.Downloaded || installation.DownloadStatus == PendingInstallation.DownloadStatusEnum.Downloading)
                            {
                                //if already downloaded or downloading, return
                                return;
                            }
                        }

                        if (installation == null)
                        {
                            installation = new PendingInstallation
                            {
                                WorkAreaID = workArea.ID,
                                WorkAreaAlias = workArea.Alias,
                                ProductName = downloadInfo.ProductName,
                                Version = downloadInfo.Version,
                                ProductClassification = downloadInfo.ProductClassification,
                                FileURL = Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, workArea.Alias, fileName)
                            };

                            ProcessesConfig.ClientPendingInstallations.Add(installation);

                        }

                        // With setPublished the entry is also queued for the worker, so it
                        // installs as soon as its status becomes Downloaded.
                        if (setPublished)
                        {
                            installation.Published = true;
                            this._PendingInstallations.Add(installation);
                        }

                        // The path is always reset under the repository root and work area alias,
                        // also for entries found above.
                        installation.FileURL = Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, workArea.Alias, fileName);

                        // check if directory exists
                        if (!Directory.Exists(Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, workArea.Alias)))
                        {
                            Directory.CreateDirectory(Path.Combine(UpdaterConfigFactory.Instance.RepositoryRootPath, workArea.Alias));
                        }

                        // Candidates are narrowed by product and work area, then decoded to
                        // compare classification and version. Only the first match is removed.
                        var pendingDownloads = ProcessesConfig.PendingDownloads.Where(x => x.ProductName == installation.ProductName && x.WorkAreaID == workArea.ID).ToList();
                        Logger.Info("After remove from Pending Downloads");

                        foreach (PendingDownload pendingDownload in pendingDownloads)
                        {
                            DownloadInfo di = Helper.ConvertFromBase64Str(pendingDownload.DownloadReference) as DownloadInfo;
                            if (di.ProductClassification == downloadInfo.ProductClassification && di.ProductName == downloadInfo.ProductName && Helper.CompareVersions(di.Version, downloadInfo.Version) == 0)
                            {
                                ProcessesConfig.PendingDownloads.Remove(pendingDownload);
                                break;
                            }
                        }

                        UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
                        Logger.Info("After save Pending Downloads");
                    }

                    int lastReported = 0;

                    Logger.Info("BEFORE CREATE FTP CLIENT");
                    using (FtpClient ftpClient = CreateFtpClient(connectionInfo))
                    {
                        // The counter rises only after the client exists; ftpCounted lets the
                        // finally block decrement only what was incremented.
                        Interlocked.Increment(ref FtpClientWorking);
                        ftpCounted = true;

                        Logger.Info("AFTER CREATE FTP CLIENT");
                        fileURL = installation.FileURL;

                        Logger.Info("BEFORE OPEN FILE STREAM");
                        Exception ftpEx = null;
                        bool beginNotified = false;
                        // Up to 15 attempts. Each one reopens the local file with FileMode.Create,
                        // dropping partial data, and downloads again from offset 0.
                        for (int retries = 1; retries <= 15; retries++)
                        {
                            using (FileStream fileStream = new FileStream(fileURL, FileMode.Create, FileAccess.ReadWrite))
                            {
                                Logger.Info("AFTER OPEN FILE STREAM");

                                // Downloading is saved on each attempt so other code sees the
                                // transfer in progress.
                                installation.DownloadStatus = PendingInstallation.DownloadStatusEnum.Downloading;
                                UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);

                                // Sends 0 on the first attempt and the last reported percentage on
                                // retries.
                                _CommComponent.InvokeClientMethod("ReportDownloadProgress", lastReported, downloadInfo.ProductName);

                                Logger.Info($"Downloading started: {installation.ProductName}, {installation.Version} for Work Area {installation.WorkAreaAlias}");

                                try
                                {                                    
                                    Logger.Info($"Retry {retries}: DOWNLOAD FROM {connectionInfo.DownloadUrl}");
                                    
                                    // FTP log lines go to Logs/ftplog.txt under the application
                                    // base directory; the handler is set again on each attempt.
                                    ftpClient.LegacyLogger = (level, message) =>
                                    {
                                        File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs", "ftplog.txt"), $"{level} | {message}\r\n");
                                    };
                                    // NotifyBeginDownload is sent once across all attempts because
                                    // beginNotified lives outside the loop. Progress goes out only
                                    // when the rounded percentage changes: 41.2 gives 41 and is
                                    // sent, 41.4 gives 41 and is skipped, 41.6 gives 42 and is
                                    // sent.
                                    ftpClient.DownloadStream(fileStream, connectionInfo.DownloadUrl, 0, (ftpProgress) =>
                                    {
                                        if (!beginNotified)
                                        {
                                            beginNotified = true;
                                            _CommComponent.InvokeClientMethod("NotifyBeginDownload", installation.WorkAreaAlias, installation.ProductName);                                            
                                        }

                                        if (Convert.ToInt32(ftpProgress.Progress) != lastReported)
                                        {
                                            lastReported = Convert.ToInt32(ftpProgress.Progress);
                                            _CommComponent.InvokeClientMethod("ReportDownloadProgress", lastReported, downloadInfo.ProductName);
                                        }
                                    });
                                    // A success clears any error from an earlier attempt and
                                    // leaves the retry loop.
                                    ftpEx = null;
                                    break;
                                   
                                }
                                catch (Exception ex)
                                {
                                    //occurs when trying to read a file already in use
                                    Thread.Sleep(new Random().Next(500) + 100);
                                    // The wait before the next attempt is Next(500) plus 100, so
                                    // between 100 and 599 ms.
                                    ftpEx = ex;
                                }
                            }
                        }

                        // After 15 failed attempts the last exception goes to the outer catch,
                        // which marks the entry DownloadError.
                        if (ftpEx != null)
                        {
                            Logger.Error(ftpEx);
                            throw ftpEx;
                        }

                        Logger.Info($"AFTER DOWNLOAD");

                        Logger.Info($"Downloading completed: {installation.ProductName}, {installation.Version} for Work Area {installation.WorkAreaAlias}");

                        installation.DownloadStatus = PendingInstallation.DownloadStatusEnum.Downloaded;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex);
                    if (installation != null)
                    {
                        // DownloadError lets DownloadImmediately request the download again later.
                        installation.DownloadStatus = PendingInstallation.DownloadStatusEnum.DownloadError;
                    }
                    // 100 is reported so the client's progress display finishes even after a
                    // failure.
                    _CommComponent.InvokeClientMethod("ReportDownloadProgress", 100, downloadInfo.ProductName);
                }
                finally
                {
                    // Saves whatever status was reached and releases the FTP slot on every path.
                    UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
                    if (ftpCounted)
                    {
                        Interlocked.Decrement(ref FtpClientWorking);
                    }
                }

                Thread.Sleep(200);
                // Called without reload, so it only prunes older versions and starts the worker if
                // idle.
                RunPendingInstallations();

            });

            t.Start();

        }

        /// <summary>
        /// The configuration is reloaded first. Each work area with a server entry gets the server
        /// repository alias and time settings, and a ConfigurationInfo is created when missing;
        /// work areas without an entry are left untouched. The configuration is saved before the
        /// control flags are set, and clients are then told to refresh.
        /// </summary>
        public override void SaveServerConfigInfo(List<ConfigurationInfo> serverConfigInfos)
        {
            RefreshConfiguration();
            Dictionary<WorkArea,bool> isControlled = new Dictionary<WorkArea, bool>();
            foreach (var workArea in Configuration.WorkAreas)
            {
                ConfigurationInfo newRepConfig = serverConfigInfos.FirstOrDefault(k => k.WorkAreaID == workArea.ID);
                if (newRepConfig != null)
                {
                    ConfigurationInfo configInfo = workArea.ServerConfigInfo;

                    if (configInfo == null)
                    {
                        configInfo = new ConfigurationInfo 
                        { 
                            WorkAreaID = newRepConfig.WorkAreaID, 
                            WorkAreaAlias = newRepConfig.WorkAreaAlias 
                        };
                        workArea.ServerConfigInfo = configInfo;
                    }

                    configInfo.ServerRepositoryAlias = newRepConfig?.ServerRepositoryAlias;
                    configInfo.RepTimeSettings = newRepConfig?.RepTimeSettings?.ShallowCopy();
                    // A work area counts as controlled when it has a non-empty server repository
                    // alias.
                    isControlled[workArea] = !string.IsNullOrEmpty(configInfo.ServerRepositoryAlias);
                }
            }

            UpdaterConfigFactory.Instance.SaveConfiguration(Configuration);
            foreach (var item in isControlled)
            {
                ProductsManager.CheckSetControlFlag(item.Key, item.Value);
            }
            _CommComponent.InvokeClientMethod("RefreshClientDatasources");
        }
        
        /// <summary>
        /// Uses the first work area ID. The pending-download lookup compares the work area's
        /// current version, the one AddPendingDownload stored. A fresh download that will be
        /// published starts only when neither a pending download nor a matching installation
        /// exists. An existing installation is just marked published and saved, without starting
        /// the worker.
        /// </summary>
        public void HandleOutdatedWorkAreas(DownloadInfo downloadInfo)
        {
            Logger.Info($"HandleOutdatedWorkAreas");
            WorkArea workArea = Configuration.WorkAreas.FirstOrDefault(x => x.ID == downloadInfo.WorkAreaIDs[0]);
            var pDownload = ProcessesConfig.PendingDownloads.FirstOrDefault(x => x.WorkAreaID == workArea.ID && Helper.CompareVersions(x.Version, workArea.Version) == 0);
            var pInstallation = ProcessesConfig.ClientPendingInstallations.FirstOrDefault(x => x.WorkAreaID == workArea.ID && x.ProductName == downloadInfo.ProductName && Helper.CompareVersions(x.Version, downloadInfo.Version) == 0);


            if (pDownload == null && pInstallation == null)
            {
                DownloadFromFileServer(downloadInfo, true);
            }
            if (pInstallation != null)
            {
                pInstallation.Published = true;
                UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
            }

        }

        /// <summary>
        /// Entries in WaitToDownload or Downloading are set back to NotDownloaded and returned to
        /// the queue; all others are set aside and re-added at the end. Reset entries no longer
        /// match the loop condition, so the loop ends. Because the objects are shared with the
        /// persisted list, each save records the reset.
        /// </summary>
        public void ResetDownloadStatus()
        {
            List<PendingInstallation> others = new List<PendingInstallation>();
            while (_PendingInstallations.Where(x => x.DownloadStatus == PendingInstallation.DownloadStatusEnum.WaitToDownload || x.DownloadStatus == PendingInstallation.DownloadStatusEnum.Downloading).Count() > 0)
            {
                PendingInstallation pi;
                if (_PendingInstallations.TryTake(out pi))
                {
                    if (pi.DownloadStatus == PendingInstallation.DownloadStatusEnum.WaitToDownload || pi.DownloadStatus == PendingInstallation.DownloadStatusEnum.Downloading)
                    {
                        pi.DownloadStatus = PendingInstallation.DownloadStatusEnum.NotDownloaded;
                        _PendingInstallations.Add(pi);
                        UpdaterConfigFactory.Instance.SaveProcessConfig(ProcessesConfig);
                    }
                    else
                    {
                        others.Add(pi);
                    }
                }
            }

            foreach (PendingInstallation pi in others)
            {
                _PendingInstallations.Add(pi);
            }

        }
    }
}
