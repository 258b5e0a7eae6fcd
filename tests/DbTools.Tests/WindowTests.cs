/*
 * The window jobs: the real forms under Xvfb, in this process, with Program._params and
 * Program.Deploy set as Program.Main sets them; modal dialogs are answered by Dialogs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Green.DbTools.Tests
{
	/// <summary>
	/// Putting the class in the "package" xUnit collection makes its tests run one at a time with
	/// the other classes of that collection; the StandIn given to the constructor is that
	/// collection's shared fixture, since the class declares no class fixture.
	/// </summary>
	[Collection("package")]
	public class WindowTests : IDisposable
	{
		/// <summary>
		/// Every test that creates a database names it through StandIn.NewName with its own prefix.
		/// </summary>
		readonly StandIn _server;
		/// <summary>
		/// Open sets this, and so do two tests directly; it stays null in tests that never build a
		/// main window, and then Dispose only pumps messages.
		/// </summary>
		_frmMain _form;

		public WindowTests(StandIn server)
		{
			_server = server;
		}

		public void Dispose()
		{
			// Closes this test's windows for good, so that none stays on the display.
			if (_form != null)
			{
				// The progress form is read through _form's private field, so it has to be
				// disposed while _form still exists.
				Field<frmProgress>("_progress").Dispose();
				_form.Dispose();
			}
			// Pumping pending messages lets the disposals take effect on the display before the
			// next test starts.
			Application.DoEvents();
		}

		/// <summary>
		/// Opens the main window as a run without switches does, aimed at the stand-in.
		/// </summary>
		_frmMain Open(string database, params object[] settings)
		{
			// The settings are passed through as given; UpdatePackageNeedsTheDatabase passes them
			// as name/value pairs such as "OperationType", "Update".
			Window.Start(string.Empty, settings);
			// This is false here. SwitchesWithoutSilentDeployAtOnce passes true, and there
			// construction alone carries out the deployment.
			_form = new _frmMain(false);
			_form.Show();
			Field<TextBox>("_txtServer").Text = _server.Server;
			Field<TextBox>("_txtNew").Text = database;
			return _form;
		}

		/// <summary>
		/// Reads a private instance field of _frmMain from _form by reflection. A misspelled name
		/// makes GetField return null and fails with NullReferenceException; a wrong T fails with
		/// InvalidCastException.
		/// </summary>
		T Field<T>(string name)
		{
			return (T)typeof(_frmMain).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(_form);
		}

		/// <summary>
		/// Seen is read inside the using block, before the watcher is disposed. It holds the dialog
		/// texts raised while the click handler ran.
		/// </summary>
		List<string> Deploy()
		{
			using (Dialogs dialogs = new Dialogs())
			{
				Field<Button>("_btnDeploy").PerformClick();
				return dialogs.Seen;
			}
		}

		[Fact]
		public void MainWindowShowsSettingsAndServerDatabases()
		{
			string db = StandIn.NewName("Job9");
			_server.Scalar("master", "CREATE DATABASE [" + db + "]");
			Open("Demo");

			Assert.Equal("EasySQL Deploy package", _form.Text);
			Assert.Equal("Deploy", Field<Button>("_btnDeploy").Text);
			Assert.Equal("(New Database)", Field<ComboBox>("_cmbDatabase").Text);
			Assert.True(Field<TextBox>("_txtNew").Visible);
			Assert.Equal("sa", Field<TextBox>("_txtUser").Text);
			// The six entries match the six viewer calls that
			// ScriptMenuShowsEachScriptByItsAccessAndEditsRun expects.
			Assert.Equal(6, Field<ContextMenuStrip>("_mnuViewScript").Items.Count);
			Bitmap banner = (Bitmap)Field<PictureBox>("_pbBanner").Image;
			// Two banner pixels differ, so the image is not a single flat colour.
			Assert.NotEqual(banner.GetPixel(0, 0), banner.GetPixel(25, 15));
			Assert.True(Field<Panel>("pnlAuth").Visible);
			// Choosing Windows authentication hides the login panel. The next step switches back
			// so that later steps use the SQL login.
			Field<RadioButton>("_rbWinAuth").Checked = true;
			Assert.False(Field<Panel>("pnlAuth").Visible);
			Field<RadioButton>("_rbSQLAuth").Checked = true;

			// Window.Call invokes the private handler by name, as opening the drop-down would,
			// with a null sender.
			Window.Call(_form, "cmbDatabase_dropdown", null, EventArgs.Empty);

			DataTable list = (DataTable)Field<ComboBox>("_cmbDatabase").DataSource;
			// Each row's first column is a database name, and row 0 is the "(New Database)" entry.
			string[] names = list.Rows.Cast<DataRow>().Select(r => (string)r[0]).ToArray();
			Assert.Equal("(New Database)", names[0]);
			Assert.Contains(db, names);
			Assert.Contains("master", names);

			// Each drop-down hands its connection back to the pool, so none is left open.
			int open = Connections();
			for (int i = 0; i < 10; i++)
				Window.Call(_form, "cmbDatabase_dropdown", null, EventArgs.Empty);
			Assert.InRange(Connections() - open, 0, 1);
		}

		int Connections()
		{
			return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == _server.Port && c.State == TcpState.Established);
		}

		[Fact]
		public void DeployFromTheWindowRunsEveryStep()
		{
			string db = StandIn.NewName("Job10");
			Open(db);

			List<string> dialogs = Deploy();

			Assert.Empty(dialogs);
			Assert.Equal(3L, _server.Scalar(db, "SELECT COUNT(*) FROM Customers"));
			frmProgress progress = Field<frmProgress>("_progress");
			Assert.Equal(7, progress.CurBatch);
			Assert.Equal(7, progress.ProgressCtrl1.ProgressBar.Value);
			Assert.Equal(8, progress.ProgressCtrl1.SuccessCount);
			Assert.Equal(0, progress.ProgressCtrl1.ErrorCount);
			// The "Close" caption together with the hidden main window marks a run that finished
			// without errors.
			Assert.Equal("Close", progress._btnClose.Text);
			Assert.False(progress.HasErrors);
			Assert.False(_form.Visible);
		}

		[Fact]
		public void CancelAbortsTheDeployment()
		{
			string db = StandIn.NewName("Job10c");
			Open(db);
			// The recursive count to 20,000,000 keeps the first batch busy long enough for the
			// cancel to land. The CREATE TABLE after GO is a second batch that should never run.
			File.WriteAllText(Utils.GetFullFileName(Settings.SchemaResource), "WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 20000000) SELECT COUNT(*) FROM c\nGO\nCREATE TABLE Late (Id INT)\nGO\n");
			frmProgress progress = Field<frmProgress>("_progress");

			using (new Dialogs { CancelAtRow = 4 })
				Field<Button>("_btnDeploy").PerformClick();
			// The run has ended when the completion handler fills the bar; the steps alone do not.
			ProgressBar bar = progress.ProgressCtrl1.ProgressBar;
			// Polls every 50 ms, pumping messages, for up to 60 seconds until the bar reaches its
			// maximum.
			for (DateTime end = DateTime.Now.AddSeconds(60); bar.Value < bar.Maximum && DateTime.Now < end; Thread.Sleep(50))
				Application.DoEvents();

			// An aborted run leaves the same -1 exit code as a failing script.
			Assert.Equal(-1, Program._exitCode);
			Assert.Equal("Operation aborted by user.", progress.ProgressCtrl1.DgScriptProgress.Rows.Cast<DataGridViewRow>().Last().Cells[1].Value);
			Assert.False(_server.Exists(db));
		}

		[Fact]
		public void CancelWhileTheWorkerReportsAStepDoesNotHang()
		{
			Exception failure = null;
			// The form lives on its own thread, so a deadlock shows up as a failed Join instead of
			// a hung test run. Being a background thread, it cannot keep the process alive.
			Thread window = new Thread(() =>
			{
				try
				{
					using (Form form = new Form())
					{
						ProgressCtrl progress = new ProgressCtrl();
						form.Controls.Add(progress);
						form.Show();
						// AddProgress is called from a second thread while the window thread is
						// busy sleeping.
						Thread worker = new Thread(() => progress.AddProgress("step")) { IsBackground = true };
						worker.Start();
						// The window thread does not pump meanwhile, as while it runs a click.
						Thread.Sleep(500);
						// EndCancel runs on the window thread while the worker's call is still
						// pending; the test passes only if both finish.
						progress.EndCancel();
						// Pumps until the worker ends, then once more so any queued updates reach
						// the grid.
						while (worker.IsAlive)
							Application.DoEvents();
						Application.DoEvents();
						Assert.Equal(3, progress.DgScriptProgress.Rows.Count);
					}
				}
				catch (Exception ex)
				{
					// An assertion failure on this thread would not fail the test, so it is kept
					// and checked on the test thread after Join.
					failure = ex;
				}
			}) { IsBackground = true };
			window.Start();

			Assert.True(window.Join(20000));
			Assert.Null(failure);
		}

		[Fact]
		public void SwitchesWithoutSilentDeployAtOnce()
		{
			string db = StandIn.NewName("Job11");
			Window.Start(_server.Switches(db));

			// Any dialogs raised during construction, which here includes the deployment, are
			// answered by the watcher.
			using (new Dialogs())
				_form = new _frmMain(true);

			Assert.Equal(3L, _server.Scalar(db, "SELECT COUNT(*) FROM Orders"));
		}

		/// <summary>
		/// An IScriptViewer that records each call as a line of text instead of opening a viewer.
		/// </summary>
		class Recorder : IScriptViewer
		{
			public readonly List<string> Calls = new List<string>();

			public void View(string file, bool asReadOnly)
			{
				// Backslashes are turned into slashes so GetFileName also strips Windows-style
				// folders on Linux; for example "scripts\schema.sql" with asReadOnly false is
				// recorded as "schema.sql editable".
				Calls.Add(Path.GetFileName(file.Replace('\\', '/')) + (asReadOnly ? " read-only" : " editable"));
			}

			public void ViewText(string text, string title)
			{
				Calls.Add(title + ": " + text);
			}
		}

		[Fact]
		public void ScriptMenuShowsEachScriptByItsAccessAndEditsRun()
		{
			string db = StandIn.NewName("Job12");
			Open(db);
			Recorder viewer = new Recorder();
			_form.Viewer = viewer;
			// Fills the form's private cache from Program.Deploy.FileCache before the menu items
			// are clicked.
			Field<List<string>>("_fileCache").AddRange(Program.Deploy.FileCache);

			// Clicks every item in menu order; the expected list below has one entry per item.
			foreach (ToolStripItem item in Field<ContextMenuStrip>("_mnuViewScript").Items)
				item.PerformClick();
			// Appending to the schema script after it was viewed shows that the deployment reads
			// the edited file.
			File.AppendAllText(Utils.GetFullFileName(Settings.SchemaResource), "CREATE TABLE Edited (Id INT)\nGO\n");
			Deploy();

			Assert.Equal(new[] { "schema.sql editable", "data.sql read-only", "pre.sql read-only", "post.sql read-only", "View warnings: " + Settings.Warnings, "View script summary: " + Settings.Summary }, viewer.Calls);
			Assert.Equal("Edited", _server.Scalar(db, "SELECT name FROM sqlite_master WHERE name = 'Edited'"));
		}

		[Fact]
		public void EmbeddedEditorShowsTheScript()
		{
			// Starts the built package as a separate process, in its "editor" variant, and drives
			// it from outside with xdotool.
			using (Process package = Process.Start(Package.Info(string.Empty, Package.Variant("editor", "TextEditorEmbeded", true))))
			{
				try
				{
					// Waits for the visible main window by its exact title and keeps its window id
					// for the later commands.
					string main = XDoTool("search --sync --onlyvisible --name \"^EasySQL Deploy package$\"");
					Thread.Sleep(1500);
					XDoTool("windowraise " + main);
					// The clicks use fixed coordinates inside the main window, and the pauses give
					// the window time to react between them.
					XDoTool("mousemove --window " + main + " 80 110 click 1");
					Thread.Sleep(1000);
					XDoTool("mousemove --window " + main + " 110 135 click 1");

					// Passes once any window titled exactly schema.sql appears.
					Assert.NotEqual(string.Empty, XDoTool("search --sync --name \"^schema.sql$\""));
				}
				finally
				{
					package.Kill();
				}
			}
		}

		[Theory]
		[InlineData("/help", "Commandline params", 0)]
		[InlineData("/x", "Error", 255)]
		public void GuiPackageAnswersSwitchesInAMessageBox(string args, string caption, int exitCode)
		{
			using (Process package = Process.Start(Package.Info(args, StandIn.Bin)))
			{
				Assert.NotEqual(string.Empty, XDoTool("search --sync --onlyvisible --name \"^" + caption + "$\""));
				// "%1" is the first window found by the chained search, so the click lands 5
				// pixels inside the OK window.
				XDoTool("search --onlyvisible --name \"^OK$\" mousemove --window %1 5 5 click 1");

				Assert.True(package.WaitForExit(30000));
				// Per the inline data, /help exits with 0 and the unknown /x exits with 255.
				Assert.Equal(exitCode, package.ExitCode);
			}
		}

		static string XDoTool(string args)
		{
			// timeout stops xdotool after 30 seconds, so a --sync search that never matches ends
			// with empty output instead of blocking.
			using (Process p = Process.Start(new ProcessStartInfo("timeout", "30 xdotool " + args) { UseShellExecute = false, RedirectStandardOutput = true }))
			{
				string output = p.StandardOutput.ReadToEnd().Trim();
				p.WaitForExit();
				// Only the first line is returned, for example the first matching window id; empty
				// output yields "".
				return output.Split('\n')[0];
			}
		}

		[Fact]
		public void ReadmeLinkUnpacksTheReadmeForTheShell()
		{
			Open("Demo");

			List<string> dialogs;
			using (Dialogs watcher = new Dialogs())
			{
				Window.Call(_form, "_lnkReadMe_LinkClicked", null, null);
				dialogs = watcher.Seen;
			}

			Assert.Contains("Demo database package", File.ReadAllText(Program.Deploy.ReadmeFile));
			// The readme is written to disk before the shell is asked to open it, so the file
			// exists even though the only dialog reports the failed launch.
			Assert.Equal(new[] { "Error: No application is associated with the readme file (readme.txt)!" }, dialogs);
		}

		[Fact]
		public void SendEmailHandsAMailtoUriToTheShell()
		{
			OnError error = new OnError { Package = "package.exe", ShortError = "failed", ErrorText = "SELECT 1" };

			using (Dialogs watcher = new Dialogs())
			{
				// Window.Call works on any form, here the error window, with a null sender.
				Window.Call(error, "_btnEmail_Click", null, EventArgs.Empty);
				Assert.StartsWith("Error: Error launching default mail client:", Assert.Single(watcher.Seen));
			}
		}

		[Fact]
		public void NewDatabaseThatExistsIsRefused()
		{
			string db = StandIn.NewName("Job4w");
			_server.Scalar("master", "CREATE DATABASE [" + db + "]");
			Open(db);

			List<string> dialogs = Deploy();

			Assert.Equal(new[] { "Error: The Database \"" + db + "\" already exists." + Environment.NewLine + "Deploy failed." }, dialogs);
			// The existing database has no Customers table, so nothing was deployed into it.
			Assert.Null(_server.Scalar(db, "SELECT name FROM sqlite_master WHERE name = 'Customers'"));
		}

		[Fact]
		public void UpdatePackageNeedsTheDatabase()
		{
			string db = StandIn.NewName("Job5w");
			Window.Start(string.Empty, "OperationType", "Update", "DataBase", db);
			_form = new _frmMain(false);
			_form.Show();
			Field<TextBox>("_txtServer").Text = _server.Server;

			Assert.Equal("EasySQL Update package", _form.Text);
			Assert.Equal("Update", Field<Button>("_btnDeploy").Text);
			Assert.False(Field<TextBox>("_txtNew").Visible);
			Assert.Equal(db, Field<ComboBox>("_cmbDatabase").Text);
			Assert.Equal(new[] { "Error: Database \"" + db + "\"does not exist." + Environment.NewLine + "You can't perform an update procedure." }, Deploy());
			Assert.False(Program.Deploy.NewDatabase);
		}

		[Fact]
		public void FailingScriptShowsTheErrorAndDropsTheNewDatabase()
		{
			string db = StandIn.NewName("Job6w");
			Open(db);
			// The unterminated CREATE TABLE makes SQLite report incomplete input.
			File.WriteAllText(Utils.GetFullFileName(Settings.SchemaResource), "CREATE TABLE Broken (\nGO\n");

			List<string> dialogs = Deploy();

			Assert.StartsWith("Package execution error!: SQLite Error 1: 'incomplete input'.", Assert.Single(dialogs));
			// The dialog ends with the failing batch's text after "| ".
			Assert.EndsWith("| CREATE TABLE Broken (\n", dialogs[0]);
			Assert.Equal(-1, Program._exitCode);
			Assert.False(_server.Exists(db));
			Assert.Equal(1, Field<frmProgress>("_progress").ProgressCtrl1.ErrorCount);
		}

		[Fact]
		public void ExceptionOnTheWorkerFailsTheRunAndDropsTheNewDatabase()
		{
			string db = StandIn.NewName("Job6x");
			Open(db);
			// Removing the data script makes the worker throw during the run.
			File.Delete(Utils.GetFullFileName(Settings.DataResource));
			frmProgress progress = Field<frmProgress>("_progress");
			DataGridViewRowCollection rows = progress.ProgressCtrl1.DgScriptProgress.Rows;
			List<string> dialogs;
			// The completion handler rethrows the exception, which Mono drops; the window is
			// closed here once the run has shown how it ended.
			using (System.Windows.Forms.Timer ended = new System.Windows.Forms.Timer { Interval = 100 })
			{
				// Ticks run on the window thread while the click is being handled. Once the last
				// grid row reports completion, the caption is set to "Close", as a finished run
				// sets it.
				ended.Tick += delegate
				{
					if (rows.Count > 0 && ((string)rows[rows.Count - 1].Cells[1].Value).Contains("completed"))
						progress._btnClose.Text = "Close";
				};
				ended.Start();
				dialogs = Deploy();
			}

			Assert.Empty(dialogs);
			Assert.Equal("Operation completed with errors.", rows[rows.Count - 1].Cells[1].Value);
			Assert.False(_server.Exists(db));
		}

		[Fact]
		public void OlderServerAsksBeforeDeploying()
		{
			using (StandIn older = StandIn.OfVersion("9.00.5000"))
			{
				string db = StandIn.NewName("Job7w");
				Open(db);
				Field<TextBox>("_txtServer").Text = older.Server;

				List<string> dialogs;
				// Answering No to the version question leaves the older server without the
				// database.
				using (Dialogs watcher = new Dialogs { Answer = DialogResult.No })
				{
					Field<Button>("_btnDeploy").PerformClick();
					dialogs = watcher.Seen;
				}

				Assert.StartsWith("SQL Server version conflict: The package was generated from a SQL Server version (10) database.\nThe selected server has installed SQL Server version (9).", Assert.Single(dialogs));
				Assert.False(older.Exists(db));
			}
		}

		[Fact]
		public void RefusedLoginIsShown()
		{
			Open(StandIn.NewName("Job8w"));
			// The error names sa, the user name the main window shows by default.
			Field<TextBox>("_txtPassword").Text = "wrong";

			Assert.StartsWith("Error: Login failed for user 'sa'.", Assert.Single(Deploy()));
		}
	}
}
