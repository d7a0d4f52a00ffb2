namespace TORREBEX.Update
{
    partial class UpdateForm
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdateForm));
            this.lblProgress = new TORREBEX.Controls.hsLabel();
            this.hsLabel2 = new TORREBEX.Controls.hsLabel();
            this.prgAllFile = new TORREBEX.Controls.hsProgressBar();
            this.btnCancel = new TORREBEX.Controls.hsButton();
            this.btnUpdate = new TORREBEX.Controls.hsButton();
            this.btnHide = new TORREBEX.Controls.hsButton();
            this.ntiTaskIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.hsToolTip1 = new TORREBEX.Controls.hsToolTip();
            this.hsPanel1 = new TORREBEX.Controls.hsPanel();
            this.hsPanel6 = new TORREBEX.Controls.hsPanel();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.dgvFileList = new UpgradeDGV();
            this.hsPanel5 = new TORREBEX.Controls.hsPanel();
            this.hsPanel4 = new TORREBEX.Controls.hsPanel();
            this.hsPanel3 = new TORREBEX.Controls.hsPanel();
            this.label1 = new System.Windows.Forms.Label();
            this.hsPanel2 = new TORREBEX.Controls.hsPanel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.hsPanel1.SuspendLayout();
            this.hsPanel6.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.hsPanel4.SuspendLayout();
            this.hsPanel3.SuspendLayout();
            this.hsPanel2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // lblProgress
            // 
            resources.ApplyResources(this.lblProgress, "lblProgress");
            this.lblProgress.Name = "lblProgress";
            // 
            // hsLabel2
            // 
            resources.ApplyResources(this.hsLabel2, "hsLabel2");
            this.hsLabel2.Name = "hsLabel2";
            // 
            // prgAllFile
            // 
            this.prgAllFile.CustomTheme = false;
            this.prgAllFile.ForeColor = System.Drawing.Color.FromArgb(88, 168, 250);
            resources.ApplyResources(this.prgAllFile, "prgAllFile");
            this.prgAllFile.Name = "prgAllFile";
            this.prgAllFile.ShadowColor = System.Drawing.Color.FromArgb(208, 208, 208);
            this.hsToolTip1.SetToolTip(this.prgAllFile, resources.GetString("prgAllFile.ToolTip"));
            // 
            // btnCancel
            // 
            this.btnCancel.Appearance.BackColor = System.Drawing.Color.FromArgb(235, 235, 235);
            this.btnCancel.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(244, 244, 244);
            this.btnCancel.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(181, 226, 250);
            this.btnCancel.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(222, 242, 252);
            this.btnCancel.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)(192));
            this.btnCancel.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1);
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.hsToolTip1.SetToolTip(this.btnCancel, resources.GetString("btnCancel.ToolTip"));
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnUpdate
            // 
            this.btnUpdate.Appearance.BackColor = System.Drawing.Color.FromArgb(235, 235, 235);
            this.btnUpdate.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(244, 244, 244);
            this.btnUpdate.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(181, 226, 250);
            this.btnUpdate.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(222, 242, 252);
            this.btnUpdate.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)(192));
            this.btnUpdate.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1);
            resources.ApplyResources(this.btnUpdate, "btnUpdate");
            this.btnUpdate.Name = "btnUpdate";
            this.hsToolTip1.SetToolTip(this.btnUpdate, resources.GetString("btnUpdate.ToolTip"));
            this.btnUpdate.Click += new System.EventHandler(this.btnUpdate_Click);
            // 
            // btnHide
            // 
            this.btnHide.Appearance.BackColor = System.Drawing.Color.FromArgb(235, 235, 235);
            this.btnHide.Appearance.BackColorDisable = System.Drawing.Color.FromArgb(244, 244, 244);
            this.btnHide.Appearance.BackColorMouseDown = System.Drawing.Color.FromArgb(181, 226, 250);
            this.btnHide.Appearance.BackColorMouseHover = System.Drawing.Color.FromArgb(222, 242, 252);
            this.btnHide.Appearance.FilletStyle = ((TORREBEX.Controls.Helper.FilletStyle)(192));
            this.btnHide.Appearance.OuterBorderWidth = new System.Windows.Forms.Padding(1);
            resources.ApplyResources(this.btnHide, "btnHide");
            this.btnHide.Name = "btnHide";
            this.hsToolTip1.SetToolTip(this.btnHide, resources.GetString("btnHide.ToolTip"));
            this.btnHide.Click += new System.EventHandler(this.btnHide_Click);
            // 
            // ntiTaskIcon
            // 
            resources.ApplyResources(this.ntiTaskIcon, "ntiTaskIcon");
            this.ntiTaskIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ntiTaskIcon_MouseClick);
            // 
            // hsToolTip1
            // 
            this.hsToolTip1.TagEx = null;
            // 
            // hsPanel1
            // 
            this.hsPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.hsPanel1.BackgroundImage = global::TORREBEX.Update.Properties.Resources.back;
            resources.ApplyResources(this.hsPanel1, "hsPanel1");
            this.hsPanel1.Controls.Add(this.hsPanel6);
            this.hsPanel1.Controls.Add(this.hsPanel5);
            this.hsPanel1.Controls.Add(this.hsPanel4);
            this.hsPanel1.Controls.Add(this.hsPanel3);
            this.hsPanel1.Controls.Add(this.hsPanel2);
            this.hsPanel1.CustomTheme = false;
            this.hsPanel1.Name = "hsPanel1";
            // 
            // hsPanel6
            // 
            this.hsPanel6.Controls.Add(this.groupBox1);
            resources.ApplyResources(this.hsPanel6, "hsPanel6");
            this.hsPanel6.Name = "hsPanel6";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.dgvFileList);
            resources.ApplyResources(this.groupBox1, "groupBox1");
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.TabStop = false;
            // 
            // dgvFileList
            // 
            this.dgvFileList.EnabledCheck = true;
            this.dgvFileList.FilenameColwidth = 138;
            this.dgvFileList.ForeColor = System.Drawing.SystemColors.ControlText;
            resources.ApplyResources(this.dgvFileList, "dgvFileList");
            this.dgvFileList.Name = "dgvFileList";
            this.dgvFileList.ShowCheckBox = false;
            this.dgvFileList.TabStop = false;
            // 
            // hsPanel5
            // 
            resources.ApplyResources(this.hsPanel5, "hsPanel5");
            this.hsPanel5.Name = "hsPanel5";
            // 
            // hsPanel4
            // 
            this.hsPanel4.Controls.Add(this.lblProgress);
            this.hsPanel4.Controls.Add(this.prgAllFile);
            this.hsPanel4.Controls.Add(this.hsLabel2);
            resources.ApplyResources(this.hsPanel4, "hsPanel4");
            this.hsPanel4.Name = "hsPanel4";
            // 
            // hsPanel3
            // 
            this.hsPanel3.Controls.Add(this.label1);
            this.hsPanel3.Controls.Add(this.btnHide);
            this.hsPanel3.Controls.Add(this.btnCancel);
            this.hsPanel3.Controls.Add(this.btnUpdate);
            this.hsPanel3.CustomTheme = false;
            resources.ApplyResources(this.hsPanel3, "hsPanel3");
            this.hsPanel3.Name = "hsPanel3";
            // 
            // label1
            // 
            this.label1.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            resources.ApplyResources(this.label1, "label1");
            this.label1.Name = "label1";
            // 
            // hsPanel2
            // 
            this.hsPanel2.Controls.Add(this.pictureBox1);
            this.hsPanel2.CustomTheme = false;
            resources.ApplyResources(this.hsPanel2, "hsPanel2");
            this.hsPanel2.Name = "hsPanel2";
            // 
            // pictureBox1
            // 
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.BackColor = System.Drawing.SystemColors.Control;
            this.pictureBox1.Image = global::TORREBEX.Update.Properties.Resources.left;
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // UpdateForm
            // 
            this.AcceptButton = this.btnUpdate;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BorderWidth = 1;
            this.Controls.Add(this.hsPanel1);
            this.MaximizeBox = false;
            this.Name = "UpdateForm";
            this.Resizable = false;
            this.Deactivate += new System.EventHandler(this.UpdateForm_Deactivate);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.UpdateForm_FormClosing);
            this.Load += new System.EventHandler(this.UpdateForm_Load);
            this.hsPanel1.ResumeLayout(false);
            this.hsPanel6.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.hsPanel4.ResumeLayout(false);
            this.hsPanel3.ResumeLayout(false);
            this.hsPanel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private TORREBEX.Controls.hsLabel lblProgress;
        private TORREBEX.Controls.hsLabel hsLabel2;
        private TORREBEX.Controls.hsProgressBar prgAllFile;
        private TORREBEX.Controls.hsButton btnCancel;
        private TORREBEX.Controls.hsButton btnUpdate;
        private TORREBEX.Controls.hsButton btnHide;
        private System.Windows.Forms.NotifyIcon ntiTaskIcon;
        private TORREBEX.Controls.hsToolTip hsToolTip1;
        private TORREBEX.Controls.hsPanel hsPanel1;
        private TORREBEX.Controls.hsPanel hsPanel4;
        private TORREBEX.Controls.hsPanel hsPanel3;
        private System.Windows.Forms.Label label1;
        private TORREBEX.Controls.hsPanel hsPanel2;
        private System.Windows.Forms.PictureBox pictureBox1;
        private TORREBEX.Controls.hsPanel hsPanel5;
        private TORREBEX.Controls.hsPanel hsPanel6;
        private System.Windows.Forms.GroupBox groupBox1;
        private UpgradeDGV dgvFileList;
    }
}
