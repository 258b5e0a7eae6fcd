/*
 * The command-line jobs: package.exe run under mono against the SQL Server stand-in, checked by
 * its output, its exit code (-1 reads 255 here) and what the stand-in then holds.
 */
using System.IO;
using Xunit;

namespace Green.DbTools.Tests
{
	/// <summary>
	/// The "package" collection gives these tests and RuleTests one shared StandIn fixture, and
	/// xUnit runs the tests of one collection one after another, so they share its port and data
	/// folder.
	/// </summary>
	[Collection("package")]
	public class CommandLineTests
	{
		readonly StandIn _server;

		public CommandLineTests(StandIn server)
		{
			_server = server;
		}

		/// <summary>
		/// Each row pairs a switch line with the message the package prints for it; the text is
		/// matched verbatim, so it must follow any change to the parser's messages.
		/// </summary>
		[Theory]
		[InlineData("/silent /x", "Unrecognized parameter 'x'!")]
		[InlineData("/silent /server", "Syntax error on parameter '/server'.")]
		[InlineData("/silent /silent", "Parameter 'silent' can apear only once!")]
		public void SwitchErrorsEndTheRun(string args, string message)
		{
			Run run = Package.Start(args);

			// Passing run.Output as the user message shows what the package printed if the exit
			// code differs.
			Assert.True(255 == run.ExitCode, run.Output);
			Assert.Contains(message, run.Output);
		}

		[Fact]
		public void HelpPrintsUsageInConsoleMode()
		{
			// The "console" variant is a copy of package.exe whose Mode setting is overridden with
			// 1 through a satellite resource assembly.
			Run run = Package.Start("/help", Package.Variant("console", "Mode", 1));

			Assert.Equal(0, run.ExitCode);
			Assert.Contains("package.exe /silent /winauth /user:user /password:password", run.Output);
		}

		[Fact]
		public void SilentDeploymentCreatesTheDatabase()
		{
			string db = StandIn.NewName("Job3");

			Run run = Package.Start("/silent " + _server.Switches(db));

			Assert.Equal(0, run.ExitCode);
			Assert.Contains("Database " + db + " created.", run.Output);
			Assert.Contains("Executing data file .........  Done.", run.Output);
			Assert.Contains("All operations completed successfully.", run.Output);
			Assert.Equal(3L, _server.Scalar(db, "SELECT COUNT(*) FROM Customers"));
			Assert.Equal("post-execution", _server.Scalar(db, "SELECT Step FROM DeployLog WHERE rowid = 2"));
			Assert.Equal("SIMPLE", _server.Scalar("master", "SELECT recovery_model_desc FROM sys.databases WHERE name = @name", db));
			Assert.True(File.Exists(Path.Combine(_server.DataDir, "DemoData_data.mdf")));
		}

		[Fact]
		public void SilentDeploymentGoesOnIntoAnExistingDatabase()
		{
			string db = StandIn.NewName("Job4");
			// The database exists before the run, so the package must not report creating it but
			// must still load its three Orders rows into it.
			_server.Scalar("master", "CREATE DATABASE [" + db + "]");

			Run run = Package.Start("/silent " + _server.Switches(db));

			Assert.Equal(0, run.ExitCode);
			Assert.DoesNotContain("created", run.Output);
			Assert.Equal(3L, _server.Scalar(db, "SELECT COUNT(*) FROM Orders"));
		}

		[Fact]
		public void UpdatePackageRefusesAMissingDatabase()
		{
			string db = StandIn.NewName("Job5");

			// The "update" variant sets OperationType to Update, which needs an existing database;
			// the run must fail without creating one.
			Run run = Package.Start("/silent " + _server.Switches(db), Package.Variant("update", "OperationType", "Update"));

			Assert.Equal(255, run.ExitCode);
			Assert.Contains("Database \"" + db + "\" does not exist. An update procedure cannot take place.", run.Output);
			Assert.False(_server.Exists(db));
		}

		[Fact]
		public void FailingScriptIsReportedAndLogged()
		{
			string db = StandIn.NewName("Job6");
			string log = Path.GetTempFileName();
			_server.Scalar("master", "CREATE DATABASE [" + db + "]");
			// Creating DeployLog beforehand makes the package's own CREATE TABLE DeployLog fail,
			// so the error path is taken. The error file must hold the report, and the missing
			// Customers table shows that no later batch ran.
			_server.Scalar(db, "CREATE TABLE DeployLog (Step NVARCHAR(50))");

			Run run = Package.Start(string.Format("/silent {0} /errorfile:{1}", _server.Switches(db), log));

			Assert.Equal(255, run.ExitCode);
			Assert.Contains("*** Error ****", run.Output);
			Assert.Contains("table DeployLog already exists", run.Output);
			Assert.Contains("Query that caused the error:\nCREATE TABLE DeployLog (Step NVARCHAR(50) NOT NULL)", run.Output);
			Assert.Contains("Operation completed with errors!", run.Output);
			Assert.Contains("Query that caused the error:", File.ReadAllText(log));
			Assert.Null(_server.Scalar(db, "SELECT name FROM sqlite_master WHERE name = 'Customers'"));
		}

		[Theory]
		[InlineData("9.00.5000", 9)]
		[InlineData("8.00.2039", 8)]
		public void OlderServerGetsAWarning(string version, int major)
		{
			using (StandIn older = StandIn.OfVersion(version))
			{
				string db = StandIn.NewName("Job7");

				Run run = Package.Start("/silent " + older.Switches(db));

				Assert.Equal(0, run.ExitCode);
				Assert.Contains(string.Format("Warning! script was created from SQL server with version (10)\nThis server has version ({0}).", major), run.Output);
				Assert.Equal(3L, older.Scalar(db, "SELECT COUNT(*) FROM Customers"));
			}
		}

		[Theory]
		[InlineData(true, "/password:wrong", "Login failed for user 'sa'.")]
		[InlineData(false, "", "SNI")]
		public void UnreachableServerIsReported(bool serverRuns, string extra, string message)
		{
			// With serverRuns false, port 1 on loopback has no listener, so the client fails at
			// the network layer (the "SNI" text). With serverRuns true, the server is reachable
			// and the wrong password gives a login failure.
			string server = serverRuns ? _server.Server : "127.0.0.1,1";

			Run run = Package.Start(string.Format("/silent /server:{0} /database:Job8 /user:sa {1}", server, extra));

			Assert.Equal(255, run.ExitCode);
			Assert.Contains(message, run.Output);
		}

		[Fact]
		public void ConsolePackageWaitsForAKey()
		{
			string db = StandIn.NewName("Job15");

			// The "x" written to standard input answers the package's Console.ReadKey, and the
			// input is then closed; without it the run would wait until Start's timeout.
			Run run = Package.Start(_server.Switches(db), Package.Variant("console", "Mode", 1), "x");

			Assert.Equal(0, run.ExitCode);
			// The lines end in "\n" because the package runs under mono.
			Assert.EndsWith("All operations completed successfully.\nPress any key to exit.\n", run.Output);
		}
	}
}
