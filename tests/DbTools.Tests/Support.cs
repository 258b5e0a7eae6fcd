/*
 * Test support: the SQL Server stand-in on a free loopback port, runs of the built package.exe
 * under mono (also with package settings overridden by a satellite resource assembly, as a package
 * built with other settings), and for in-process window tests the program's static state set the
 * way Program.Main sets it, the packaged scripts unpacked, and a timer that answers modal dialogs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Green.DbTools.Tests
{
	public sealed class StandIn : IDisposable
	{
		public const string Password = "Demo#Pass1";
		static int _names;
		readonly Process _process;
		public readonly int Port;
		public readonly string DataDir;

		/// <summary>
		/// The test build's folder, where package.exe is copied.
		/// </summary>
		public static string Bin
		{
			get { return Path.GetDirectoryName(typeof(StandIn).Assembly.Location); }
		}

		public StandIn() : this("10.50.1600") { }

		/// <summary>
		/// A stand-in that reports another server version.
		/// </summary>
		public static StandIn OfVersion(string version)
		{
			return new StandIn(version);
		}

		StandIn(string version)
		{
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			DataDir = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
			string configuration = new DirectoryInfo(Bin).Parent.Name;
			string dll = Path.Combine(Bin, "..", "..", "..", "..", "..", "stubs", "SqlServer", "bin", configuration, "net10.0", "SqlServer.dll");
			_process = Process.Start(new ProcessStartInfo("dotnet", string.Format("\"{0}\" -port {1} -data \"{2}\" -version {3}", dll, Port, DataDir, version))
			{ UseShellExecute = false, RedirectStandardOutput = true });
			_process.StandardOutput.ReadLine();
		}

		public string Server
		{
			get { return "127.0.0.1," + Port; }
		}

		/// <summary>
		/// A database name no other test uses.
		/// </summary>
		public static string NewName(string job)
		{
			return job + "_" + (char)('a' + _names++ % 26) + "db";
		}

		public string Switches(string database)
		{
			return string.Format("/server:{0} /database:{1} /user:sa /password:{2}", Server, database, Password);
		}

		/// <summary>
		/// The first column of the first row of a query on the stand-in; @name takes name.
		/// </summary>
		public object Scalar(string database, string sql, string name = null)
		{
			SqlConnection con = Utils.GetConnection(Server, false, "sa", Password, database);
			con.ConnectionString += ";Pooling=false";
			using (con)
			using (SqlCommand cmd = new SqlCommand(sql, con))
			{
				cmd.Parameters.AddWithValue("@name", name ?? string.Empty);
				con.Open();
				return cmd.ExecuteScalar();
			}
		}

		public bool Exists(string database)
		{
			return Scalar("master", "SELECT name FROM sys.databases WHERE name = @name", database) != null;
		}

		public void Dispose()
		{
			_process.Kill();
			_process.WaitForExit();
		}
	}

	[CollectionDefinition("package")]
	public class PackageCollection : ICollectionFixture<StandIn>
	{
	}

	public class Run
	{
		public int ExitCode;
		public string Output;
	}

	public static class Package
	{
		/// <summary>
		/// Runs package.exe (from dir, default the test folder) and returns its exit code and
		/// output; the given input answers Console.ReadKey.
		/// </summary>
		public static Run Start(string args, string dir = null, string input = "")
		{
			ProcessStartInfo info = Info(args, dir ?? StandIn.Bin);
			info.RedirectStandardOutput = true;
			info.RedirectStandardError = true;
			info.RedirectStandardInput = true;
			using (Process p = Process.Start(info))
			{
				p.StandardInput.Write(input);
				p.StandardInput.Close();
				var error = p.StandardError.ReadToEndAsync();
				string output = p.StandardOutput.ReadToEnd();
				if (!p.WaitForExit(120000))
					p.Kill();
				return new Run { ExitCode = p.ExitCode, Output = output + error.Result };
			}
		}

		/// <summary>
		/// package.exe in dir under mono, as the README starts it.
		/// </summary>
		public static ProcessStartInfo Info(string args, string dir)
		{
			ProcessStartInfo info = new ProcessStartInfo("mono", "package.exe " + args) { UseShellExecute = false, WorkingDirectory = dir };
			info.EnvironmentVariables["MONO_IOMAP"] = "all";
			info.EnvironmentVariables["LANG"] = "en_US.UTF-8";
			return info;
		}

		/// <summary>
		/// A copy of package.exe whose settings are overridden by an "en" satellite assembly, as
		/// a package built with other settings would hold them.
		/// </summary>
		public static string Variant(string name, params object[] settings)
		{
			string bin = StandIn.Bin;
			string dir = Path.Combine(Path.GetTempPath(), "package-" + name);
			Directory.CreateDirectory(Path.Combine(dir, "en"));
			foreach (string file in Directory.GetFiles(bin, "package.exe*").Concat(Directory.GetFiles(bin, "System.*.dll")))
				File.Copy(file, Path.Combine(dir, Path.GetFileName(file)), true);
			AssemblyName satellite = new AssemblyName("package.resources");
			satellite.CultureInfo = new CultureInfo("en");
			satellite.Version = typeof(Program).Assembly.GetName().Version;
			AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(satellite, AssemblyBuilderAccess.Save, Path.Combine(dir, "en"));
			ModuleBuilder module = builder.DefineDynamicModule("package.resources.dll", "package.resources.dll");
			IResourceWriter writer = module.DefineResource("Green.DbTools.settings.en.resources", string.Empty, ResourceAttributes.Public);
			for (int i = 0; i < settings.Length; i += 2)
				writer.AddResource((string)settings[i], settings[i + 1]);
			builder.Save("package.resources.dll");
			return dir;
		}
	}

	/// <summary>
	/// The package settings with some values replaced, handed in through Settings.Manager.
	/// </summary>
	public class SettingsOverride : ResourceManager
	{
		readonly Hashtable _values = new Hashtable();

		public SettingsOverride(object[] settings) : base("Green.DbTools.settings", typeof(Program).Assembly)
		{
			for (int i = 0; i < settings.Length; i += 2)
				_values[settings[i]] = settings[i + 1];
		}

		public override object GetObject(string name)
		{
			return _values.ContainsKey(name) ? _values[name] : base.GetObject(name);
		}

		public override string GetString(string name)
		{
			return _values.ContainsKey(name) ? (string)_values[name] : base.GetString(name);
		}
	}

	public static class Window
	{
		/// <summary>
		/// Sets the program's state as Program.Main does for a window run.
		/// </summary>
		public static void Start(string args, params object[] settings)
		{
			// The window thread's context, as a form installs it in the program, so the worker's
			// completion runs on this thread and not on the test runner's.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			Settings.Manager = new SettingsOverride(settings);
			Program._params = new Paramex(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			Program.Deploy = new WinDeploy();
			Program._exitCode = 0;
			Unpack();
		}

		/// <summary>
		/// Unpacks the packaged files as Utils.Extract and Decompress do. Extract reads the entry
		/// assembly, which is the test host here, so the deployment finds them in its file cache.
		/// </summary>
		public static void Unpack()
		{
			foreach (string resource in new[] { Settings.SchemaResource, Settings.DataResource, Settings.ExtraResourceBefore, Settings.ExtraResourceAfter, Settings.ReadmeResource })
			{
				string packed = Utils.DataDir + resource;
				using (Stream source = typeof(Program).Assembly.GetManifestResourceStream(resource))
				using (Stream target = File.Create(packed))
					source.CopyTo(target);
				Utils.Decompress(packed);
				Program.Deploy.FileCache.Add(resource);
			}
		}

		public static T Find<T>(Control parent, string name) where T : Control
		{
			return (T)parent.Controls.Find(name, true)[0];
		}

		public static object Call(object target, string method, params object[] args)
		{
			return target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);
		}
	}

	/// <summary>
	/// Answers the modal dialogs that open while it lives: each message box and error dialog is
	/// recorded ("caption: text") and closed with the given answer, and a progress window is
	/// closed once its run has ended.
	/// </summary>
	public sealed class Dialogs : IDisposable
	{
		readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 100 };
		readonly DateTime _end = DateTime.Now.AddSeconds(90);
		readonly HashSet<Form> _answered = new HashSet<Form>();
		public readonly List<string> Seen = new List<string>();
		public DialogResult Answer = DialogResult.OK;
		/// <summary>
		/// Clicks Cancel in a running progress window a moment after it shows this many steps.
		/// </summary>
		public int CancelAtRow;
		DateTime _cancelAt = DateTime.MaxValue;

		public Dialogs()
		{
			_timer.Tick += delegate
			{
				foreach (Form form in Application.OpenForms.Cast<Form>().ToList())
				{
					if (_answered.Contains(form) || form is _frmMain || !form.IsHandleCreated)
						continue;
					frmProgress progress = form as frmProgress;
					if (progress != null && CancelAtRow > 0 && progress.ProgressCtrl1.DgScriptProgress.Rows.Count >= CancelAtRow)
					{
						// By then the worker has left the progress control and runs that step.
						if (_cancelAt == DateTime.MaxValue)
							_cancelAt = DateTime.Now.AddMilliseconds(500);
						else if (DateTime.Now > _cancelAt)
						{
							CancelAtRow = 0;
							progress._btnClose.PerformClick();
						}
					}
					// A run that never ends is closed after a while, so that its test fails and ends.
					if (progress != null && progress._btnClose.Text != "Close" && DateTime.Now < _end)
						continue;
					_answered.Add(form);
					form.BeginInvoke((MethodInvoker)delegate
					{
						OnError error = form as OnError;
						FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic);
						if (error != null)
							Seen.Add(error.Text + ": " + error.ShortError + " | " + error.ErrorText);
						else if (text != null)
							Seen.Add(form.Text + ": " + text.GetValue(form));
						if (progress != null && progress._btnClose.Text != "Close")
							progress._btnClose.PerformClick();
						if (progress != null)
							progress._btnClose.PerformClick();
						else
							form.DialogResult = Answer;
					});
				}
			};
			_timer.Start();
		}

		public void Dispose()
		{
			_timer.Dispose();
		}
	}
}
