namespace Calnenia.Updater.UI.Forms
{
    partial class AddServerConnectionF
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddServerConnectionF));
            this.label1 = new System.Windows.Forms.Label();
            this.ctrlServerAddr = new System.Windows.Forms.TextBox();
            this.ctrlSrvMachName = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.btnRetrieve = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.lblDefPort = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.ctrlPort = new System.Windows.Forms.NumericUpDown();
            this.lblStatusImg = new System.Windows.Forms.Label();
            this.lblConnStatus = new System.Windows.Forms.Label();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnOK = new System.Windows.Forms.Button();
            this.bsResult = new System.Windows.Forms.BindingSource(this.components);
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ctrlPort)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsResult)).BeginInit();
            this.SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // ctrlServerAddr
            // 
            resources.ApplyResources(this.ctrlServerAddr, "ctrlServerAddr");
            this.ctrlServerAddr.Name = "ctrlServerAddr";
            this.ctrlServerAddr.TextChanged += new System.EventHandler(this.ctrlServerAddr_TextChanged);
            // 
            // ctrlSrvMachName
            // 
            resources.ApplyResources(this.ctrlSrvMachName, "ctrlSrvMachName");
            this.ctrlSrvMachName.Name = "ctrlSrvMachName";
            this.ctrlSrvMachName.TextChanged += new System.EventHandler(this.ctrlSrvMachName_TextChanged);
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.Name = "label2";
            // 
            // btnRetrieve
            // 
            resources.ApplyResources(this.btnRetrieve, "btnRetrieve");
            this.btnRetrieve.Name = "btnRetrieve";
            this.btnRetrieve.UseVisualStyleBackColor = true;
            this.btnRetrieve.Click += new System.EventHandler(this.btnRetrieve_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.lblDefPort);
            this.groupBox1.Controls.Add(this.label3);
            this.groupBox1.Controls.Add(this.ctrlPort);
            this.groupBox1.Controls.Add(this.lblStatusImg);
            this.groupBox1.Controls.Add(this.lblConnStatus);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.btnRetrieve);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.ctrlSrvMachName);
            this.groupBox1.Controls.Add(this.ctrlServerAddr);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // lblDefPort
            // 
            resources.ApplyResources(this.lblDefPort, "lblDefPort");
            this.lblDefPort.Name = "lblDefPort";
            // 
            // label3
            // 
            resources.ApplyResources(this.label3, "label3");
            this.label3.Name = "label3";
            // 
            // ctrlPort
            // 
            resources.ApplyResources(this.ctrlPort, "ctrlPort");
            this.ctrlPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.ctrlPort.Name = "ctrlPort";
            this.ctrlPort.TextChanged += new System.EventHandler(this.CtrlPort_TextChanged);
            // 
            // lblStatusImg
            // 
            this.lblStatusImg.Image = Resources.check;
            resources.ApplyResources(this.lblStatusImg, "lblStatusImg");
            this.lblStatusImg.Name = "lblStatusImg";
            // 
            // lblConnStatus
            // 
            resources.ApplyResources(this.lblConnStatus, "lblConnStatus");
            this.lblConnStatus.Name = "lblConnStatus";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnOK
            // 
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += new System.EventHandler(this.btnOK_Click);
            // 
            // AddServerConnectionF
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.groupBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Name = "AddServerConnectionF";
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ctrlPort)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.bsResult)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox ctrlServerAddr;
        private System.Windows.Forms.TextBox ctrlSrvMachName;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button btnRetrieve;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnOK;
        private System.Windows.Forms.Label lblConnStatus;
        private System.Windows.Forms.Label lblStatusImg;
        private System.Windows.Forms.BindingSource bsResult;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown ctrlPort;
        private System.Windows.Forms.Label lblDefPort;
    }
}
