/*
 * Dialog for entering a server address and port and looking up that server's machine name. OnLoad
 * binds the three input boxes to one fresh UpdaterServiceResult through bsResult, so each
 * keystroke writes straight into it. The retrieve button asks the pipe client for the machine name
 * at the entered port plus one, then shows the name locked and marks success or failure. Editing
 * the address or the name hides the status again, and GetResult hands back a copy of the bound
 * object.
 */
using Calnenia.Updater.Libs.InterprocessComm;
using System;
using System.Windows.Forms;

namespace Calnenia.Updater.UI.Forms
{
    public partial class AddServerConnectionF : Form
    {
        /// <summary>
        /// Channel the retrieve button uses to call the server; supplied by the caller.
        /// </summary>
        internal PipeClient _PipeClient;
        HelperClasses.UIConfigurationInfo _Config;

        public AddServerConnectionF(PipeClient pipeClient, HelperClasses.UIConfigurationInfo config)
        {
            InitializeComponent();

            _PipeClient = pipeClient;
            _Config = config;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            bsResult.DataSource = new UpdaterServiceResult();

            ctrlServerAddr.DataBindings.Add(nameof(ctrlServerAddr.Text), bsResult, nameof(UpdaterServiceResult.IPAddress), true);
            // Index 0 works because each input box gets exactly this one binding.
            // OnPropertyChanged writes every keystroke into the result instead of waiting for
            // focus to leave.
            ctrlServerAddr.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            ctrlPort.DataBindings.Add(nameof(ctrlPort.Text), bsResult, nameof(UpdaterServiceResult.Port), true);
            ctrlPort.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            ctrlSrvMachName.DataBindings.Add(nameof(ctrlSrvMachName.Text), bsResult, nameof(UpdaterServiceResult.MachineName), true);
            ctrlSrvMachName.DataBindings[0].DataSourceUpdateMode = DataSourceUpdateMode.OnPropertyChanged;

            // The label's resource text is a format string, and its placeholder is filled with the
            // configured hub server port.
            lblDefPort.Text = string.Format(lblDefPort.Text, _Config.GetConfiguration().Settings.HubServerPort);
        }

        private void btnRetrieve_Click(object sender, EventArgs e)
        {
            UpdaterServiceResult result = bsResult.Current as UpdaterServiceResult;
            if (string.IsNullOrEmpty(result.IPAddress))
            {
                MessageBox.Show(this, Resources.sServerNotDefined, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return;
            }
            // The lookup goes to the port above the entered one, so entering 5000 queries 5001. A
            // null port stays null through the addition.
            result.MachineName = _PipeClient.InvokeServerMethod<string>("GetServerMachineName", result.IPAddress, result.Port + 1);

            if (string.IsNullOrEmpty(result.MachineName))
            {
                MessageBox.Show(this, Resources.sMachineNameNotFound, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                ShowError();
                return;
            }

            // The result raises no change events, so the machine name set in code reaches the text
            // box only through this reset.
            bsResult.ResetBindings(false);

            ctrlSrvMachName.ReadOnly = true;

            // Must follow the reset, because refreshing the name box changes its text, which fires
            // ctrlSrvMachName_TextChanged and hides the status labels.
            ShowSuccess();
        }

        private void ctrlServerAddr_TextChanged(object sender, EventArgs e)
        {
            // A new address makes any retrieved name stale, so the name box becomes editable again
            // and the status is hidden.
            ctrlSrvMachName.ReadOnly = false;
            lblStatusImg.Visible = false;
            lblConnStatus.Visible = false;
        }


        private void CtrlPort_TextChanged(object sender, EventArgs e)
        {
            // An emptied port box sets Port to null directly, so the plus-one in the lookup and in
            // GetResult then yields null.
            if (string.IsNullOrEmpty((sender as Control).Text))
            {
                (bsResult.Current as UpdaterServiceResult).Port = null;
            }
        }

        private void ShowError()
        {
            lblConnStatus.Text = Resources.sCouldNotConnect;
            lblConnStatus.ForeColor = System.Drawing.Color.Red;
            lblStatusImg.Image = Resources.failure;
            lblConnStatus.Visible = true;
            lblStatusImg.Visible = true;
        }

        private void ShowSuccess()
        {
            lblConnStatus.Text = Resources.sConnSuccess;
            lblConnStatus.ForeColor = System.Drawing.Color.Green;
            lblStatusImg.Image = Resources.check;
            lblStatusImg.Visible = true;
            lblConnStatus.Visible = true;
        }

        private void ctrlSrvMachName_TextChanged(object sender, EventArgs e)
        {
            lblConnStatus.Visible = false;
            lblStatusImg.Visible = false;
        }

        /// <summary>
        /// Returns a copy of the bound result with one added to Port, so entering 5000 returns
        /// 5001, the port the lookup used, on every call. A null port stays null.
        /// </summary>
        internal UpdaterServiceResult GetResult()
        {
            UpdaterServiceResult result = bsResult.Current as UpdaterServiceResult;
            // HubUrl is copied as it stands; nothing in this form sets it.
            return new UpdaterServiceResult { IPAddress = result.IPAddress, Port = result.Port + 1, MachineName = result.MachineName, HubUrl = result.HubUrl };
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the dialog when it is shown modally.
            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }
    }
}
