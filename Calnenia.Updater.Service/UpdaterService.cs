/*
 * Runs as a Windows service that hosts a named-pipe server and an updater engine built from it.
 * OnStart creates the PipeServer on a separate thread and joins it, then hands that server to
 * UpdaterEngine.Create and starts the resulting updater. The PipeServer receives the service
 * itself, and the public methods below mostly forward to whichever updater is current in _Updater.
 * SwitchUpdaterMode and AttachToServer can replace that updater at runtime. OnStop stops the
 * updater, waits, then stops the pipe server.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime;
using System.ServiceProcess;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.InterprocessComm;
using Calnenia.Updater.Libs.Updater;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Applications;
using System.Threading;
using Calnenia.Updater.Libs.Server;

namespace Calnenia.Updater.Service
{
    class UpdaterService : ServiceBase
    {
        /// <summary>
        /// Current updater engine, replaced by SwitchUpdaterMode and null before OnStart succeeds
        /// and after OnStop; methods using ?. return null or an empty default while it is null, the
        /// others dereference it directly.
        /// </summary>
        UpdaterBase _Updater;
        PipeServer _PipeServer;
        Thread _PipeServerThread;
        private IContainer components;

        public UpdaterService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Forces a garbage collection when this object is finalized.
        /// </summary>
        ~UpdaterService()
        {
            GC.Collect();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                Logger.Info("Starting Service");
                _PipeServerThread = new Thread(new ThreadStart(StartPipeServer));
                _PipeServerThread.Start();
                // _PipeServer is assigned on the pipe thread, so it is waited for before it is
                // handed to UpdaterEngine.Create.
                _PipeServerThread.Join();

                // The same _PipeServer instance is passed again whenever SwitchUpdaterMode
                // rebuilds the updater.
                _Updater = UpdaterEngine.Create(_PipeServer);
                _Updater.Start();
            }
            catch (Exception ex)
            {
                // Startup failures are only logged, so the service keeps running, possibly with
                // _Updater still null.
                Logger.Error(ex);
            }
        }

        protected override void OnStop()
        {
            try
            {
                Logger.Info("Stopping Service");
                // The updater is stopped and cleared before the pipe server goes down; calls
                // arriving in between see a null updater and get defaults.
                _Updater?.Stop();
                _Updater = null;

                Thread.Sleep(1000);
                // If OnStart failed before the pipe thread assigned _PipeServer, this throws and
                // the exception is logged by the catch below.
                _PipeServer.Stop();
                // OnStart already joined this thread, so it has returned from StartPipeServer by
                // this point.
                _PipeServerThread.Abort();
                GC.Collect();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected bool ShouldSearchServers()
        {
            // Reads the configuration on every call and returns true only for Client mode.
            return UpdaterConfigFactory.Instance.GetConfiguration().Settings.Mode == UpdaterSettings.UpdaterModeEnum.Client;
        }

        void StartPipeServer()
        {
            // Passing this gives the pipe server a reference back to the service.
            _PipeServer = new PipeServer(PipesCommon.PIPE_NAME, System.IO.Pipes.PipeDirection.InOut, this);
            _PipeServer.Start();
        }

        /// <summary>
        /// Reset the servers list, and search again
        /// In case there was already an established connection, it would be lost
        /// </summary>
        public List<UpdaterServerAckResponse> SearchForServers()
        {
            // Results are copied into a fresh list, so callers do not hold the updater's own list.
            List<UpdaterServerAckResponse> servers = new List<UpdaterServerAckResponse>();
            _Updater?.SearchForServers();
            servers.AddRange(GetAvailableServers());
            return servers;
        }

        /// <summary>
        /// Return the detected servers list.
        /// </summary>
        public List<UpdaterServerAckResponse> GetAvailableServers()
        {
            // Yields an empty list when no updater exists.
            return _Updater?.GetAvailableServers() ?? new List<UpdaterServerAckResponse>();
        }

        /// <summary>
        /// Connect to server and authenticate
        /// </summary>
        public MessageLogger AttachToServer(UpdaterServerAckResponse serverInfo)
        {
            // Mode is captured before attaching; with a null updater the comparison is false and
            // log below is null.
            bool wasInServerMode = _Updater?.Settings.Mode == UpdaterSettings.UpdaterModeEnum.Server;
            MessageLogger log = _Updater?.AttachToServer(serverInfo);
            if (wasInServerMode) 
            {
                // A server-mode updater is rebuilt through UpdaterEngine.Create after attaching,
                // rather than kept running.
                SwitchUpdaterMode(); // consider server starting up for new connection
            }
            return log;
        }

        public string GetServerMachineName(string serverAddr,int? port)
        {
            return _Updater?.GetServerMachineName(serverAddr, port);
        }

        public void SwitchUpdaterMode()
        {
            // The old updater is stopped before its replacement is created and started; if none
            // existed, only the new one is made.
            _Updater?.Stop();
            _Updater = UpdaterEngine.Create(_PipeServer);
            _Updater.Start();
        }

        /// <summary>
        /// Cloud-side server wishes to publish a new repo file
        /// </summary>
        public void NewVersionNotification(SetupRepository repository)
        {
        }

        /// <summary>
        /// Notify all work area/version bindings, if client exists, that its product has updated its version
        /// </summary>
        /// <param name="bindings">Work area bindings to notify about</param>
        public void NotifyClientsWorkAreaVersions(List<WorkAreaBinding> bindings)
        {
            // Only a server-type updater has clients to notify; otherwise the call does nothing.
            if (_Updater is UpdaterServer updaterServer)
            {
                updaterServer.NotifyClientsWorkAreaVersions(bindings);
            }
        }

        public Tuple<bool, MessageLogger> GetConnectionStatus()
        {
            // Without an updater this reports not connected together with an empty logger.
            return _Updater?.GetConnectionStatus() ?? new Tuple<bool, MessageLogger>(false, new MessageLogger());
        }

        public MessageLogger UploadVersionToRepository(string[] sourceFileNames,SetupRepository repository)
        {
            MessageLogger log = new MessageLogger();
            // The repository mode is checked first, so a non-manual repository never reaches the
            // updater and the log holds one error.
            if (repository.Mode != SetupRepository.ModeEnum.Manual)
            {
                log.AddError(Resources.sModeIsNotManual); // attempts to upload a version a non manual repo is disallowed
                return log;
            }

            try
            {
                // The updater receives the source files under the key "SourcePaths".
                Dictionary<string, object> namedArgs = new Dictionary<string, object>()
                {
                    ["SourcePaths"] = sourceFileNames,
                };
                _Updater.HandleNewVersion(repository, namedArgs);
            }
            catch (Exception ex)
            {
                // Failures come back as an error in the log instead of being thrown; an empty log
                // means the handoff succeeded.
                log.AddError(ex.Message);
            }
            return log;
        }

        /// <summary>
        /// Immediately download a self-update version from the given url
        /// </summary>
        public void ImmediateSelfUpdate(string url,string version)
        {
            _Updater?.ImmediateSelfUpdate(url, version);
        }

        public void InstallProductManually(SetupRepository repository, string specificFile = null, string version = null)
        {
            // Unlike the ?. forwarders, this and the following direct calls throw if _Updater is
            // null.
            _Updater.InstallProductByRepository(repository, specificFile, version);
        }

        public MessageLogger DeleteRepositoryAndBindings(SetupRepository repository)
        {
            return _Updater.DeleteRepositoryAndBindings(repository);
        }

        public List<HubRegistration> GetRegistrations()
        {
            // Non-server updaters, or a missing one, yield an empty registration list.
            return (_Updater as UpdaterServer)?.GetRegistrations() ?? new List<HubRegistration>();
        }

        public void ReloadRepositories()
        {
            _Updater?.ReloadRepositories();
        }

        public void RefreshConfiguration()
        {
            _Updater?.RefreshConfiguration();
        }

        public void RefreshHubRegistration()
        {
            _Updater?.RefreshHubRegistration();
        }

        public Tuple<string, string, MessageLogger> CheckForNewUpdaterVersion()
        {
            // Returns null when no updater exists.
            return _Updater?.CheckForNewUpdaterVersion();
        }

        public Tuple<string, string, MessageLogger> CheckRepositoryNewVersion(SetupRepository repository)
        {
            return _Updater.SingleRepNewVersionExists(repository);
        }

        public void ImmediateDownloadFromCloud(SetupRepository repository, Dictionary<string,object> namedArgs)
        {
            _Updater.ImmediateDownloadFromCloud(repository, namedArgs);
        }

        protected override void Dispose(bool disposing)
        {
            // Managed components are disposed only on an explicit Dispose, not from finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Service";
        }
    }
}
