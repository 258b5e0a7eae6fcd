/*
 * Modal error dialog showing a short error, the package name and the full SQL text, each exposed
 * through a property that reads or writes its text box directly. Its Send email button builds a
 * mailto URI from those three texts plus the OS version and hands it to the shell.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Web;
using System.Diagnostics;

namespace Green.DbTools
{
	/// <summary>
	/// Error display with mail possibility
	/// </summary>
	public class OnError : Form
	{
		private System.ComponentModel.IContainer components = null;
		private System.Windows.Forms.Button _btnOk;
		private System.Windows.Forms.TextBox _txtDisplay;
		private System.Windows.Forms.Label _lblError;
		private System.Windows.Forms.Label _lblPackage;
		private System.Windows.Forms.Label _lblQuery;
		private System.Windows.Forms.TextBox _txtErrorShort;
		private System.Windows.Forms.TextBox _txtPackage;
		private System.Windows.Forms.Button _btnEmail;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(OnError));
			this._btnOk = new System.Windows.Forms.Button();
			this._txtDisplay = new System.Windows.Forms.TextBox();
			this._lblError = new System.Windows.Forms.Label();
			this._lblPackage = new System.Windows.Forms.Label();
			this._lblQuery = new System.Windows.Forms.Label();
			this._txtErrorShort = new System.Windows.Forms.TextBox();
			this._txtPackage = new System.Windows.Forms.TextBox();
			this._btnEmail = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _btnOk
			// 
			this._btnOk.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._btnOk.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnOk.Location = new System.Drawing.Point(410, 450);
			this._btnOk.Name = "_btnOk";
			this._btnOk.Size = new System.Drawing.Size(75, 23);
			this._btnOk.TabIndex = 0;
			this._btnOk.Text = "OK";
			this._btnOk.UseVisualStyleBackColor = true;
			// 
			// _txtDisplay
			// 
			this._txtDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
				| System.Windows.Forms.AnchorStyles.Left)
				| System.Windows.Forms.AnchorStyles.Right)));
			this._txtDisplay.BackColor = System.Drawing.SystemColors.Window;
			this._txtDisplay.Location = new System.Drawing.Point(84, 102);
			this._txtDisplay.Multiline = true;
			this._txtDisplay.Name = "_txtDisplay";
			this._txtDisplay.ReadOnly = true;
			this._txtDisplay.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this._txtDisplay.Size = new System.Drawing.Size(401, 331);
			this._txtDisplay.TabIndex = 1;
			// 
			// _lblError
			// 
			this._lblError.AutoSize = true;
			this._lblError.Location = new System.Drawing.Point(12, 18);
			this._lblError.Name = "_lblError";
			this._lblError.Size = new System.Drawing.Size(32, 13);
			this._lblError.TabIndex = 2;
			this._lblError.Text = "Error:";
			// 
			// _lblPackage
			// 
			this._lblPackage.AutoSize = true;
			this._lblPackage.Location = new System.Drawing.Point(12, 60);
			this._lblPackage.Name = "_lblPackage";
			this._lblPackage.Size = new System.Drawing.Size(53, 13);
			this._lblPackage.TabIndex = 3;
			this._lblPackage.Text = "Package:";
			// 
			// _lblQuery
			// 
			this._lblQuery.AutoSize = true;
			this._lblQuery.Location = new System.Drawing.Point(12, 102);
			this._lblQuery.Name = "_lblQuery";
			this._lblQuery.Size = new System.Drawing.Size(62, 13);
			this._lblQuery.TabIndex = 4;
			this._lblQuery.Text = "SQL Query:";
			// 
			// _txtErrorShort
			// 
			this._txtErrorShort.BackColor = System.Drawing.SystemColors.Control;
			this._txtErrorShort.Location = new System.Drawing.Point(84, 15);
			this._txtErrorShort.Multiline = true;
			this._txtErrorShort.Name = "_txtErrorShort";
			this._txtErrorShort.ReadOnly = true;
			this._txtErrorShort.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
			this._txtErrorShort.Size = new System.Drawing.Size(401, 39);
			this._txtErrorShort.TabIndex = 5;
			// 
			// _txtPackage
			// 
			this._txtPackage.BackColor = System.Drawing.SystemColors.Control;
			this._txtPackage.Location = new System.Drawing.Point(84, 60);
			this._txtPackage.Name = "_txtPackage";
			this._txtPackage.ReadOnly = true;
			this._txtPackage.Size = new System.Drawing.Size(401, 20);
			this._txtPackage.TabIndex = 6;
			// 
			// _btnEmail
			// 
			this._btnEmail.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this._btnEmail.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btnEmail.Location = new System.Drawing.Point(329, 450);
			this._btnEmail.Name = "_btnEmail";
			this._btnEmail.Size = new System.Drawing.Size(75, 23);
			this._btnEmail.TabIndex = 7;
			this._btnEmail.Text = "Send email";
			this._btnEmail.UseVisualStyleBackColor = true;
			this._btnEmail.Click += new System.EventHandler(this._btnEmail_Click);
			// 
			// OnError
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(497, 485);
			this.Controls.Add(this._btnEmail);
			this.Controls.Add(this._txtPackage);
			this.Controls.Add(this._txtErrorShort);
			this.Controls.Add(this._lblQuery);
			this.Controls.Add(this._lblPackage);
			this.Controls.Add(this._lblError);
			this.Controls.Add(this._txtDisplay);
			this.Controls.Add(this._btnOk);
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MinimizeBox = false;
			this.MinimumSize = new System.Drawing.Size(505, 519);
			this.Name = "OnError";
			this.ShowInTaskbar = false;
			this.Text = "Package execution error!";
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		public OnError()
		{
			InitializeComponent();
		}

		public OnError(string caption) : this()
		{
			Text = caption;
		}

		public Icon ErrorIcon
		{
			set
			{
				Icon = value;
			}
		}

		public string ShortError
		{
			get
			{
				return _txtErrorShort.Text;
			}
			set
			{
				_txtErrorShort.Text = value;
			}
		}

		public string Package
		{
			get
			{
				return _txtPackage.Text;
			}
			set
			{
				_txtPackage.Text = value;
			}
		}

		public string ErrorText
		{
			get
			{
				return _txtDisplay.Text;
			}
			set
			{
				_txtDisplay.Text = value;
			}
		}

		/// <summary>
		/// The button's DialogResult is Cancel, so the dialog closes after this handler returns,
		/// whether or not a mail client started.
		/// </summary>
		private void _btnEmail_Click(object sender, EventArgs e)
		{
			string body = "{0}\n\n{1}\n\nOS Version: {2}\n\n{3}";

			// UrlEncode turns spaces into '+' and a literal '+' into %2B, so the later Replace
			// turns only encoded spaces back into spaces.
			string bodyText = HttpUtility.UrlEncode(
				String.Format(body,
					_txtPackage.Text,
					_txtErrorShort.Text,
					System.Environment.OSVersion,
					_txtDisplay.Text));

			string subject = HttpUtility.UrlEncode("Package error report");

			try
			{
				// The URI names no recipient; Process.Start opens whatever program handles mailto,
				// and any failure, such as no handler, is shown in a message box.
				Process.Start(String.Format("mailto:?subject={0}&body={1}", subject, bodyText).Replace("+", " "));
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error launching default mail client:\n"+ex.Message,
					"Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}
	}
}
