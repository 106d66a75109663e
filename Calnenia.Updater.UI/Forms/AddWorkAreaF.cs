/*
 * Dialog for creating or editing a WorkArea through a detached copy. On load it fills the product
 * list, shows either the numeric or the text version box depending on IsCustom, and binds the
 * controls to a WorkAreaProxy built from the WorkArea. Save commits the edits and keeps the dialog
 * open unless the chosen folder exists. The WorkArea itself changes only when ApplyWorkAreaValues
 * copies the proxy back, so a cancelled dialog leaves it as it was.
 */
using Calnenia.Updater.Libs.Applications;
using Calnenia.Updater.Libs.Configuration;
using System;
using System.Windows.Forms;

namespace Calnenia.Updater.UI.Forms
{
    public partial class AddWorkAreaF : Form
    {
        /// <summary>
        /// The WorkArea being created or edited; the bindings never touch it directly.
        /// </summary>
        private WorkArea _WorkArea;

        /// <summary>
        /// Holds the four editable fields so the bindings change a copy rather than the WorkArea.
        /// </summary>
        private class WorkAreaProxy
        {
            public WorkAreaProxy(WorkArea workArea)
            {
                Alias = workArea.Alias;
                ProductName = workArea.ProductName;
                Version = workArea.Version;
                URI = workArea.URI;
            }

            public string Alias { get; set; }
            public string ProductName { get; set; }

            public string Version { get; set; }
            public string URI { get; set; }
        }

        /// <summary>
        /// Create a new WorkArea from scratch
        /// </summary>
        public AddWorkAreaF()
        {
            InitializeComponent();
            _WorkArea = new WorkArea() { Origin = WorkArea.OriginEnum.User };
        }

        /// <summary>
        /// Create the dialog with a partially created WorkArea
        /// </summary>
        /// <param name="workArea"></param>
        public AddWorkAreaF(WorkArea workArea) : this()
        {
            // Replaces the User-origin default that the chained constructor created.
            _WorkArea = workArea;
        }

        /// <summary>
        /// Order matters here. Products must be listed before the SelectedItem binding so the bound
        /// name can match an item, and the proxy must exist before any binding refers to
        /// bsWorkArea.
        /// </summary>
        private void AddWorkAreaF_Load(object sender, EventArgs e)
        {
            SetControlProperties();
            SetDatasource();
            SetDataBindings();
        }

        private void SetControlProperties()
        {
            var productNames = ProductsManager.GetRegisteredProducts();

            this.ctrlProductName.Items.AddRange(productNames.ToArray());
            this.ctrlCustomVersion.Minimum = 0;
            // Only one version box is shown: the numeric one for custom work areas, the text one
            // otherwise.
            this.ctrlCustomVersion.Visible = _WorkArea.IsCustom;
            this.ctrlVersion.Visible = _WorkArea.IsCustom == false;
        }

        private void SetDatasource()
        {
            this.bsWorkArea.DataSource = new WorkAreaProxy(_WorkArea);
        }

        private void SetDataBindings()
        {
            this.ctrlAlias.DataBindings.Add(new Binding(nameof(ctrlAlias.Text), bsWorkArea, nameof(WorkAreaProxy.Alias), true, DataSourceUpdateMode.OnPropertyChanged));
            this.ctrlProductName.DataBindings.Add(new Binding(nameof(ctrlProductName.SelectedItem), bsWorkArea, nameof(WorkAreaProxy.ProductName), true, DataSourceUpdateMode.OnPropertyChanged));
            if (_WorkArea.IsCustom == false)
            {
                this.ctrlVersion.DataBindings.Add(new Binding(nameof(ctrlVersion.Text), bsWorkArea, nameof(WorkAreaProxy.Version), true, DataSourceUpdateMode.OnPropertyChanged));
            }
            else
            {
                // Value is a decimal that the binding's formatting converts to and from the string
                // Version, so custom versions are numbers of at least 0 held as text.
                this.ctrlCustomVersion.DataBindings.Add(new Binding(nameof(ctrlCustomVersion.Value), bsWorkArea, nameof(WorkAreaProxy.Version), true, DataSourceUpdateMode.OnPropertyChanged));
            }
            this.ctrlURI.DataBindings.Add(new Binding(nameof(ctrlURI.Text), bsWorkArea, nameof(WorkAreaProxy.URI), true, DataSourceUpdateMode.OnPropertyChanged));
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            // Commits pending edits to the proxy before the path check reads it. Mono pushes no
            // SelectedItem change through its binding, so the product is written here.
            ctrlProductName.DataBindings[0].WriteValue();
            bsWorkArea.EndEdit();

            // On failure the message has already been shown, and the dialog stays open for
            // correction.
            if (ValidateData() == false) return;

            DialogResult = DialogResult.OK;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private bool ValidateData()
        {
            WorkAreaProxy workArea = bsWorkArea.Current as WorkAreaProxy;

            // Directory.Exists is false for a null or empty path, so a blank URI also fails this
            // check.
            if (System.IO.Directory.Exists(workArea.URI) == false)
            {
                MessageBox.Show(this, Resources.sPathNotValid, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Hand);
                return false;
            }
            return true;
        }

        private void button1_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    // Setting Text is enough, because the OnPropertyChanged binding writes the
                    // path into the proxy.
                    ctrlURI.Text = dlg.SelectedPath;
                }
            }
        }

        public void ApplyWorkAreaValues()
        {
            WorkAreaProxy workAreaEdited = bsWorkArea.Current as WorkAreaProxy;
            _WorkArea.Alias = workAreaEdited.Alias;
            _WorkArea.ProductName = workAreaEdited.ProductName;
            _WorkArea.Version = workAreaEdited.Version ?? (_WorkArea.IsCustom ? "0" : "0.0.0.0");
            _WorkArea.URI = workAreaEdited.URI;
        }
    }
}
