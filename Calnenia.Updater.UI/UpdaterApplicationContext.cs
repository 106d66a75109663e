/*
 * Runs the updater's tray icon: the constructor builds the icon and menu and connects to the
 * service's pipe, the menu handlers call service methods by name through InvokeService, and the
 * service's callbacks come back as balloon tips. Every balloon passes through ShowBalloon, which
 * drops empty text and posts to the UI thread, so any thread may call it. A failed call is logged
 * and shown once and gives default(T), which the handlers take as reason to stop. Attaching runs
 * in steps: attach, show the service's messages, then switch the mode only if none is an error.
 */
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;
using Calnenia.Updater.Libs.InterprocessComm;
using Calnenia.Updater.Libs.Server;
using Calnenia.Updater.UI.Forms;
using Calnenia.Updater.UI.HelperClasses;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Net;
using System.Windows.Forms;

namespace Calnenia.Updater.UI
{
    /// <summary>
    /// The tray icon and its menu, connected to the service through the pipe. The service invokes
    /// the ICommunicationService callbacks by name, so they stay public; each shows its text as a
    /// balloon tip.
    /// </summary>
    public class UpdaterApplicationContext : ApplicationContext, ICommunicationService
    {
        #region Fields

        private NotifyIcon _NotifyIcon;
        private PipeClient _PipeClient;
        private WindowsFormsSynchronizationContext _UIContext;

        #endregion

        #region Constructor

        /// <summary>
        /// Must run on the thread that runs the message loop, since the synchronization context
        /// posts to the thread that creates it.
        /// </summary>
        public UpdaterApplicationContext()
        {
            // The callbacks run on pool threads, so their balloons are posted to this thread.
            _UIContext = new WindowsFormsSynchronizationContext();

            _NotifyIcon = new NotifyIcon
            {
                Icon = Resources.logo1,
                Text = Application.ProductName,
                ContextMenuStrip = new ContextMenuStrip()
            };
            _NotifyIcon.ContextMenuStrip.Items.Add("Search for Servers", null, SearchForServers_Click);
            _NotifyIcon.ContextMenuStrip.Items.Add("Connect to Server", null, ConnectToServer_Click);
            _NotifyIcon.ContextMenuStrip.Items.Add("Add Work Area", null, AddWorkArea_Click);
            _NotifyIcon.ContextMenuStrip.Items.Add(Resources.sExit, null, (s, e) => ExitThread());
            _NotifyIcon.Visible = true;

            // The client gets this object as its callback target. If connecting fails the icon
            // still appears with a warning, and later failing calls show sServiceNotRunning while
            // the pipe is not connected.
            _PipeClient = new PipeClient(PipesCommon.PIPE_NAME, PipeDirection.InOut, this);
            try
            {
                _PipeClient.Connect(PipeClient.CONNECT_TIMEOUT);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                ShowBalloon(Resources.sServiceNotRunning, ToolTipIcon.Warning);
            }
        }

        #endregion

        #region Menu

