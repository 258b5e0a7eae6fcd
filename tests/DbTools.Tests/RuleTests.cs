/*
 * The rules the jobs rest on: switch parsing, Program's fallbacks to the package settings, the
 * temp-file helpers, packing, script execution, console progress, Deploy's branches, the main
 * window's validation and the progress counters.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Green.EasySql;
using Xunit;

namespace Green.DbTools.Tests
{
	/// <summary>
	/// This class shares the StandIn fixture with CommandLineTests through the same collection.
	/// </summary>
	[Collection("package")]
	public class RuleTests
	{
		readonly StandIn _server;

		public RuleTests(StandIn server)
		{
			_server = server;
			// Settings.Manager is static, and xUnit builds a new instance for each test, so this
			// resets any overrides a previous test left behind.
			Settings.Manager = new SettingsOverride(new object[0]);
		}

		[Fact]
		public void SwitchErrorsAreCollected()
		{
			Paramex p = new Paramex(new[] { "/x", "/server:a", "/SERVER:b", "/silent:x", "/user:", "plain" });

			// As the results show, switch names ignore case, so "/SERVER:b" is a repeat and the
			// first value "a" is kept. A value on a flag or an empty value is a syntax error,
			// which leaves Silent false, and an argument without a slash is invalid. Each message
			// ends with a newline, hence the trailing empty string.
			Assert.Equal(string.Join(Environment.NewLine, "Unrecognized parameter 'x'!", "Parameter 'server' can apear only once!", "Syntax error on parameter '/silent:x'.", "Syntax error on parameter '/user:'.", "Invalid parameter 'plain'!", string.Empty), p.Errors);
			Assert.Equal("a", p.Server);
			Assert.False(p.Silent);
		}

		[Fact]
		public void SwitchValuesAndFlagsAreRead()
		{
			// "=" separates a value as ":" does, and flags ignore case. A switch that is not given
			// leaves its property null, and HasValues is false only when no switch is given.
			Paramex p = new Paramex(new[] { "/Server=db1,1433", "/database:Sales", "/WINAUTH", "/errorfile:c:\\x.log" });

			Assert.Equal(string.Empty, p.Errors);
			Assert.Equal("db1,1433", p.Server);
			Assert.Equal("Sales", p.Database);
			Assert.Equal("c:\\x.log", p.ErrorFile);
			Assert.True(p.WinAuth);
			Assert.Null(p.User);
			Assert.True(p.HasValues);
			Assert.False(new Paramex(new string[0]).HasValues);
			Assert.Equal("file.pkg", new Params(new[] { "file.pkg" }, new Param("server")).FileName);
		}

		/// <summary>
		/// Sets the same static state Program uses, then invokes the private SetDeployProperties
		/// through reflection. Each call replaces the settings and switches of the previous one.
		/// </summary>
		static Deploy Configure(string args, params object[] settings)
		{
			Settings.Manager = new SettingsOverride(settings);
			Program._params = new Paramex(args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
			Deploy deploy = new ConsoleDeploy();
			typeof(Program).GetMethod("SetDeployProperties", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { deploy });
			return deploy;
		}

		[Fact]
		public void ProgramFallsBackToThePackageSettings()
		{
			Deploy defaults = Configure(string.Empty, "Server", "  ", "DefaultUser", string.Empty, "WinAuth", true);
			Deploy given = Configure("/server:srv /database:Db /user:u /password:p", "WinAuth", true);

			// With no switches, the blank Server setting falls back to "localhost", and Database
			// and Password come from the package settings. With /user given, Winauth is false even
			// though the WinAuth setting is true.
			Assert.Equal(new object[] { "localhost", "Demo", string.Empty, "Demo#Pass1", true }, new object[] { defaults.Server, defaults.Database, defaults.User, defaults.Password, defaults.Winauth });
			Assert.Equal(new object[] { "srv", "Db", "u", "p", false }, new object[] { given.Server, given.Database, given.User, given.Password, given.Winauth });
		}

		[Fact]
		public void TempFilesAreNamedAndCleanedUp()
		{
			string packed = Utils.DataDir + "Mixed.SQL.gz";
			File.WriteAllBytes(packed, new byte[] { 3, 0 });
			Directory.CreateDirectory(Utils.DataDir + "keep");

			string unpacked = Utils.Decompress(packed);
			Utils.CleanUp(Settings.TempFolder);

			// Decompress writes next to the packed file, lowercasing the name and dropping ".gz".
			// CleanUp removes the files in the folder but keeps its subfolders, and
			// GetServerVersion reads the major part, so "09.00.5000" gives 9.
			Assert.Equal(Utils.DataDir + "mixed.sql", unpacked);
			Assert.Equal(Path.Combine(Utils.DataDir, "schema.sql"), Utils.GetFullFileName("Schema.SQL.gz"));
			Assert.Empty(Directory.GetFiles(Utils.DataDir));
			Assert.True(Directory.Exists(Utils.DataDir + "keep"));
			Assert.Equal(9, Utils.GetServerVersion("09.00.5000"));
			Assert.Equal(10, Utils.GetServerVersion("10.50.1600"));
		}

		[Fact]
		public void PackingRoundTripsInChunks()
		{
			string source = Path.GetTempFileName();
			byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)(i * 7 % 251)).ToArray();
			File.WriteAllBytes(source, data);
			GZipCompress gz = new GZipCompress { InputFile = source, OutputFile = source + ".gz" };
			List<string> steps = new List<string>();
			gz.Progress += (sender, e) => steps.Add(e.Index + "/" + e.Total);

			gz.Compress();
			new GZipCompress { InputFile = source + ".gz", OutputFile = source + ".out" }.Uncompress();

			// The 100000 bytes are packed in three chunks, with four events from index 0 to 3
			// against a total of 3.
			Assert.Equal(new[] { "0/3", "1/3", "2/3", "3/3" }, steps);
			Assert.Equal(data, File.ReadAllBytes(source + ".out"));
		}

		/// <summary>
		/// Each call creates a fresh database, so batches from different tests cannot meet. The
		/// later SqlCommand calls on executer.Connection use it as ExecuteScript leaves it.
		/// </summary>
		ScriptExecuter Executer(string script, List<int> progress)
		{
			string db = StandIn.NewName("Exec");
			_server.Scalar("master", "CREATE DATABASE [" + db + "]");
			string file = Path.GetTempFileName();
			File.WriteAllText(file, script);
			ScriptExecuter executer = new ScriptExecuter { ScriptFile = file, Connection = Utils.GetConnection(_server.Server, false, "sa", StandIn.Password, db) };
			executer.Progress += (sender, e) => progress.Add(e);
			return executer;
		}

		[Fact]
		public void ScriptsSplitAtGoLines()
		{
			List<int> progress = new List<int>();
			// A GO line splits batches whatever its case or surrounding spaces, and the batch
			// between two GO lines with only a blank line is not counted. 'GO' inside a string and
			// GOTO do not split, so three batches run and two rows are inserted.
			ScriptExecuter executer = Executer("CREATE TABLE S (A NVARCHAR(10))\n  go  \nINSERT INTO S VALUES ('GO')\r\nGO\r\n\nGO\nINSERT INTO S VALUES ('GOTO')\nGo", progress);

			Assert.True(executer.ExecuteScript());
			Assert.Equal(new[] { 1, 2, 3 }, progress);
			Assert.Equal(2L, new SqlCommand("SELECT COUNT(*) FROM S", executer.Connection).ExecuteScalar());
		}

		[Fact]
		public void AbortStopsBeforeTheNextBatch()
		{
			List<int> progress = new List<int>();
			ScriptExecuter executer = Executer("CREATE TABLE S (A INT)\nGO\nINSERT INTO S VALUES (1)\nGO", progress);
			// This handler runs after the recording one, so progress still gets 1. Abort set at
			// that point keeps the second batch from running, and ExecuteScript returns false.
			executer.Progress += (sender, e) => executer.Abort = true;

			Assert.False(executer.ExecuteScript());
			Assert.Equal(new[] { 1 }, progress);
			Assert.Equal(0L, new SqlCommand("SELECT COUNT(*) FROM S", executer.Connection).ExecuteScalar());
		}

		[Fact]
		public void FailingBatchIsReportedWithItsText()
		{
			List<int> progress = new List<int>();
			ScriptExecuter executer = Executer("CREATE TABLE S (A INT)\nGO\nINSERT INTO Missing VALUES (1)\nGO\nINSERT INTO S VALUES (1)\nGO", progress);
			Green.EasySql.ErrorEventArgs error = null;
			executer.Error += (sender, e) => error = e;

			Assert.False(executer.ExecuteScript());
			// Info holds the failing batch as it stood between its GO lines, newlines included.
			// The third batch never runs, so S stays empty and progress stops at 1.
			Assert.Equal("\nINSERT INTO Missing VALUES (1)\n", error.Info);
			Assert.Contains("no such table: Missing", error.Exception.Message);
			Assert.Equal(new[] { 1 }, progress);
			Assert.Equal(0L, new SqlCommand("SELECT COUNT(*) FROM S", executer.Connection).ExecuteScalar());
		}

		[Fact]
		public void ConsoleProgressClosesEachStep()
		{
			StringWriter output = new StringWriter();
			TextWriter console = Console.Out;
			// The finally block restores Console.Out even if a call throws, so the writer does not
			// capture other tests' output.
			Console.SetOut(output);
			try
			{
				ConsoleProgress progress = new ConsoleProgress();
				progress.AddProgress("A");
				progress.AddProgress("B");
				progress.EndSuccesfully();
				progress.AddProgress("C");
				progress.EndError();
			}
			finally
			{
				Console.SetOut(console);
			}

			string n = Environment.NewLine;
			// Traced: each AddProgress after the first closes the previous line with the Done
			// marker, even after EndSuccesfully, which is why C is preceded by a lone marker.
			// EndError leaves C's line without one and only adds a newline before its message.
			Assert.Equal("A .........  Done." + n + "B .........  Done." + n + n + "All operations completed successfully." + n + " .........  Done." + n + "C" + n + "Operation completed with errors!" + n, output.ToString());
		}

		[Fact]
		public void DefaultFileGroupAloneAddsNoFile()
		{
			DataTable groups = new DataTable("DatabaseFileGroups");
			groups.Columns.Add("name");
			groups.Columns.Add("is_default", typeof(bool));
			groups.Rows.Add("PRIMARY", true);
			string db = StandIn.NewName("Groups");
			Deploy deploy = Configure(_server.Switches(db), "DatabaseFileGroups", groups, "DbProperties", null);
			// Program.Deploy must be set before Unpack, because Unpack adds each resource to its
			// FileCache.
			Program.Deploy = deploy;
			Window.Unpack();
			string[] files = Directory.GetFiles(_server.DataDir);

			Assert.True(deploy.Execute(false));

			// With only the default PRIMARY group, exactly one new file appears. With DbProperties
			// null, the recovery model stays FULL.
			Assert.Equal(files.Length + 1, Directory.GetFiles(_server.DataDir).Length);
			Assert.Equal("FULL", _server.Scalar("master", "SELECT recovery_model_desc FROM sys.databases WHERE name = @name", db));
			Assert.Equal(3L, _server.Scalar(db, "SELECT COUNT(*) FROM Customers"));
		}

		[Fact]
		public void DataFileNamesSkipThoseThatExist()
		{
			File.WriteAllText(Path.Combine(_server.DataDir, "Sales_data.mdf"), string.Empty);
			File.WriteAllText(Path.Combine(_server.DataDir, "Sales1_data.mdf"), string.Empty);
			SqlConnection con = Utils.GetConnection(_server.Server, false, "sa", StandIn.Password, "master");
			con.Open();

			// Sales and Sales1 files already exist, so the number counts up until the name is free
			// and gives Sales2; Other is free and needs no number.
			Assert.Equal("Sales2_data.mdf", new ConsoleDeploy().GetFileName("Sales", _server.DataDir, con));
			Assert.Equal("Other_data.mdf", new ConsoleDeploy().GetFileName("Other", _server.DataDir, con));
		}

		[Fact]
		public void MainWindowValidatesItsFields()
		{
			Window.Start(string.Empty);
			using (_frmMain form = new _frmMain(false))
			{
				TextBox server = Window.Find<TextBox>(form, "_txtServer");
				TextBox name = Window.Find<TextBox>(form, "_txtNew");
				// The form's ErrorProvider is private, so it is read through reflection to check
				// the messages set on each field.
				ErrorProvider err = (ErrorProvider)typeof(_frmMain).GetField("_err", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
				form.Show();
				// "--" makes the server invalid, and a leading digit makes the database name
				// invalid.
				server.Text = "srv--x";
				name.Text = "01Sales";

				Assert.False(form.IsValid());
				Assert.Equal("Invalid server", err.GetError(server));
				Assert.Equal("Invalid database.", err.GetError(name));
				Assert.True(form.isValidDb(" Sales_01 "));
				Assert.False(form.isValidDb("a--b"));
				// The check of forty letters followed by "!" runs on another task and must return
				// false within five seconds.
				Assert.True(Task.Run(() => Assert.False(form.isValidDb(new string('a', 40) + "!"))).Wait(5000));
				Assert.False(form.isValidServer("  "));
				Assert.False(form.isValidServer("a'b"));
				server.Text = "srv";
				name.Text = "Sales";
				Assert.True(form.IsValid());
			}
		}

		[Fact]
		public void ProgressCountersFollowTheSteps()
		{
			using (ProgressCtrl progress = new ProgressCtrl())
			{
				progress.AddProgress("one");
				progress.AddProgress("two");
				progress.AddProgress("three");
				// After three adds, SuccessCount is 2 because each add after the first counts the
				// step before it; TotalCount stays 0.
				Assert.Equal(new[] { 2, 0, 0 }, new[] { progress.SuccessCount, progress.TotalCount, progress.ErrorCount });

				progress.EndSuccesfully();
				Assert.Equal(3, progress.SuccessCount);

				// EndError takes the last step back off SuccessCount and adds it to ErrorCount.
				progress.EndError();
				Assert.Equal(new[] { 2, 1 }, new[] { progress.SuccessCount, progress.ErrorCount });

				progress.Init();
				// After Init, EndCancel leaves SuccessCount at -1 and ErrorCount at 0.
				progress.EndCancel();
				Assert.Equal(new[] { -1, 0 }, new[] { progress.SuccessCount, progress.ErrorCount });
			}
		}
	}
}
