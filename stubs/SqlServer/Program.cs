/*
 * Stand-in for SQL Server, for running and testing the package where no SQL Server can be had.
 * It speaks TDS 7.4 on loopback (PRELOGIN without encryption, LOGIN7 with SQL authentication,
 * SQL batches and RPC requests) and keeps every database in a SQLite file in its data folder; the
 * list of databases, their file groups and files live in master.sqlite there. The statements the
 * package sends for databases, file groups, files and the catalog are answered here; every other
 * statement runs in SQLite on the session's current database.
 *
 * Options: -port N (1433), -data DIR (a folder under the temp path), -version V (10.50.1600),
 *          -user NAME (sa), -password TEXT (the package's DefaultPassword).
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public class Options
	{
		public int Port = 1433;
		public string Data = Path.Combine(Path.GetTempPath(), "sqlserver-standin");
		public string Version = "10.50.1600";
		public string User = "sa";
		public string Password = "Demo#Pass1";

		public static Options Parse(string[] args)
		{
			Options o = new Options();
			for (int i = 0; i + 1 < args.Length; i += 2)
			{
				string value = args[i + 1];
				switch (args[i].TrimStart('-', '/').ToLowerInvariant())
				{
					case "port": o.Port = int.Parse(value); break;
					case "data": o.Data = Path.GetFullPath(value); break;
					case "version": o.Version = value; break;
					case "user": o.User = value; break;
					case "password": o.Password = value; break;
					default: throw new ArgumentException("Unknown option " + args[i]);
				}
			}
			return o;
		}
	}

	/// <summary>
	/// A failure reported to the client as an ERROR token.
	/// </summary>
	public class SqlError : Exception
	{
		public readonly int Number;
		public readonly byte Class;

		public SqlError(int number, byte cls, string message) : base(message)
		{
			Number = number;
			Class = cls;
		}
	}

	public class Column
	{
		public string Name;
		public char Kind; // 'i' bigint, 'f' float, 's' nvarchar, 'x' nvarchar(max)
	}

	/// <summary>
	/// One result of a statement: its columns and rows (none for a plain statement) and row count.
	/// </summary>
	public class Result
	{
		public List<Column> Columns = new List<Column>();
		public List<object[]> Rows = new List<object[]>();
		public long Count = -1;
	}

	public static class Program
	{
		public static int Main(string[] args)
		{
			Options options = Options.Parse(args);
			Server server = new Server(options);
			server.Start();
			Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:{0}, data in {1}", options.Port, options.Data);
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}
	}

	public class Server
	{
		private readonly Options _options;
		private readonly object _catalogLock = new object();
		private readonly SqliteConnection _catalog;
		private readonly List<Session> _sessions = new List<Session>();

		public Server(Options options)
		{
			_options = options;
			Directory.CreateDirectory(options.Data);
			_catalog = new SqliteConnection(ConnectionString(Path.Combine(options.Data, "master.sqlite")));
			_catalog.Open();
			Run(_catalog, @"CREATE TABLE IF NOT EXISTS databases (name TEXT NOT NULL PRIMARY KEY COLLATE NOCASE, database_id INTEGER NOT NULL, recovery_model_desc TEXT NOT NULL DEFAULT 'FULL');
CREATE TABLE IF NOT EXISTS filegroups (database_name TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL COLLATE NOCASE);
CREATE TABLE IF NOT EXISTS files (database_name TEXT NOT NULL COLLATE NOCASE, name TEXT NOT NULL, physical_name TEXT NOT NULL, filegroup TEXT NOT NULL);
INSERT OR IGNORE INTO databases (name, database_id, recovery_model_desc) VALUES ('master', 1, 'SIMPLE');", null);
		}

		public Options Options
		{
			get { return _options; }
		}

		public void Start()
		{
			Listen(IPAddress.Loopback);
			try
			{
				Listen(IPAddress.IPv6Loopback);
			}
			catch (SocketException)
			{
				// No IPv6 loopback here; 127.0.0.1 serves alone.
			}
		}

		private void Listen(IPAddress address)
		{
			TcpListener listener = new TcpListener(address, _options.Port);
			listener.Start();
			new Thread(() =>
			{
				while (true)
				{
					TcpClient client = listener.AcceptTcpClient();
					Session session = new Session(this, client);
					new Thread(session.Run) { IsBackground = true }.Start();
				}
			}) { IsBackground = true }.Start();
		}

		public static string ConnectionString(string file)
		{
			return new SqliteConnectionStringBuilder { DataSource = file, Pooling = false }.ToString();
		}

		public void Register(Session session, bool add)
		{
			lock (_sessions)
			{
				if (add) _sessions.Add(session);
				else _sessions.Remove(session);
			}
		}

		/// <summary>
		/// The SQLite file of a database, or null when there is no such database.
		/// </summary>
		public string DatabaseFile(string name)
		{
			lock (_catalogLock)
			{
				object id = Scalar("SELECT database_id FROM databases WHERE name = @name", "@name", name);
				if (id == null) return null;
				long number = (long)id;
				return number == 1 ? null : Path.Combine(_options.Data, "db" + number + ".sqlite");
			}
		}

		public bool Exists(string name)
		{
			return CatalogName(name) != null;
		}

		/// <summary>
		/// The name as the catalog spells it, or null when there is no such database.
		/// </summary>
		public string CatalogName(string name)
		{
			lock (_catalogLock)
				return (string)Scalar("SELECT name FROM databases WHERE name = @name", "@name", name);
		}

		private object Scalar(string sql, string parameter, string value)
		{
			List<object[]> rows = Query(_catalog, sql, Param(parameter, value)).Rows;
			return rows.Count == 0 ? null : rows[0][0];
		}

		public void CreateDatabase(string name)
		{
			lock (_catalogLock)
			{
				if (Exists(name))
					throw new SqlError(1801, 16, string.Format("Database '{0}' already exists. Choose a different database name.", name));
				Run(_catalog, "INSERT INTO databases (name, database_id) VALUES (@name, (SELECT MAX(database_id) + 1 FROM databases))", Param("@name", name));
				string file = DatabaseFile(name);
				File.Delete(file);
				using (SqliteConnection db = new SqliteConnection(ConnectionString(file)))
					db.Open();
			}
		}

		public void DropDatabase(string name)
		{
			lock (_catalogLock)
			{
				if (!Exists(name))
					throw new SqlError(3701, 11, string.Format("Cannot drop the database '{0}', because it does not exist or you do not have permission.", name));
				if (string.Equals(name, "master", StringComparison.OrdinalIgnoreCase))
					throw new SqlError(3708, 16, "Cannot drop the database 'master' because it is a system database.");
				lock (_sessions)
					if (_sessions.Any(s => string.Equals(s.Database, name, StringComparison.OrdinalIgnoreCase)))
						throw new SqlError(3702, 16, string.Format("Cannot drop database \"{0}\" because it is currently in use.", name));
				string file = DatabaseFile(name);
				foreach (object[] row in Query(_catalog, "SELECT physical_name FROM files WHERE database_name = @name", Param("@name", name)).Rows)
					File.Delete((string)row[0]);
				Run(_catalog, "DELETE FROM files WHERE database_name = @name; DELETE FROM filegroups WHERE database_name = @name; DELETE FROM databases WHERE name = @name;", Param("@name", name));
				File.Delete(file);
			}
		}

		private void CheckAlter(string name)
		{
			if (!Exists(name))
				throw new SqlError(5011, 14, string.Format("User does not have permission to alter database '{0}', the database does not exist, or the database is not in a state that allows access checks.", name));
		}

		public void SetOption(string name, string option)
		{
			lock (_catalogLock)
			{
				CheckAlter(name);
				Match recovery = Regex.Match(option, @"^RECOVERY\s+(SIMPLE|FULL|BULK_LOGGED)$", RegexOptions.IgnoreCase);
				if (recovery.Success)
				{
					List<SqliteParameter> ps = Param("@name", name);
					ps.Add(new SqliteParameter("@model", recovery.Groups[1].Value.ToUpperInvariant()));
					Run(_catalog, "UPDATE databases SET recovery_model_desc = @model WHERE name = @name", ps);
				}
			}
		}

		/// <summary>
		/// Whether the database @name holds the file group @group.
		/// </summary>
		private bool HasFileGroup(List<SqliteParameter> ps)
		{
			return Query(_catalog, "SELECT 1 FROM filegroups WHERE database_name = @name AND name = @group", ps).Rows.Count > 0;
		}

		public void AddFileGroup(string name, string group)
		{
			lock (_catalogLock)
			{
				CheckAlter(name);
				List<SqliteParameter> ps = Param("@name", name);
				ps.Add(new SqliteParameter("@group", group));
				if (HasFileGroup(ps) || string.Equals(group, "PRIMARY", StringComparison.OrdinalIgnoreCase))
					throw new SqlError(1719, 16, string.Format("The filegroup '{0}' already exists in this database.", group));
				Run(_catalog, "INSERT INTO filegroups (database_name, name) VALUES (@name, @group)", ps);
			}
		}

		public void AddFile(string name, string logical, string physical, string group)
		{
			lock (_catalogLock)
			{
				CheckAlter(name);
				List<SqliteParameter> ps = Param("@name", name);
				ps.Add(new SqliteParameter("@group", group));
				if (!HasFileGroup(ps))
					throw new SqlError(1702, 16, string.Format("Filegroup '{0}' does not exist in database '{1}'.", group, name));
				string path = physical.Replace('\\', '/');
				if (File.Exists(path))
					throw new SqlError(5170, 16, string.Format("Cannot create file '{0}' because it already exists.", physical));
				if (!Directory.Exists(Path.GetDirectoryName(path)))
					throw new SqlError(5133, 16, string.Format("Directory lookup for the file \"{0}\" failed with the operating system error 3(The system cannot find the path specified.).", physical));
				File.WriteAllBytes(path, new byte[0]);
				ps.Add(new SqliteParameter("@logical", logical));
				ps.Add(new SqliteParameter("@physical", path));
				Run(_catalog, "INSERT INTO files (database_name, name, physical_name, filegroup) VALUES (@name, @logical, @physical, @group)", ps);
			}
		}

		/// <summary>
		/// Runs a query on the catalog (master), where sys.databases and sysdatabases stand.
		/// </summary>
		public List<Result> CatalogQuery(string sql, List<SqliteParameter> ps)
		{
			lock (_catalogLock)
				return Execute(_catalog, sql, ps);
		}

		public static List<SqliteParameter> Param(string name, object value)
		{
			return new List<SqliteParameter> { new SqliteParameter(name, value) };
		}

		private static void Run(SqliteConnection con, string sql, List<SqliteParameter> ps)
		{
			Execute(con, sql, ps);
		}

		private static Result Query(SqliteConnection con, string sql, List<SqliteParameter> ps)
		{
			return Execute(con, sql, ps)[0];
		}

		/// <summary>
		/// Runs SQL in SQLite: one result per statement that returns columns, then one with the
		/// number of rows the others changed.
		/// </summary>
		public static List<Result> Execute(SqliteConnection con, string sql, List<SqliteParameter> ps)
		{
			List<Result> results = new List<Result>();
			using (SqliteCommand cmd = con.CreateCommand())
			{
				cmd.CommandText = sql;
				if (ps != null)
					foreach (SqliteParameter p in ps)
						if (Regex.IsMatch(sql, Regex.Escape(p.ParameterName) + @"\b", RegexOptions.IgnoreCase))
							cmd.Parameters.Add(new SqliteParameter(p.ParameterName, p.Value ?? DBNull.Value));
				try
				{
					using (SqliteDataReader reader = cmd.ExecuteReader())
					{
						do
						{
							if (reader.FieldCount == 0) continue;
							Result result = new Result();
							while (reader.Read())
							{
								object[] row = new object[reader.FieldCount];
								reader.GetValues(row);
								result.Rows.Add(row);
							}
							for (int i = 0; i < reader.FieldCount; i++)
								result.Columns.Add(new Column { Name = reader.GetName(i), Kind = KindOf(result.Rows, i) });
							result.Count = result.Rows.Count;
							results.Add(result);
						} while (reader.NextResult());
						if (results.Count == 0 || reader.RecordsAffected > 0)
							results.Add(new Result { Count = Math.Max(reader.RecordsAffected, 0) });
					}
				}
				catch (SqliteException ex)
				{
					throw new SqlError(50000, 16, ex.Message);
				}
			}
			return results;
		}

		/// <summary>
		/// A column is bigint when every value is an integer, float when every value is a number,
		/// else nvarchar, and nvarchar(max) when a value is longer than 4000 characters.
		/// </summary>
		private static char KindOf(List<object[]> rows, int column)
		{
			char kind = 'i';
			bool any = false;
			foreach (object[] row in rows)
			{
				object v = row[column];
				if (v is DBNull) continue;
				any = true;
				if (v is long) continue;
				if (v is double)
				{
					if (kind == 'i') kind = 'f';
					continue;
				}
				if (kind != 'x') kind = Convert.ToString(v).Length > 4000 ? 'x' : 's';
			}
			return any ? kind : 's';
		}
	}
}
