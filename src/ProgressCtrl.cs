/*
 * Shows deployment progress in a Windows Forms control. It has a tile list of summary counts, a
 * step grid driven through a GridProgress wrapper, a progress bar and a status image. Deploy code
 * reports through the AbstractProgress calls: Init, then AddProgress and AddLinkContent, then one
 * of EndSuccesfully, EndError or EndCancel. Each call forwards the step to the wrapper and updates
 * the counters. Counter setters write their tile text through Control.Invoke, so updates from a
 * worker thread run on the UI thread, and the tile text is not written while the list view has no
 * window handle. The public entry points are Synchronized, so calls from several threads take
 * turns on the same instance; once the control has a handle, a call from any other thread is
 * posted to the UI thread and not run there, so no caller waits for that thread holding the lock.
 */
using System;
using System.Drawing;
using System.Web;
using System.Web.Caching;
using System.Windows.Forms;

namespace Green.DbTools
{
    /// <summary>
    /// Summary description for Progress.
    /// </summary>
    public class ProgressCtrl:UserControl, AbstractProgress
    {
        /// <summary>
        /// Summary tiles whose Text is rewritten by SetStatus and the counter properties;
        /// SetSummaryItems adds them to the list view in this order.
        /// </summary>
        private ListViewItem status;
        private ListViewItem total;
        private ListViewItem success;
        private ListViewItem warnings;
        private ListViewItem errors;
        private SetTextDlg SetTextEx;
        /// <summary>
        /// Backing values for the warning and remaining-step tiles; assign them through
        /// WarningCount and TotalCount so the tile text follows.
        /// </summary>
        private int _warningCount;
        private int _totalCount;
        
        public ProgressCtrl()
        {
            status = new ListViewItem();
            total = new ListViewItem();
            success = new ListViewItem();
            warnings = new ListViewItem();
            errors = new ListViewItem();

           
            
            // Built first so that every Invoke helper has its delegate before any counter property
            // can run.
            SetTextEx = new SetTextDlg(SetControlText);
            ChangeTextDlg = new VoidDelegate(SetItemText);
            SetProgressBarDelegate = new SetInt(SetBarValue);
            SetProgressBarMaxDelegate = new SetInt(SetIntMax);
            System.Windows.Forms.Control.CheckForIllegalCrossThreadCalls = false;
            InitializeComponent();

            // The wrapper needs the grid and image list that InitializeComponent creates, so it
            // comes after that call, and its images are found by the keys set there.
            _progress = new GridProgress (_dgScriptProgress);
            _progress.EmptyImage = _imgList.Images["transparent"];
            _progress.DoneImage = _imgList.Images["done"];
            _progress.ErrorImage = _imgList.Images["error"];
            _progress.CancelImage = _imgList.Images["error"];
            _progress.ConfigureProgressBox(_boxWorking);

            // Init must follow the wrapper's creation because it calls _progress.Init and resets
            // every counter tile.
            SetSummaryItems();
            Init();
        }
        
