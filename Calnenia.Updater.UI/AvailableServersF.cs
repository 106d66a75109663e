/*
 * Shows the servers passed to the constructor in a read-only grid and lets the user pick one. On
 * load each server is wrapped in a ServerInfo row, and the grid columns bind to that row's
 * IPAddress, Port and MachineName properties. Connect asks for confirmation with a message chosen
 * by the mode. On Yes it stores the current row's server in SelectedServer and sets DialogResult
 * to OK; Cancel sets DialogResult to Cancel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Calnenia.Updater.Libs;
using Calnenia.Updater.Libs.Classes;
using Calnenia.Updater.Libs.Configuration;

namespace Calnenia.Updater.UI
{
    public partial class AvailableServersF : Form
    {
        private List<UpdaterServerAckResponse> _AvailableServers;

        public UpdaterServerAckResponse SelectedServer { get; private set; }
        private UpdaterSettings.UpdaterModeEnum Mode { get; }

        public AvailableServersF(List<UpdaterServerAckResponse> availableServers,
            UpdaterSettings.UpdaterModeEnum mode)
        {
            InitializeComponent();
            _AvailableServers = availableServers;
            Mode = mode;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The grid's columns bind by property name, so each response is wrapped in a row
            // object exposing those names, with the address turned into text.
            bsServers.DataSource = _AvailableServers
                .Select(x => new ServerInfo(x))
                .ToList();
            // Mono binds the columns by name only when the grid's data source is set, so it is set
            // again now that the list holds ServerInfo rows.
            dataGridView1.DataSource = null;
            dataGridView1.DataSource = bsServers;

            btnConnect.Click += BtnConnect_Click;

            btnCancel.Click += (s, ev) =>
            {
                this.DialogResult = DialogResult.Cancel;
            };
        }

        private void BtnConnect_Click(object sender, EventArgs e)
        {
            string message = null;
            // Undefined uses the Standalone message; a mode not listed here leaves message null.
            switch (Mode)
            {
                case UpdaterSettings.UpdaterModeEnum.Undefined:
                case UpdaterSettings.UpdaterModeEnum.Standalone:
                    message = Resources.sStandaloneConnectToServer;
                    break;
                case UpdaterSettings.UpdaterModeEnum.Client:
                    message = Resources.sClientConnectToServer;
                    break;
            }
            if (MessageBox.Show(this, message, this.Text,
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            // With no current row, for example an empty list, SelectedServer is null while the
            // result is still OK.
            this.SelectedServer = (bsServers.Current as ServerInfo)?.Server;
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Row wrapper whose property names match the columns' DataPropertyName values; Server
        /// keeps the original response for SelectedServer.
        /// </summary>
        private class ServerInfo
        {
            public UpdaterServerAckResponse Server;

            public ServerInfo(UpdaterServerAckResponse server)
            {
                Server = server;
            }

            public string IPAddress => Server.IPAddress.ToString();

            public int? Port => Server.Port;

            public string MachineName => Server.MachineName;

        }
    }
}
