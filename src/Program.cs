/*
 * Entry point that parses the switches and then either shows the window-based deployment or runs a
 * console deployment. In both cases it ends the process with an exit code. Static fields hold the
 * state shared with the handlers: the parsed parameters, the active Deploy, and the exit code that
 * error handlers set to -1. PublishException ends the process at once, so a parse error or
 * deployment exception skips every later step. Trace output always goes to the console and, from
 * the first error on, also to the /errorfile log.
 */
using System;
using System.Windows.Forms;
using Green.EasySql;
using System.Diagnostics;
using System.Threading;

namespace Green.DbTools
{
	static class Program
	{
		 public static string _logFile = string.Empty;
		 public static Deploy Deploy = null;
		 public static Paramex _params = null;
		 /// <summary>
		 /// Set to -1 by error handlers and combined with Deploy.EndedInError at the end of Main.
		 /// </summary>
		 public static int _exitCode = 0;

		 [STAThread]
		 static void Main(string[] args)
		 {
			 // remove temp folder
			 Utils.CleanUp(Settings.TempFolder);

			 // Leaves the console writer as the only listener, which SetErrorLog checks for.
			 Trace.Listeners.Clear();
			 Trace.Listeners.Add(new TextWriterTraceListener(Console.Out));
			 try
			 {
				 _params = new Paramex(args);
			 }
			 catch (Exception ex)
			 {
				 PublishException(ex.Message);
			 }

			 // Any unrecognized, repeated or malformed switch ends the run with exit code -1.
			 if (_params.Errors.Length > 0)
				 PublishException(_params.Errors);

			 if (_params.Help)
			 {
				 string help = "package.exe /silent /winauth /user:user /password:password /database:database /server:server /help /errorfile:filename";
				 if (Settings.Mode == RunMode.Console)
					 Trace.WriteLine(help);
				 else
					 MessageBox.Show(help, "Commandline params", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				 // Returns without cleanup or Environment.Exit, so the process ends with exit code
				 // 0.
				 return;
			 }

			 if (Settings.Mode == RunMode.Gui && !_params.Silent)
			 {
				 Application.ThreadException += new ThreadExceptionEventHandler(GUIApplication_ThreadException);
				 Deploy = new WinDeploy();
				 Application.EnableVisualStyles();
				 Application.SetCompatibleTextRenderingDefault(false);
				 // The form is told whether any switch was given, and the dialog is shown only
				 // when none were.
				 _frmMain frm = new _frmMain(_params.HasValues);
				 if (!_params.HasValues)
					 frm.ShowDialog();
			 }
			 else
			 {
				 // Console mode and /silent both take this path; unhandled UI-thread exceptions
				 // here are only logged and do not change the exit code.
				 Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(SilentApplication_ThreadException);

				 Deploy = new ConsoleDeploy();
				 // Must run before the start message, which prints the resolved Server and
				 // Database.
				 SetDeployProperties(Deploy);
				 Deploy.Executor.Error += new EventHandler<ErrorEventArgs>(Executor_Error);

				 Trace.WriteLine(string.Empty);
				 Trace.WriteLine(string.Format("Starting {0} : {1}.{2} silentmode", Settings.OperationType, Deploy.Server, Deploy.Database));
				 
				 try
				 {
					 Deploy.Execute(false);
				 }
				 catch (Exception ex)
				 {
					 PublishException(ex.Message);
				 }
				 // Keeps an interactive console window open; silent runs exit without waiting.
				 if (Settings.Mode == RunMode.Console && !_params.Silent)
				 {
					 Console.WriteLine("Press any key to exit.");
					 Console.ReadKey();
				 }
			 }
			 // Keeps a -1 set by an earlier error event even when EndedInError is false.
			 _exitCode = Deploy.EndedInError ? -1 : _exitCode;
			 Utils.CleanUp(Settings.TempFolder);
			 Environment.Exit(_exitCode);
		 }

		 static void Executor_Error(object sender, ErrorEventArgs e)
		 {
			 // Attaches the log file before writing, so this error text reaches it too.
			 SetErrorLog();
			 _exitCode = -1;
			 Trace.WriteLine(string.Empty);
			 Trace.WriteLine("*** Error ****");
			 Trace.WriteLine(e.Exception.Message);
			 Trace.WriteLine("Query that caused the error:");
			 Trace.WriteLine(e.Info);
			 Trace.WriteLine(string.Empty);
		 }

		 static void PublishException(string ex)
		 {
			 SetErrorLog();
			 // _params is still null when the switches could not be parsed at all.
			 if (_params != null && _params.Silent)
			 {
				 Trace.WriteLine(ex);
				 Trace.Flush();
			 }
			 else
			 {
				 MessageBox.Show(ex, "Error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			 }
			 // Always exits with -1, whether the message went to the trace or to a dialog.
			 Environment.Exit(-1);
		 }

		 static void SetDeployProperties(Deploy deploy)
		 {
			 deploy.Database = _params.Database != null ? _params.Database : Settings.DefaultDataBase;
			 // Falls back from /server to a non-blank default and then to "localhost". For
			 // example, with no switch and a default of "  ", the server becomes "localhost".
			 deploy.Server = _params.Server != null ? _params.Server : Settings.DefaultServer.Trim().Length > 0 ? Settings.DefaultServer : "localhost";
			 deploy.User = _params.User != null ? _params.User : Settings.DefaultUser;
			 deploy.Password = _params.Password != null ? _params.Password : Settings.DefaultPassword;
			 // Integrated login is used when /winauth is given, or when the resolved user is empty
			 // and the default setting asks for it.
			 deploy.Winauth = _params.WinAuth || ((deploy.User.Length == 0) && Settings.WinAuth);
		 }

		 static void SilentApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
		 {
			 SetErrorLog();
			 Trace.WriteLine(e.Exception.Message);
		 }

		 public static void SetErrorLog()
		 {
			 // Requiring exactly one listener adds the file only once, however many errors call
			 // this. Output traced before the first error never reaches the file.
			 if (_params != null && _params.ErrorFile != null && Trace.Listeners.Count == 1)
			 {
				 Trace.Listeners.Add(new TextWriterTraceListener(_params.ErrorFile));
				 Trace.AutoFlush = true;
			 }
		 }

		 /// <summary>
		 /// Unlike the silent handler, this one marks failure and ends the process.
		 /// </summary>
		 static void GUIApplication_ThreadException(object sender, ThreadExceptionEventArgs e)
		 {
			 _exitCode = -1;
			 PublishException(e.Exception.Message);
		 }
	}
}
