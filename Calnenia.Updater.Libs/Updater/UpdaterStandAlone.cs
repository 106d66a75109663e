/*
 * Runs the updater in stand-alone mode. On start it runs the base setup and timer, schedules a
 * single server search on a first run, and binds the configured work areas to this machine with
 * the version of its own work area. Servers that answer UDP broadcasts are collected as available
 * servers. New versions are handled by repository mode, and a finished download is installed only
 * for repositories in DownloadAndInstall mode.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.Server;

namespace Calnenia.Updater.Libs.Updater
{
    public class UpdaterStandAlone : UpdaterBase
    {
        private Timer _SearchTimer;

        public override void Start()
        {
            base.Start();
            InitTimer();
            if (Settings.FirstRun)
            {
                // A due time of 500 ms with period Timeout.Infinite makes SearchForServers fire
                // once, half a second after start.
                _SearchTimer = new Timer(SearchForServers, null, 500, Timeout.Infinite);
            }
            var selfWorkArea = Configuration.WorkAreas.FirstOrDefault(x=>x.Origin== WorkArea.OriginEnum.Self);
            // selfWorkArea is null when no work area has Origin Self, and a null version is then
            // passed.
            TryBindWorkAreas(this.Configuration.WorkAreas,Environment.MachineName, selfWorkArea?.Version, true);
        }

        public override void Stop()
        {
            StopUdpListener();
            _Timer.Dispose();
        }


        #region Client Operations

        protected override void OnReceiveBroadcast(UdpClient client, IPEndPoint endPoint, UpdaterAckMessage message)
        {
            base.OnReceiveBroadcast(client, endPoint, message);
            if (message != null && message.IsServer)
            {
                // Only senders flagged as servers are added; other acknowledgements get only the
                // base handling.
                _AvailableServers.Add(new UpdaterServerAckResponse(endPoint) { MachineName = message.MachineName });
            }
            
        }

        /// <summary>
        /// For the two download modes, namedArgs must hold "DownloadUrl" and "Version", or the
        /// indexer throws KeyNotFoundException.
        /// </summary>
        public override void HandleNewVersion(SetupRepository repository, Dictionary<string, object> namedArgs)
        {
            switch (repository.Mode)
            {
                case SetupRepository.ModeEnum.Manual:
                    Dictionary<string, string> updates;
                    GetProductManually(repository, namedArgs,out updates);
                    break;
                case SetupRepository.ModeEnum.DownloadAndInstall:
                    // This only starts the download. Installation follows in
                    // Client_DownloadFileCompleted once the download finishes.
                    DownloadFromCloud(repository, Convert.ToString(namedArgs["DownloadUrl"]), Convert.ToString(namedArgs["Version"]), false);
                    break;
                case SetupRepository.ModeEnum.DownloadAndNotify:
                    DownloadFromCloud(repository, Convert.ToString(namedArgs["DownloadUrl"]), Convert.ToString(namedArgs["Version"]), false);
                    // Runs the same download as DownloadAndInstall and adds a notice to the
                    // client. HandleDownloadedVersion does not install for this mode.
                    _CommComponent.InvokeClientMethod(nameof(ICommunicationService.NotifyBeginDownload), repository.Alias, repository.ProductName);
                    break;
                case SetupRepository.ModeEnum.NotifyOnly:
                    this.NotifyUserNewVersionExists(repository, new Dictionary<string, object>());
                    break;
            }
        }



        protected override void Client_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            base.Client_DownloadFileCompleted(sender, e);
            // A failed or cancelled download stops after the base handling, so nothing is
            // installed.
            if (e.Error != null || e.Cancelled)
            {
                return;
            }
            // Expects UserState to be a Tuple<string, SetupRepository>. With any other value the
            // cast gives null, and the next line throws.
            var tuple = e.UserState as Tuple<string, SetupRepository>;
            var repository = tuple.Item2;
            HandleDownloadedVersion(repository);
        }

        private void HandleDownloadedVersion(SetupRepository repository)
        {
            switch (repository.Mode)
            {
                case SetupRepository.ModeEnum.DownloadAndInstall:
                    InstallProductByRepository(repository);
                    break;
            }
        }

        public override void RefreshConfiguration()
        {
            base.RefreshConfiguration();
            var selfWorkArea = Configuration.WorkAreas.FirstOrDefault(x => x.Origin == WorkArea.OriginEnum.Self);
            // Binds the work areas again after every configuration refresh, the same way Start
            // does.
            TryBindWorkAreas(this.Configuration.WorkAreas, Environment.MachineName, selfWorkArea?.Version, true);
        }
        #endregion
    }
}
