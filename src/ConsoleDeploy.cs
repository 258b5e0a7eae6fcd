/*
 * Console flavour of the deployment: it plugs a ConsoleProgress into the base Deploy and answers
 * its callbacks without asking the user. Errors set the error flag and propagate, a missing
 * database is created unless the package is an update, and an older server only produces a trace
 * warning.
 */
using System;
using System.Data.SqlClient;
using System.Diagnostics;

namespace Green.DbTools
{
	/// <summary>
	/// Console version of deployment.
	/// StdOut version of progress
	/// </summary>
	public class ConsoleDeploy : Deploy
	{
		public ConsoleDeploy()
		{
			ProgressType = new ConsoleProgress();
		}
		
		public override void OnException(Exception ex)
		{
			_error = true;
			// Sets _error before rethrowing so the flag is recorded even though the exception
			// leaves this method.
			throw ex;
		}

		/// <summary>
		/// Database does not exists. This may be error in the db name.
		/// </summary>
		public override bool OnDataBaseNotExists(SqlConnection con)
		{
			// Ordinal, case-sensitive match: only the exact value "Update" refuses to create the
			// database; any other operation type falls through to creation.
			if (Settings.OperationType == "Update")
			{
				_error = true;
				throw new Exception(String.Format("Database \"{0}\" does not exist. An update procedure cannot take place.", Database));
			}

			DataBaseCreated = true;

			CreateDataBase(Database, con);

			CreateFileGroups(con);

			// Closes the caller's connection once the database and its file groups exist.
			con.Close();

			Trace.WriteLine(String.Format("Database {0} created.", Database));

			return true;
		}

		public override bool OnDatabaseExists()
		{
			return true;
		}

		protected override bool CheckServerVersion(SqlConnection con)
		{
			int version = Utils.GetServerVersion(con.ServerVersion);

			// Warns only when the package's SQL version is newer than the server's, e.g. 11
			// against 10; the method always returns true, so deployment never stops here.
			if (Settings.Version > version)
			{
				Trace.WriteLine(String.Format("Warning! script was created from SQL server with version ({0})\nThis server has version ({1}).\nScript might not be compatible.",Settings.Version, version));
			}
			return true;
		}
	}
}
