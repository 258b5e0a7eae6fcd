/*
 * Collects a SQL Server, a sign-in choice and a target database, then hands them to the shared
 * Program.Deploy object and runs it. Defaults come first from command-line parameters and then
 * from packaged settings. The constructor hooks Program.Deploy's executor events to this form, so
 * progress, errors and completion all update the one progress dialog the form owns. Scripts opened
 * for viewing are tracked in a cache list. ConfigureDeploy prunes that list by access level and
 * passes the rest to the deployment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Web.UI;
using System.Windows.Forms;
using Green.DbTools.Classes;
using Green.EasySql;

namespace Green.DbTools {
    public partial class _frmMain : Form {
        /// <summary>
        /// Resource names whose scripts were already extracted to disk in this session. Each name
        /// is added only once, so a later open reuses the extracted file and any edits made to it.
        /// </summary>
        List<string/*resource*/> _fileCache = new List<string>();
        /// <summary>
        /// Created once and reused for every run; the event handlers below write into it.
        /// </summary>
        readonly frmProgress _progress = new frmProgress();

        /// <summary>
        /// When execute is true, the form deploys at once. If the run starts, the form closes
        /// itself after the progress dialog ends, whatever its result.
        /// </summary>
        public _frmMain(bool execute) {
            InitializeComponent();
            SetControls();
            // Runs before the form is shown, so IsValid is skipped on this path.
            if (execute) Deploy(true);
        }

        void SetControls() {
            // Each field takes the parameter when it is not null, even if it is empty, and
            // otherwise falls back to the setting.
            _txtUser.Text = Program._params.User != null ? Program._params.User : Settings.DefaultUser;
            // Windows sign-in is chosen when the parameters ask for it, or when no user name is
            // set and the setting enables it. For example, user "" with WinAuth true gives Windows
            // sign-in.
            _rbWinAuth.Checked = Program._params.WinAuth || (_txtUser.Text.Length == 0 && Settings.WinAuth);
            _rbSQLAuth.Checked = !_rbWinAuth.Checked;
            _txtPassword.Text = Program._params.Password != null ? Program._params.Password : Settings.DefaultPassword;
            // A server setting of only spaces counts as unset, so "localhost" is used.
            _txtServer.Text = (Program._params.Server != null ? Program._params.Server : (Settings.DefaultServer.Trim().Length > 0 ? Settings.DefaultServer : "localhost"));
            string db = Program._params.Database != null ? Program._params.Database : Settings.DefaultDataBase;

            Text = string.Format("EasySQL {0} package", Settings.OperationType);
            // In Deploy mode the list holds only the "(New Database)" placeholder at index 0, and
            // the name goes into the new-name box. Other modes show the given name as the only
            // entry.
            if (Settings.OperationType == "Deploy") {
                _cmbDatabase.Items.Add("(New Database)");
                _cmbDatabase.SelectedIndex = 0;
                _txtNew.Text = db;
                _txtNew.Visible = true;
            } else {
                // Unhooked before the single item is selected, so the handler that sets the
                // new-name box's visibility never runs in this mode.
                _cmbDatabase.SelectedIndexChanged -= _cmbDatabase_SelectedIndexChanged;
                _cmbDatabase.Items.Add(db);
                _cmbDatabase.SelectedIndex = 0;

            }

            _pbBanner.Image = DrawTextBanner(Settings.Banner, Settings.BannerText);
            _lnkReadme.Visible = Settings.ReadmeResource.Length != 0;
            SetViewScriptMenu();

            Program.Deploy.Executor.Progress += new ScriptExecuter.ProgressHandler(_deploy_Progress);
            Program.Deploy.work_complete += new RunWorkerCompletedEventHandler(_deploy_work_complete);
            Program.Deploy.Executor.Error += Executor_Error;
        }

        /// <summary>
        /// Shows a modal report with the executable's file name, the exception message and the
        /// detail text. It then flags the progress dialog and sets the exit code to -1. ShowDialog
        /// blocks until the report is closed.
        /// </summary>
        void Executor_Error(object sender, Green.EasySql.ErrorEventArgs e)
        {
            Program.SetErrorLog();
            OnError error = new OnError();
            error.Package = Path.GetFileName(Application.ExecutablePath);
            error.ShortError = e.Exception.Message;
            error.ErrorText = e.Info;
            Trace.WriteLine(error.ErrorText);
            error.ShowDialog();

            _progress.HasErrors = true;
            Program._exitCode = -1;
        }

        IScriptViewer _viewer;

        /// <summary>
        /// Built on first access. When the editor is embedded, its assembly is extracted and loaded
        /// and the named control is wrapped; otherwise a plain viewer is used.
        /// </summary>
        public  IScriptViewer Viewer {
            get {
                if (_viewer == null) {
                    if (Settings.TextEditorEmbeded) {
                        string fileName = Utils.Extract("TextEditor.dll");
                        Assembly asm = Assembly.LoadFile(fileName);
                        _viewer = new ExtendedViewer(asm.CreateInstance("Green.DbTools.ViewScriptControl"));
                    } else  {
                        _viewer = new DefaultViewer();
                    }
                    
                }
                return _viewer;
            }

            set { _viewer = value; }
        } 

        /// <summary>
        /// Each script kind whose access is not Hide and whose resource name is not empty gets a
        /// menu entry. Warnings and summary are added as inline text. The Script button is disabled
        /// when the menu stays empty.
        /// </summary>
        void SetViewScriptMenu() {
            if (Settings.SchemaAccess != eAccess.Hide) AddSubMenuItem(Settings.SchemaResource, "schema script", Settings.SchemaAccess);
            if (Settings.DataAccess != eAccess.Hide) AddSubMenuItem(Settings.DataResource, "data script", Settings.DataAccess);
            if (Settings.CustomScriptAccess != eAccess.Hide) AddSubMenuItem(Settings.ExtraResourceBefore, "pre-execution script", Settings.CustomScriptAccess);
            if (Settings.CustomScriptAccess != eAccess.Hide) AddSubMenuItem(Settings.ExtraResourceAfter, "post-execution script ", Settings.CustomScriptAccess);

            if (Settings.IncludeWarnings) AddSubMenuItem(Settings.Warnings, "View warnings");
            if (Settings.IncludeSummary) AddSubMenuItem(Settings.Summary, "View script summary");
            _btnViewScript.Enabled = _mnuViewScript.Items.Count > 0;
        }

        /// <summary>
        /// This overload stores the text itself in Tag, and it is shown directly. The other
        /// overload stores a resource name.
        /// </summary>
        void AddSubMenuItem(string text, string caption) {
            if (string.IsNullOrEmpty(text)) return;
            ToolStripItem item = new ToolStripMenuItem(caption);
            item.Tag = text;
            item.Click += ViewTextClick;
            _mnuViewScript.Items.Add(item);
        }

        void ViewTextClick(object sender, EventArgs e) {
            ToolStripItem item = (sender as ToolStripMenuItem);
            string content = item.Tag.ToString();
            Viewer.ViewText(content, item.Text);
        }

        /// <summary>
        /// Write access gives an "Edit" caption and any other shown level gives "View".
        /// ViewScriptFile_Click reads that prefix to decide whether the file is read-only.
        /// </summary>
        void AddSubMenuItem(string resource, string caption, eAccess access) {
            if (string.IsNullOrEmpty(resource)) return;
            string cap = access == eAccess.Write ? "Edit " + caption : "View " + caption;
            ToolStripItem item = new ToolStripMenuItem(cap);
            item.Tag = resource;
            item.Click += ViewScriptFile_Click;
            _mnuViewScript.Items.Add(item);
        }

        void ViewScriptFile_Click(object sender, EventArgs e) {
            ToolStripItem item = (sender as ToolStripMenuItem);
            string resource = item.Tag.ToString();
            // Used as the file name when the resource was extracted earlier in this session.
            string fileName = Utils.GetFullFileName(resource);


            // The first open extracts and decompresses the resource and records its name, so later
            // opens skip extraction.
            if (!_fileCache.Contains(resource)) {
                fileName = Utils.Decompress(Utils.Extract(resource));
                _fileCache.Add(resource);
            }
            // Read-only unless the caption starts with "Edit", which means access was Write.
            Viewer.View(fileName, !item.Text.StartsWith("Edit"));
        }

        private void _frmMain_Load(object sender, EventArgs e) {
            _btnDeploy.Text = Settings.OperationType;
        }

        /// <summary>
        /// Draws straight onto the given image and returns it. The first line uses a 14pt bold
        /// serif font and later lines a 10pt one, inside a box inset 20 pixels from the left and 5
        /// from the top.
        /// </summary>
        protected Image DrawTextBanner(Image img, string text) {
            Graphics g = Graphics.FromImage(img);
            RectangleF rectf = new RectangleF(new PointF(20, 5), new SizeF(img.Width-15, img.Height-10));
            Font headerFont = new Font(FontFamily.GenericSerif, 14, FontStyle.Bold);
            Font textFont = new Font(FontFamily.GenericSerif, 10, FontStyle.Bold);

            StringReader sr = new StringReader(text);
            string line = sr.ReadLine();
            g.DrawString(line, headerFont, Brushes.Black, rectf);
            // Peek returns -1 once the text is used up, which ends the loop.
            while (sr.Peek() > 0) {
                // Steps down by the previous line's height measured in the header font, plus 2
                // pixels.
                rectf.Y += g.MeasureString(line, headerFont).Height + 2;
                line = sr.ReadLine();
                g.DrawString(line, textFont, Brushes.Black, rectf);
            }

            return img;
        }

        private void _lnkSite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            Process.Start("http://www.tools-vendor.example");
        }

        /// <summary>
        /// Each time the list opens, this connects to master with the current sign-in choices and
        /// reloads the database names. Any failure only marks the server box with an error.
        /// </summary>
        private void cmbDatabase_dropdown(object sender, EventArgs e) {
            SqlConnection conn = Utils.GetConnection(_txtServer.Text, _rbWinAuth.Checked, _txtUser.Text, _txtPassword.Text, "master");
            try {
                _err.Clear();
                _cmbDatabase.DataSource = null;
                conn.Open();
                DataTable lst = new DataTable();

                // Major version 8 reads the older system table; other versions read the catalog
                // view. Both have a name column.
                int serverVersion = Utils.GetServerVersion(conn);
                string tableName = serverVersion==8 ? "master..sysdatabases" : "sys.databases";

                string sql = string.Format("select [name] from {0} ORDER BY [name] ASC", tableName);
                using (SqlDataAdapter ad = new SqlDataAdapter(sql, conn))
                    ad.Fill(lst);
                // In Deploy mode the placeholder row goes back to index 0, so index 0 still means
                // a new database for the selection handler.
                if (Settings.OperationType == "Deploy") {
                    DataRow dr = lst.NewRow();
                    dr[0] = "(New Database)";
                    lst.Rows.InsertAt(dr, 0);
                }
                _cmbDatabase.DataSource = lst;
                _cmbDatabase.DisplayMember = "name";
            } catch {
                _err.SetError(_txtServer, "Can't connect to server");
            } finally {
                conn.Close();
            }

        }

        private void rbSQLAuth_CheckedChanged(object sender, EventArgs e) {
            // Only the SQL sign-in button is wired. Because the two buttons form a group, its
            // Checked state changes on every switch.
            pnlAuth.Visible = (sender as RadioButton).Checked;
        }

        private void _lnkReadMe_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {
            try {
                Process.Start(Program.Deploy.ReadmeFile);
            } catch (System.ComponentModel.Win32Exception ex) {
                MessageBox.Show(string.Format("No application is associated with the readme file ({0})!", Path.GetFileName(Program.Deploy.ReadmeFile)), "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// After trimming, a name may hold letters, hyphens, underscores and whitespace, with
        /// digits only after at least one of those; "--" is rejected. "Sales_01" passes, "01Sales"
        /// fails on the leading digit, and "a--b" fails.
        /// </summary>
        public bool isValidDb(String name) {
            name = name.Trim();
            return Regex.IsMatch(name, @"^[a-z\-_\s][a-z0-9\-_\s]*$", RegexOptions.IgnoreCase) && !name.Contains("--");
        }

        /// <summary>
        /// Rejects blank names and any name that holds "--" or a single quote.
        /// </summary>
        public bool isValidServer(string name) {
            return name.Trim().Length > 0 && !name.Contains("--") && !name.Contains("'");
        }

        /// <summary>
        /// Checks every field before returning, so all error marks show at once. The new-name box
        /// is checked only while it is visible.
        /// </summary>
        public bool IsValid() {
            _err.Clear();
            bool valid = true;
            if (!isValidServer(_txtServer.Text)) {
                _err.SetError(_txtServer, "Invalid server");
                valid = false;
            }

            if (_cmbDatabase.Text.Length == 0) {
                valid = false;
                _err.SetError(_cmbDatabase, "*Required");
            }


            if (_txtNew.Visible && !isValidDb(_txtNew.Text)) {
                valid = false;
                _err.SetError(_txtNew, "Invalid database.");
            }
            return valid;
        }

        private void _btnCancel_Click(object sender, EventArgs e) {
            Close();
        }

        private void _btnDeploy_Click(object sender, EventArgs e) {
            if (!IsValid())
                return;
            
            Deploy(false);
        }

        /// <summary>
        /// ConfigureDeploy runs first so the deployment sees the current choices. When
        /// Execute(true) reports a start, the bar is sized to TotalSteps and the dialog is shown
        /// modally. The form closes when the dialog returns OK or when closeProgress is set.
        /// </summary>
        void Deploy(bool closeProgress) {
            ConfigureDeploy();

            _progress.Init();
            // Handed on before Execute starts the worker, whose first step reports to it at once.
            Program.Deploy.ProgressType = _progress.ProgressCtrl1;

            if (Program.Deploy.Execute(true)) {
                _progress.ProgressCtrl1.ProgressBar.Maximum = Settings.TotalSteps;
                _progress.MaxBatch = Settings.TotalSteps;
                _progress.CurBatch = 0;
                _progress._btnClose.Text = "Cancel";
                if (_progress.ShowDialog() == DialogResult.OK || closeProgress)
                    Close();

            }
        }

        /// <summary>
        /// Scripts without Write access are removed from the cache before it is handed on. With
        /// parameters given, the operation type picks the target name and NewDatabase is left
        /// alone. Otherwise the new-name box's visibility decides both.
        /// </summary>
        void ConfigureDeploy() {
            if (Settings.SchemaAccess != eAccess.Write)  _fileCache.Remove(Settings.SchemaResource);
            if (Settings.DataAccess != eAccess.Write) _fileCache.Remove(Settings.DataResource);
            if (Settings.CustomScriptAccess != eAccess.Write) {
                _fileCache.Remove(Settings.ExtraResourceAfter);
                _fileCache.Remove(Settings.ExtraResourceBefore);
            }
            Program.Deploy.FileCache.AddRange(_fileCache);
            if (Program._params.HasValues) 
                Program.Deploy.Database = Settings.OperationType == "Deploy" ? _txtNew.Text : _cmbDatabase.Text;
            else {
                Program.Deploy.Database = _txtNew.Visible ? _txtNew.Text : _cmbDatabase.Text;
                Program.Deploy.NewDatabase = _txtNew.Visible;
            }

            Program.Deploy.Server = _txtServer.Text;
            Program.Deploy.Password = _txtPassword.Text;
            Program.Deploy.User = _txtUser.Text;
            Program.Deploy.Winauth = _rbWinAuth.Checked;
        }

        /// <summary>
        /// Counts one step per event. The bar's Value stops at Maximum while the count keeps
        /// rising, so extra events cannot push Value out of range.
        /// </summary>
        void _deploy_Progress(object sender, int e) {
            _progress.CurBatch += 1;
            if (_progress.CurBatch <= _progress.ProgressCtrl1.ProgressBar.Maximum)
                _progress.ProgressCtrl1.ProgressBar.Value = _progress.CurBatch;
        }

        void _deploy_work_complete(object sender, RunWorkerCompletedEventArgs e) {
            // A failed background run rethrows its exception here, on the completion callback.
            if (e.Error != null) throw e.Error; 
            _progress._btnClose.Text = "Close";
            _progress.ProgressCtrl1.ProgressBar.Value = _progress.ProgressCtrl1.ProgressBar.Maximum;
            _progress.CurBatch = _progress.MaxBatch;

            // Executor_Error may already have flagged the run; a run without errors stays clean.
            _progress.HasErrors |= Program.Deploy.EndedInError;
        }

        private void _cmbDatabase_SelectedIndexChanged(object sender, EventArgs e) {
            _txtNew.SelectAll();
            // Index 0 is the placeholder only in Deploy mode, so the new-name box shows only then.
            _txtNew.Visible = _cmbDatabase.SelectedIndex == 0 && Settings.OperationType == "Deploy";
        }

        private void _frmMain_FormClosed(object sender, FormClosedEventArgs e) {
            Utils.CleanUp(Settings.TempFolder);
        }

        private void _btnViewScript_Click(object sender, EventArgs e) {
            // Opens the menu just below the button's left edge.
            Point pt = new Point(0, _btnViewScript.Height);
            _mnuViewScript.Show(_btnViewScript, pt);
        }
    }
}
