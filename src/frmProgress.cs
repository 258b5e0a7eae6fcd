/*
 * Progress window around a ProgressCtrl, with a label showing the current batch number and a
 * single button that means Cancel or Close depending on its text. Setting CurBatch or MaxBatch
 * rewrites the label at once. Init resets the control and the error flag before a run; on close,
 * HasErrors picks the dialog result.
 */
using System;
using System.Windows.Forms;

namespace Green.DbTools
{
	public class frmProgress : System.Windows.Forms.Form
	{
		private System.ComponentModel.Container components = null;
		public System.Windows.Forms.Button _btnClose;
		private System.Windows.Forms.GroupBox _spliter;
		private ProgressCtrl _progressCtrl1;
		private System.Windows.Forms.Label _lblLeft;
	 

		public frmProgress()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this._btnClose = new System.Windows.Forms.Button();
			this._spliter = new System.Windows.Forms.GroupBox();
			this._progressCtrl1 = new Green.DbTools.ProgressCtrl();
			this._lblLeft = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// _btnClose
			// 
			this._btnClose.Location = new System.Drawing.Point(330, 258);
			this._btnClose.Name = "_btnClose";
			this._btnClose.Size = new System.Drawing.Size(112, 23);
			this._btnClose.TabIndex = 3;
			this._btnClose.Text = "Close";
			this._btnClose.UseVisualStyleBackColor = true;
			this._btnClose.Click += new System.EventHandler(this._btnClose_Click);
			// 
			// _spliter
			// 
			this._spliter.Enabled = false;
			this._spliter.Location = new System.Drawing.Point(12, 243);
			this._spliter.Name = "_spliter";
			this._spliter.Size = new System.Drawing.Size(430, 3);
			this._spliter.TabIndex = 5;
			this._spliter.TabStop = false;
			// 
			// _progressCtrl1
			// 
			this._progressCtrl1.Details = "";
			this._progressCtrl1.ErrorCount = 0;
			this._progressCtrl1.Location = new System.Drawing.Point(1, 1);
			this._progressCtrl1.Name = "_progressCtrl1";
			this._progressCtrl1.Size = new System.Drawing.Size(449, 237);
			this._progressCtrl1.SuccessCount = 0;
			this._progressCtrl1.SummaryTileSize = new System.Drawing.Size(80, 35);
			this._progressCtrl1.TabIndex = 4;
			this._progressCtrl1.TotalCount = 4;
			this._progressCtrl1.WarningCount = 0;
			// 
			// _lblLeft
			// 
			this._lblLeft.AutoSize = true;
			this._lblLeft.BackColor = System.Drawing.SystemColors.Window;
			this._lblLeft.Location = new System.Drawing.Point(103, 209);
			this._lblLeft.Name = "_lblLeft";
			this._lblLeft.Size = new System.Drawing.Size(41, 13);
			this._lblLeft.TabIndex = 6;
			this._lblLeft.Text = "_lblLeft";
			// 
			// frmProgress
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.BackColor = System.Drawing.SystemColors.ControlLight;
			this.ClientSize = new System.Drawing.Size(451, 294);
			this.ControlBox = false;
			this.Controls.Add(this._lblLeft);
			this.Controls.Add(this._spliter);
			this.Controls.Add(this._progressCtrl1);
			this.Controls.Add(this._btnClose);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmProgress";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Execution progress";
			this.ResumeLayout(false);
			this.PerformLayout();

		}

		#region Members
		int _maxBatch = 0;
		int _curBatch = 0;

		public int CurBatch
		{
			get { return _curBatch; }
			set 
			{
				_curBatch = value;
				SetCurrentBatch();
			}
		}

		public int MaxBatch
		{
			get { return _maxBatch; }
			set 
			{
				_maxBatch = value; 
				SetCurrentBatch();
			}
		}

		DateTime _start;

		public void StartEstimator()
		{
			_start = DateTime.Now;
		}


		/// <summary>
		/// Synchronized locks on this form, so calls from several threads update the label one at a
		/// time.
		/// </summary>
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public void SetCurrentBatch()
		{
			_lblLeft.Text = String.Format("batch: {0} of {1}", _curBatch, _maxBatch);
		}
		
		public ProgressCtrl ProgressCtrl1
		{
			get { return _progressCtrl1; }
			set { _progressCtrl1 = value; }
		}

		#endregion

		bool _hasErrors = false;

		public bool HasErrors
		{
			get { return _hasErrors; }
			set { _hasErrors = value; }
		}

		public void Init()
		{
			_progressCtrl1.Init();
			_hasErrors = false;
		}

		private void _btnClose_Click(object sender, System.EventArgs e)
		{
			// Exact text match; while the button reads "Cancel" a click aborts the deployment,
			// sets the exit code to -1 and relabels it Close, so the next click closes the form.
			if (_btnClose.Text == "Cancel")
			{
				Program.Deploy.Abort();
				Program._exitCode = -1;
				_btnClose.Text = "Close";
			}
			else
			{
				// Setting DialogResult closes a modal form; Cancel signals that errors occurred.
				this.DialogResult = HasErrors ? DialogResult.Cancel : DialogResult.OK;
			}
		}

	}
}
