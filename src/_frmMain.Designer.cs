namespace Green.DbTools {
    partial class _frmMain {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(_frmMain));
            this.label10 = new System.Windows.Forms.Label();
            this.pnlAuth = new System.Windows.Forms.Panel();
            this._txtPassword = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this._txtUser = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this._rbSQLAuth = new System.Windows.Forms.RadioButton();
            this._rbWinAuth = new System.Windows.Forms.RadioButton();
            this.label1 = new System.Windows.Forms.Label();
            this._txtServer = new System.Windows.Forms.TextBox();
            this._lnkSite = new System.Windows.Forms.LinkLabel();
            this._cmbDatabase = new System.Windows.Forms.ComboBox();
            this.label7 = new System.Windows.Forms.Label();
            this._lnkReadme = new System.Windows.Forms.LinkLabel();
            this._err = new System.Windows.Forms.ErrorProvider(this.components);
            this._pbBanner = new System.Windows.Forms.PictureBox();
            this._txtNew = new System.Windows.Forms.TextBox();
            this._btnViewScript = new System.Windows.Forms.Button();
            this._mnuViewScript = new System.Windows.Forms.ContextMenuStrip(this.components);
            this._pnlControl = new System.Windows.Forms.Panel();
            this._btnCancel = new System.Windows.Forms.Button();
            this._btnDeploy = new System.Windows.Forms.Button();
            this.pnlAuth.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this._err)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this._pbBanner)).BeginInit();
            this._pnlControl.SuspendLayout();
            this.SuspendLayout();
            // 
            // label10
            // 
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new System.Drawing.Point(12, 65);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(153, 23);
            this.label10.TabIndex = 20;
            this.label10.Text = "Check Scripts                                                                                                                                                                                ";
            // 
            // pnlAuth
            // 
            this.pnlAuth.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pnlAuth.Controls.Add(this._txtPassword);
            this.pnlAuth.Controls.Add(this.label5);
            this.pnlAuth.Controls.Add(this.label4);
            this.pnlAuth.Controls.Add(this._txtUser);
            this.pnlAuth.Location = new System.Drawing.Point(195, 185);
            this.pnlAuth.Name = "pnlAuth";
            this.pnlAuth.Size = new System.Drawing.Size(172, 62);
            this.pnlAuth.TabIndex = 28;
            this.pnlAuth.Visible = false;
            // 
            // _txtPassword
            // 
            this._txtPassword.Location = new System.Drawing.Point(59, 31);
            this._txtPassword.Name = "_txtPassword";
            this._txtPassword.PasswordChar = '*';
            this._txtPassword.Size = new System.Drawing.Size(100, 20);
            this._txtPassword.TabIndex = 3;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point(3, 34);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(53, 13);
            this.label5.TabIndex = 2;
            this.label5.Text = "Password";
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point(3, 6);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(29, 13);
            this.label4.TabIndex = 1;
            this.label4.Text = "User";
            // 
            // _txtUser
            // 
            this._txtUser.Location = new System.Drawing.Point(59, 3);
            this._txtUser.Name = "_txtUser";
            this._txtUser.Size = new System.Drawing.Size(100, 20);
            this._txtUser.TabIndex = 0;
            this._txtUser.Text = "sa";
            // 
            // label2
            // 
            this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Underline, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(12, 136);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(153, 23);
            this.label2.TabIndex = 26;
            this.label2.Text = "Deploy to                                                                                                                                                                                      ";
            // 
            // _rbSQLAuth
            // 
            this._rbSQLAuth.AutoSize = true;
            this._rbSQLAuth.Location = new System.Drawing.Point(27, 220);
            this._rbSQLAuth.Name = "_rbSQLAuth";
            this._rbSQLAuth.Size = new System.Drawing.Size(150, 17);
            this._rbSQLAuth.TabIndex = 25;
            this._rbSQLAuth.Text = "SQL Server authentication";
            this._rbSQLAuth.UseVisualStyleBackColor = true;
            this._rbSQLAuth.CheckedChanged += new System.EventHandler(this.rbSQLAuth_CheckedChanged);
            // 
            // _rbWinAuth
            // 
            this._rbWinAuth.AutoSize = true;
            this._rbWinAuth.Checked = true;
            this._rbWinAuth.Location = new System.Drawing.Point(27, 192);
            this._rbWinAuth.Name = "_rbWinAuth";
            this._rbWinAuth.Size = new System.Drawing.Size(139, 17);
            this._rbWinAuth.TabIndex = 24;
            this._rbWinAuth.TabStop = true;
            this._rbWinAuth.Text = "Windows authentication";
            this._rbWinAuth.UseVisualStyleBackColor = true;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(24, 159);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(38, 13);
            this.label1.TabIndex = 23;
            this.label1.Text = "Server";
            // 
            // _txtServer
            // 
            this._txtServer.Location = new System.Drawing.Point(195, 156);
            this._txtServer.Name = "_txtServer";
            this._txtServer.Size = new System.Drawing.Size(172, 20);
            this._txtServer.TabIndex = 22;
            this._txtServer.Text = "localhost";
            // 
            // _lnkSite
            // 
            this._lnkSite.AutoSize = true;
            this._lnkSite.BackColor = System.Drawing.Color.Transparent;
            this._lnkSite.Location = new System.Drawing.Point(257, 55);
            this._lnkSite.Name = "_lnkSite";
            this._lnkSite.Size = new System.Drawing.Size(114, 13);
            this._lnkSite.TabIndex = 34;
            this._lnkSite.TabStop = true;
            this._lnkSite.Text = "www.tools-vendor.example";
            this._lnkSite.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._lnkSite_LinkClicked);
            // 
            // _cmbDatabase
            // 
            this._cmbDatabase.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._cmbDatabase.FormattingEnabled = true;
            this._cmbDatabase.Location = new System.Drawing.Point(195, 259);
            this._cmbDatabase.Name = "_cmbDatabase";
            this._cmbDatabase.Size = new System.Drawing.Size(172, 21);
            this._cmbDatabase.TabIndex = 32;
            this._cmbDatabase.SelectedIndexChanged += new System.EventHandler(this._cmbDatabase_SelectedIndexChanged);
            this._cmbDatabase.DropDown += new System.EventHandler(this.cmbDatabase_dropdown);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(24, 262);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(53, 13);
            this.label7.TabIndex = 31;
            this.label7.Text = "Database";
            // 
            // _lnkReadme
            // 
            this._lnkReadme.AutoSize = true;
            this._lnkReadme.Location = new System.Drawing.Point(199, 88);
            this._lnkReadme.Name = "_lnkReadme";
            this._lnkReadme.Size = new System.Drawing.Size(47, 13);
            this._lnkReadme.TabIndex = 34;
            this._lnkReadme.TabStop = true;
            this._lnkReadme.Text = "Readme";
            this._lnkReadme.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this._lnkReadMe_LinkClicked);
            // 
            // _err
            // 
            this._err.ContainerControl = this;
            // 
            // _pbBanner
            // 
            this._pbBanner.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._pbBanner.Dock = System.Windows.Forms.DockStyle.Top;
            this._pbBanner.Location = new System.Drawing.Point(0, 0);
            this._pbBanner.Name = "_pbBanner";
            this._pbBanner.Size = new System.Drawing.Size(390, 52);
            this._pbBanner.TabIndex = 35;
            this._pbBanner.TabStop = false;
            // 
            // _txtNew
            // 
            this._txtNew.HideSelection = false;
            this._txtNew.Location = new System.Drawing.Point(195, 284);
            this._txtNew.Name = "_txtNew";
            this._txtNew.Size = new System.Drawing.Size(172, 20);
            this._txtNew.TabIndex = 36;
            this._txtNew.Text = "(Specify here)";
            this._txtNew.Visible = false;
            // 
            // _btnViewScript
            // 
            this._btnViewScript.Image = ((System.Drawing.Image)(resources.GetObject("_btnViewScript.Image")));
            this._btnViewScript.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
            this._btnViewScript.Location = new System.Drawing.Point(27, 91);
            this._btnViewScript.Name = "_btnViewScript";
            this._btnViewScript.Size = new System.Drawing.Size(86, 23);
            this._btnViewScript.TabIndex = 37;
            this._btnViewScript.Text = "Script";
            this._btnViewScript.UseVisualStyleBackColor = true;
            this._btnViewScript.Click += new System.EventHandler(this._btnViewScript_Click);
            // 
            // _mnuViewScript
            // 
            this._mnuViewScript.Name = "_mnuViewScript";
            this._mnuViewScript.ShowImageMargin = false;
            this._mnuViewScript.Size = new System.Drawing.Size(36, 4);
            // 
            // _pnlControl
            // 
            this._pnlControl.BackColor = System.Drawing.SystemColors.Control;
            this._pnlControl.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this._pnlControl.Controls.Add(this._btnCancel);
            this._pnlControl.Controls.Add(this._btnDeploy);
            this._pnlControl.Dock = System.Windows.Forms.DockStyle.Bottom;
            this._pnlControl.Location = new System.Drawing.Point(0, 310);
            this._pnlControl.Name = "_pnlControl";
            this._pnlControl.Size = new System.Drawing.Size(390, 50);
            this._pnlControl.TabIndex = 0;
            // 
            // _btnCancel
            // 
            this._btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btnCancel.Location = new System.Drawing.Point(291, 8);
            this._btnCancel.Name = "_btnCancel";
            this._btnCancel.Size = new System.Drawing.Size(75, 23);
            this._btnCancel.TabIndex = 1;
            this._btnCancel.Text = "Exit";
            this._btnCancel.UseVisualStyleBackColor = true;
            this._btnCancel.Click += new System.EventHandler(this._btnCancel_Click);
            // 
            // _btnDeploy
            // 
            this._btnDeploy.Location = new System.Drawing.Point(15, 8);
            this._btnDeploy.Name = "_btnDeploy";
            this._btnDeploy.Size = new System.Drawing.Size(150, 23);
            this._btnDeploy.TabIndex = 0;
            this._btnDeploy.Text = "Deploy";
            this._btnDeploy.UseVisualStyleBackColor = true;
            this._btnDeploy.Click += new System.EventHandler(this._btnDeploy_Click);
            // 
            // _frmMain
            // 
            this.AcceptButton = this._btnDeploy;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this._btnCancel;
            this.ClientSize = new System.Drawing.Size(390, 360);
            this.Controls.Add(this._btnViewScript);
            this.Controls.Add(this._txtNew);
            this.Controls.Add(this._lnkSite);
            this.Controls.Add(this._pbBanner);
            this.Controls.Add(this._lnkReadme);
            this.Controls.Add(this._cmbDatabase);
            this.Controls.Add(this.label7);
            this.Controls.Add(this.pnlAuth);
            this.Controls.Add(this.label2);
            this.Controls.Add(this._rbSQLAuth);
            this.Controls.Add(this._rbWinAuth);
            this.Controls.Add(this.label1);
            this.Controls.Add(this._txtServer);
            this.Controls.Add(this.label10);
            this.Controls.Add(this._pnlControl);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "_frmMain";
            this.Text = "EasySQL Deploy package";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this._frmMain_FormClosed);
            this.Load += new System.EventHandler(this._frmMain_Load);
            this.pnlAuth.ResumeLayout(false);
            this.pnlAuth.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this._err)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this._pbBanner)).EndInit();
            this._pnlControl.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Panel pnlAuth;
        private System.Windows.Forms.TextBox _txtPassword;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.TextBox _txtUser;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.RadioButton _rbSQLAuth;
        private System.Windows.Forms.RadioButton _rbWinAuth;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.TextBox _txtServer;
        private System.Windows.Forms.ComboBox _cmbDatabase;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.LinkLabel _lnkReadme;
        private System.Windows.Forms.LinkLabel _lnkSite;
        private System.Windows.Forms.ErrorProvider _err;
        private System.Windows.Forms.PictureBox _pbBanner;
        private System.Windows.Forms.TextBox _txtNew;
        private System.Windows.Forms.Button _btnViewScript;
        private System.Windows.Forms.ContextMenuStrip _mnuViewScript;
        private System.Windows.Forms.Panel _pnlControl;
        private System.Windows.Forms.Button _btnCancel;
        private System.Windows.Forms.Button _btnDeploy;
    }
}