        private void SearchForServers_Click(object sender, EventArgs e)
        {
            ShowBalloon(Resources.sSearchingServers, ToolTipIcon.Info);
            // null means the call failed and was already shown; an empty list means the search
            // found no servers.
            var servers = InvokeService<List<UpdaterServerAckResponse>>("SearchForServers");
            if (servers == null) return;

            if (servers.Count == 0)
            {
                ShowBalloon(Resources.sNoServersFound, ToolTipIcon.Info);
                return;
            }

            var mode = UpdaterConfigFactory.Instance.GetOrCreateConfiguration().Settings.Mode;
            using (var dlg = new AvailableServersF(servers, mode))
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    AttachToServer(dlg.SelectedServer);
                }
            }
        }

        private void ConnectToServer_Click(object sender, EventArgs e)
        {
            var config = new UIConfigurationInfo(UpdaterConfigFactory.Instance.GetOrCreateConfiguration());
            using (var dlg = new AddServerConnectionF(_PipeClient, config))
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // GetResult returns the entered hub port + 1, the port of the server's service.
                var result = dlg.GetResult();
                // A port left empty becomes 0 in both the endpoint and ServicePort; an IP text
                // that does not parse throws here, outside InvokeService.
                AttachToServer(new UpdaterServerAckResponse(new IPEndPoint(IPAddress.Parse(result.IPAddress), result.Port ?? 0))
                {
                    MachineName = result.MachineName,
                    ServicePort = result.Port ?? 0
                });
            }
        }

        private void AddWorkArea_Click(object sender, EventArgs e)
        {
            var workArea = new WorkArea() { Origin = WorkArea.OriginEnum.User };
            using (var dlg = new AddWorkAreaF(workArea))
            {
                if (dlg.ShowDialog() != DialogResult.OK) return;

                // The dialog's values reach workArea only after OK; a cancel returns before the
                // configuration is touched.
                dlg.ApplyWorkAreaValues();
            }

            // The work area is saved to the configuration before the service is asked to refresh.
            var configuration = UpdaterConfigFactory.Instance.GetOrCreateConfiguration();
            configuration.WorkAreas.Add(workArea);
            UpdaterConfigFactory.Instance.SaveConfiguration(configuration);
            InvokeService<object>("RefreshConfiguration");
        }

        /// <summary>
        /// The service switches to its new mode only after an attach without errors.
        /// </summary>
        private void AttachToServer(UpdaterServerAckResponse server)
        {
            var logger = InvokeService<MessageLogger>("AttachToServer", server);
            // null means the attach call failed and its balloon was already shown.
            if (logger == null) return;

            ShowLoggerMessages(logger);
            if (logger.HasErrors()) return;

            InvokeService<object>("SwitchUpdaterMode");
        }

        protected override void ExitThreadCore()
        {
            // Hidden first, so that the icon leaves the tray at once.
            _NotifyIcon.Visible = false;
            // The icon and pipe are released before the base call ends the message loop.
            _NotifyIcon.Dispose();
            _PipeClient.Dispose();
            base.ExitThreadCore();
        }

        #endregion

        #region ICommunicationService

        public void NotifyConnectionStatus(bool connected, MessageLogger logger)
        {
            // The logger is appended as its ToString text; a null logger adds nothing.
            ShowBalloon((connected ? Resources.sOnline : Resources.sOffline) + Environment.NewLine + logger,
                connected ? ToolTipIcon.Info : ToolTipIcon.Warning);
        }

        public void RefreshRegistrationStatus(HubRegistration registration, bool online)
        {
            // A null registration still shows the status, with nothing before the colon.
            ShowBalloon(registration?.MachineName + ": " + (online ? Resources.sOnline : Resources.sOffline), ToolTipIcon.Info);
        }

        public void NotifyBeginDownload(string workAreaAlias, string productName)
        {
            ShowBalloon($"{Resources.sDownloading} {productName} ({workAreaAlias})", ToolTipIcon.Info);
        }

        public void ReportDownloadProgress(int progress, string productName)
        {
            ShowBalloon($"{Resources.sDownloading} {productName}: {progress}%", ToolTipIcon.Info);
        }

        public void NotifyBeginInstall(string workAreaAlias, string productName)
        {
            ShowBalloon($"{Resources.sInstalling} {productName} ({workAreaAlias})", ToolTipIcon.Info);
        }

        public void ReportInstallationProgress(int progress, string productName, string workAreaURI)
        {
            ShowBalloon($"{Resources.sInstalling} {productName}: {progress}%{Environment.NewLine}{workAreaURI}", ToolTipIcon.Info);
        }

        public void ShowLoggerMessages(MessageLogger logger)
        {
            // A null logger gives null text, which ShowBalloon skips, so nothing is shown.
            ShowBalloon(logger?.ToString(), logger != null && logger.HasErrors() ? ToolTipIcon.Error : ToolTipIcon.Info);
        }

        public void RefreshClientDatasources()
        {
            // The tray shows no lists, so there is nothing to refresh.
        }

        public void NotifyNewVersionExists(string repositoryAlias, string productName)
        {
            // productName is the first format argument and repositoryAlias the second.
            ShowBalloon(string.Format(Resources.sNewVersionExists, productName, repositoryAlias), ToolTipIcon.Info);
        }

        public void NotifyNewVersionDownloaded(string repositoryAlias, string productName)
        {
            ShowBalloon(string.Format(Resources.sVersionDownloaded, $"{productName} ({repositoryAlias})"), ToolTipIcon.Info);
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Calls the service over the pipe. A failure, a service that is not running included, is
        /// shown as a balloon and gives default(T).
        /// </summary>
        private T InvokeService<T>(string methodName, params object[] args)
        {
            try
            {
                return _PipeClient.InvokeServerMethod<T>(methodName, args);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // While the pipe is connected the exception's own message is shown; otherwise the
                // service is reported as not running.
                ShowBalloon(_PipeClient.Connected ? ex.Message : Resources.sServiceNotRunning, ToolTipIcon.Error);
                return default(T);
            }
        }

        private void ShowBalloon(string text, ToolTipIcon icon)
        {
            // A balloon with an empty text throws.
            if (string.IsNullOrWhiteSpace(text)) return;

            // Post returns at once; the balloon is shown on the UI thread with a 5000-millisecond
            // timeout.
            _UIContext.Post(x => _NotifyIcon.ShowBalloonTip(5000, Application.ProductName, text, icon), null);
        }

        #endregion
    }
}