        private void SetSummaryItems()
        {
            // The first tile is left blank, in the area where _statusImg sits over the list view;
            // the named tiles follow in display order.
            _lvScriptSummary.Items.AddRange(new ListViewItem[] { new ListViewItem(""), status, total,success,warnings,errors});
        }
        #region Windows Form Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ProgressCtrl));
            _lvScriptSummary = new System.Windows.Forms.ListView();
            _imgList = new System.Windows.Forms.ImageList(components);
            _boxWorking = new System.Windows.Forms.PictureBox();
            _lblDetails = new System.Windows.Forms.Label();
            _dgScriptProgress = new System.Windows.Forms.DataGridView();
            _progressBar = new System.Windows.Forms.ProgressBar();
            _statusImg = new System.Windows.Forms.PictureBox();
            _imgState = new System.Windows.Forms.ImageList(components);
            ((System.ComponentModel.ISupportInitialize)(_boxWorking)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_dgScriptProgress)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(_statusImg)).BeginInit();
            this.SuspendLayout();
            // 
            // _lvScriptSummary
            // 
            this._lvScriptSummary.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)));
            this._lvScriptSummary.AutoArrange = false;
            this._lvScriptSummary.LargeImageList = this._imgList;
            this._lvScriptSummary.Location = new System.Drawing.Point(0, 0);
            this._lvScriptSummary.Name = "_lvScriptSummary";
            this._lvScriptSummary.Scrollable = false;
            this._lvScriptSummary.Size = new System.Drawing.Size(96, 220);
            this._lvScriptSummary.SmallImageList = this._imgList;
            this._lvScriptSummary.TabIndex = 27;
            this._lvScriptSummary.TileSize = new System.Drawing.Size(80, 40);
            this._lvScriptSummary.UseCompatibleStateImageBehavior = false;
            this._lvScriptSummary.View = System.Windows.Forms.View.Tile;
            // 
            // _imgList
            // 
            this._imgList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imgList.ImageStream")));
            this._imgList.TransparentColor = System.Drawing.Color.Transparent;
            this._imgList.Images.SetKeyName(0, "error");
            this._imgList.Images.SetKeyName(1, "done");
            this._imgList.Images.SetKeyName(2, "progress");
            this._imgList.Images.SetKeyName(3, "transparent");
            // 
            // _boxWorking
            // 
            this._boxWorking.BackColor = System.Drawing.SystemColors.Window;
            this._boxWorking.Image = ((System.Drawing.Image)(resources.GetObject("_boxWorking.Image")));
            this._boxWorking.Location = new System.Drawing.Point(105, 3);
            this._boxWorking.Name = "_boxWorking";
            this._boxWorking.Size = new System.Drawing.Size(23, 25);
            this._boxWorking.TabIndex = 26;
            this._boxWorking.TabStop = false;
            // 
            // _lblDetails
            // 
            this._lblDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this._lblDetails.AutoSize = true;
            this._lblDetails.BackColor = System.Drawing.Color.White;
            this._lblDetails.Location = new System.Drawing.Point(100, 193);
            this._lblDetails.Name = "_lblDetails";
            this._lblDetails.Size = new System.Drawing.Size(55, 13);
            this._lblDetails.TabIndex = 24;
            this._lblDetails.Text = "_lblDetails";
            // 
            // _dgScriptProgress
            // 
            this._dgScriptProgress.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this._dgScriptProgress.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this._dgScriptProgress.Location = new System.Drawing.Point(98, 0);
            this._dgScriptProgress.Name = "_dgScriptProgress";
            this._dgScriptProgress.Size = new System.Drawing.Size(323, 208);
            this._dgScriptProgress.TabIndex = 25;
            // 
            // _progressBar
            // 
            this._progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this._progressBar.Location = new System.Drawing.Point(98, 209);
            this._progressBar.Name = "_progressBar";
            this._progressBar.Size = new System.Drawing.Size(323, 11);
            this._progressBar.TabIndex = 23;
            // 
            // _statusImg
            // 
            this._statusImg.BackColor = System.Drawing.SystemColors.Window;
            this._statusImg.Location = new System.Drawing.Point(25, 9);
            this._statusImg.Name = "_statusImg";
            this._statusImg.Size = new System.Drawing.Size(43, 43);
            this._statusImg.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this._statusImg.TabIndex = 28;
            this._statusImg.TabStop = false;
            // 
            // _imgState
            // 
            this._imgState.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("_imgState.ImageStream")));
            this._imgState.TransparentColor = System.Drawing.Color.Transparent;
            this._imgState.Images.SetKeyName(0, "Redo2.png");
            this._imgState.Images.SetKeyName(1, "Check.png");
            this._imgState.Images.SetKeyName(2, "error.png");
            // 
            // ProgressCtrl
            // 
            this.Controls.Add(this._statusImg);
            this.Controls.Add(this._boxWorking);
            this.Controls.Add(this._lvScriptSummary);
            this.Controls.Add(this._lblDetails);
            this.Controls.Add(this._dgScriptProgress);
            this.Controls.Add(this._progressBar);
            this.Name = "ProgressCtrl";
            this.Size = new System.Drawing.Size(421, 220);
            ((System.ComponentModel.ISupportInitialize)(_boxWorking)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_dgScriptProgress)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(_statusImg)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        delegate void SetTextDlg(Control ctrl, string text);
        delegate void SetInt(ProgressBar prg, int value);
        delegate void VoidDelegate(ListViewItem item, string text);
        
        private SetInt SetProgressBarDelegate;
        private SetInt SetProgressBarMaxDelegate;
        private System.Windows.Forms.PictureBox _statusImg;
        private System.Windows.Forms.ListView _lvScriptSummary;
        private System.Windows.Forms.ImageList _imgList;
        private System.Windows.Forms.PictureBox _boxWorking;
        private System.Windows.Forms.Label _lblDetails;
        private System.Windows.Forms.DataGridView _dgScriptProgress;
        private System.Windows.Forms.ProgressBar _progressBar;
        private GridProgress _progress;
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ImageList _imgState;

        internal GridProgress Progress
        {
            get{return _progress;}
            
        }

        public System.Windows.Forms.ListView LvScriptSummary
        {
            get { return _lvScriptSummary; }
        }

        public DataGridView DgScriptProgress
        {
            get { return _dgScriptProgress; }
        }

        public ProgressBar ProgressBar
        {
            get { return _progressBar; }
        }

        public string Details 
        {
            get { return _lblDetails.Text; }
            set { _lblDetails.Text = value; }
        }

        /// <summary>
        /// Synchronized locks on this instance, so a reset cannot interleave with AddProgress or an
        /// End call from another thread.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Init()
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new MethodInvoker(Init)); return; }
            WarningCount = 0;
            // Written to the field directly because the SuccessCount setter rejects negatives.
            // Starting at -1 lets the first AddProgress bring it to 0. Example: three AddProgress
            // calls give 0, 1 and 2, and EndSuccesfully then gives 3. Its tile reads 0 meanwhile.
            _successCount = -1;
            ChangeTextEx(success, "0 success");
            ErrorCount = 0;
            TotalCount = 0;
            // The working indicator is shown again for the new run.
            _boxWorking.Visible = true;
            _progress.Init();
            //Clear Progress
            _dgScriptProgress.Rows.Clear();
            _lblDetails.Text = string.Empty;

            //progressBar
            _progressBar.Value = 0;
            
            SetProgress();
            
        }

        /// <summary>
        /// Marshals a text change to the control's UI thread; without a window handle nothing is
        /// written.
        /// </summary>
        void SetText(Control ctrl, string text)
        {
            if (ctrl.IsHandleCreated)
            {
                ctrl.Invoke(SetTextEx, new object[] { ctrl, text });
            }
            
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void EndCancel()
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new MethodInvoker(EndCancel)); return; }
            _progress.EndCancel();
            SetStatus("Canceled");
            _statusImg.Image = _imgState.Images["Error.png"];
            // Takes back one success; at 0 the setter ignores -1, so the count stays 0.
            SuccessCount -= 1;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void EndError()
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new MethodInvoker(EndError)); return; }
            _progress.EndError();
            SetStatus(" Error ...");
            _statusImg.Image = _imgState.Images["Error.png"];
            // Adds one to the error tile, and the success count drops by one with the same floor
            // at 0 as a cancel.
            ErrorCount = _errorCount + 1;
            SuccessCount -= 1;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void EndSuccesfully()
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new MethodInvoker(EndSuccesfully)); return; }
            _progress.EndSuccesfully();
            SetStatus("Success");
            _statusImg.Image = _imgState.Images["Check.png"];
            // Fills the bar to its current Maximum, and TotalCount is reset so the remaining tile
            // reads 0 left.
            SetProgressBar(_progressBar.Maximum);
            TotalCount = 0;
            // Counts the last step, which no later AddProgress closed; the total tile is then
            // overwritten to show the final success count instead of the steps left.
            SuccessCount += 1;
            total.Text = string.Format("{0} total",_successCount);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void SetProgress()
        {
            SetStatus("Progress...");
            _statusImg.Image = _imgState.Images["Redo2.png"];
        }

        public Size SummaryTileSize
        {
            get
            {
                return _lvScriptSummary.TileSize;
            }
            set
            {
                _lvScriptSummary.TileSize = value;
                // The status image is kept square at the tile height plus 3 pixels; the designer's
                // 80x40 tile gives a 43x43 image.
                _statusImg.Width = value.Height+3;
                _statusImg.Height = value.Height+3;
            }
        }

        public void SetStatus(string msg)
        {
            // Writes the tile directly, without the Invoke used by the counter setters.
            status.Text = msg;
        }

        public int WarningCount
        {
            get
            {
                return _warningCount;
            }
             set
             {
                 _warningCount = value;
                 ChangeTextEx(warnings,string.Format("{0} warnings", value));
             }
        }

        private void ChangeTextEx(ListViewItem item, string text)
        {
            // Before the list view has a handle the text update is dropped, but the backing field
            // has already changed, so later reads still get the right count.
            if (_lvScriptSummary.IsHandleCreated)
            {
                _lvScriptSummary.Invoke(ChangeTextDlg, new object[] { item, text });
            }
            
        }

        private VoidDelegate ChangeTextDlg;
        public int TotalCount
        {
            get
            {
                return _totalCount;
            }
             set
             {
                 // Negatives are ignored, so the first AddProgress after Init, which subtracts one
                 // from 0, leaves the tile at 0 left.
                 if (value < 0) return;
                 _totalCount = value;
                 ChangeTextEx(total,string.Format("{0} left", value));
             }

        }

        private int _errorCount;
        public int ErrorCount
        {
             get
             {
                 return _errorCount;
             }
             set
             {
                  _errorCount = value ;
                 ChangeTextEx(errors,string.Format("{0} errors", value));
             }
        }

        private int _successCount;
        public int SuccessCount
        {
            get
            {
                return _successCount;
            }
            set
            {

                // This floor is what EndCancel and EndError rely on, and it is why Init sets -1
                // through the field.
                if (value < 0) return;
                _successCount = value;
                ChangeTextEx(success,string.Format("{0} success", value));
            }
        }
        /// <summary>
        /// Value and Maximum are set through Invoke on the bar's UI thread; calls made before the
        /// bar has a handle do nothing.
        /// </summary>
        public void SetProgressBar(int value)
        {
            if (_progressBar.IsHandleCreated)
            {
                _progressBar.Invoke(SetProgressBarDelegate, new object[] { _progressBar, value });
            }
        }
        public void SetProgressBarMax(int value)
        {
            if (_progressBar.IsHandleCreated)
            {
                _progressBar.Invoke(SetProgressBarMaxDelegate, new object[] { _progressBar, value });
            }
        }

        /// <summary>
        /// Each new step closes the one before it: the remaining count goes down by one (never
        /// below 0), the success count goes up by one, and the bar restarts at 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddProgress(string title)
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action<string>(AddProgress), title); return; }
            _progress.AddProgress(title);
            TotalCount += -1;
            SuccessCount += 1;
            SetProgressBar(0);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void PrepareCancel()
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new MethodInvoker(PrepareCancel)); return; }
            _progress.PrepareCancel();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddLinkContent(string linkName, string linkContent, int wcount)
        {
            if (IsHandleCreated && InvokeRequired) { BeginInvoke(new Action<string, string, int>(AddLinkContent), linkName, linkContent, wcount); return; }
            // Content is added only when the link name or text is non-empty, and wcount reaches
            // the warning tile only in that case.
            if (linkName.Length > 0 || linkContent.Length >0)
            {
                _progress.AddLinkContent(linkName,linkContent);
                WarningCount += wcount;
            }
        }

        /// <summary>
        /// Targets of the Invoke delegates; they run on the UI thread and only assign the value.
        /// </summary>
        private static void SetControlText(System.Windows.Forms.Control ctrl, string text)
        {
            ctrl.Text = text;
        } 
        private static void SetItemText(System.Windows.Forms.ListViewItem item, string text)
        {
            item.Text = text;
        }
        private static void SetBarValue(System.Windows.Forms.ProgressBar prg, int value)
        {
            prg.Value = value;
        }
        private static void SetIntMax(System.Windows.Forms.ProgressBar prg, int value)
        {
            prg.Maximum= value;
        }
    }
}
