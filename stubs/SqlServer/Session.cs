/*
 * One client connection of the SQL Server stand-in: reads TDS messages, answers PRELOGIN and
 * LOGIN7, and runs SQL batches and RPC requests (sp_executesql, master.dbo.xp_fileexist) through
 * the statement rules of the stand-in, writing result sets, row counts and errors as TDS tokens.
 */
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	/// <summary>
	/// Serves one client connection over TDS: it reassembles incoming packets into messages,
	/// answers prelogin and a SQL-authentication login against the configured user and password,
	/// and runs batches and RPC requests through the database commands it knows, sending everything
	/// else to SQLite.
	/// </summary>
	public class Session
	{
		const int PacketSize = 4096;
		const string Name = @"(\[(?:[^\]]|\]\])+\]|[^\s\[\];]+)";

		private readonly Server _server;
		private readonly TcpClient _client;
		private NetworkStream _stream;
		private string _loginDatabase = "master";
		private string _database;
		private SqliteConnection _connection;

		public Session(Server server, TcpClient client)
		{
			_server = server;
			_client = client;
		}

		/// <summary>
		/// The current database once logged in; DROP DATABASE refuses one that a session is in.
		/// </summary>
		public string Database
		{
			get { return _database; }
		}

		public void Run()
		{
			_stream = _client.GetStream();
			_server.Register(this, true);
			try
			{
				while (true)
				{
					byte status;
					byte type;
					byte[] payload = ReadMessage(out type, out status);
					if (payload == null) break;
					// The pool's reset flag puts the session back in the login's database.
					if ((status & 0x08) != 0 && _database != null)
						Use(_loginDatabase);
					Tokens reply = new Tokens();
					switch (type)
					{
						case 0x12: Prelogin(reply); break;
						case 0x10:
							if (!Login(payload, reply))
							{
								Send(reply);
								return;
							}
							break;
						case 0x01: Batch(payload, reply); break;
						case 0x03: Rpc(payload, reply); break;
						case 0x06: reply.Done(0xFD, 0x20, 0); break;
						// Other message types, such as transaction manager requests, get an empty
						// DONE and are not carried out; SQL Server acts on them.
						default: reply.Done(0xFD, 0, 0); break;
					}
					Send(reply);
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				_server.Register(this, false);
				if (_connection != null) _connection.Dispose();
				_client.Close();
			}
		}

		private byte[] ReadMessage(out byte type, out byte status)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			type = 0;
			status = 0;
			bool first = true;
			while (true)
			{
				if (!ReadExactly(header)) return null;
				if (first) status = header[1];
				first = false;
				type = header[0];
				byte[] body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadExactly(body)) return null;
				message.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return message.ToArray();
			}
		}

		private bool ReadExactly(byte[] buffer)
		{
			int read = 0;
			while (read < buffer.Length)
			{
				int n = _stream.Read(buffer, read, buffer.Length - read);
				if (n == 0) return false;
				read += n;
			}
			return true;
		}

		private void Send(Tokens reply)
		{
			byte[] data = reply.ToArray();
			int offset = 0;
			byte id = 1;
			do
			{
				int size = Math.Min(PacketSize - 8, data.Length - offset);
				bool last = offset + size == data.Length;
				byte[] packet = new byte[size + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((size + 8) >> 8);
				packet[3] = (byte)(size + 8);
				// Bytes 4 and 5 stay zero, so every reply carries SPID 0, whereas SQL Server sends
				// the session's process id.
				packet[6] = id++;
				Array.Copy(data, offset, packet, 8, size);
				_stream.Write(packet, 0, packet.Length);
				offset += size;
			} while (offset < data.Length);
		}

		private void Prelogin(Tokens reply)
		{
			// VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte): 0x02, not supported.
			reply.Bytes(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
			reply.Bytes(0x0A, 0x32, 0x06, 0x40, 0x00, 0x00, 0x02);
		}

		private static string LoginString(byte[] p, int at)
		{
			int offset = BitConverter.ToUInt16(p, at);
			int length = BitConverter.ToUInt16(p, at + 2);
			return Encoding.Unicode.GetString(p, offset, length * 2);
		}

		private bool Login(byte[] p, Tokens reply)
		{
			string user = LoginString(p, 40);
			int offset = BitConverter.ToUInt16(p, 44);
			byte[] password = new byte[BitConverter.ToUInt16(p, 46) * 2];
			for (int i = 0; i < password.Length; i++)
			{
				int b = p[offset + i] ^ 0xA5;
				password[i] = (byte)(((b & 0x0F) << 4) | (b >> 4));
			}
			string database = LoginString(p, 68);
			if (database.Length == 0) database = "master";
			// Only the configured SQL login is accepted; integrated (SSPI) authentication is not
			// handled, unlike SQL Server.
			if (user != _server.Options.User || Encoding.Unicode.GetString(password) != _server.Options.Password)
			{
				reply.Error(new SqlError(18456, 14, string.Format("Login failed for user '{0}'.", user)));
				reply.Done(0xFD, 0x02, 0);
				return false;
			}
			_loginDatabase = _server.CatalogName(database);
			if (_loginDatabase == null)
			{
				reply.Error(new SqlError(4060, 11, string.Format("Cannot open database \"{0}\" requested by the login. The login failed.", database)));
				reply.Error(new SqlError(18456, 14, string.Format("Login failed for user '{0}'.", user)));
				reply.Done(0xFD, 0x02, 0);
				return false;
			}
			reply.EnvChange(1, _loginDatabase, "master");
			reply.EnvChange(7, Tokens.Collation, new byte[0]);
			// The packet size is always 4096, whatever size the client requested in LOGIN7; SQL
			// Server honours the requested size.
			reply.EnvChange(4, PacketSize.ToString(), PacketSize.ToString());
			Use(_loginDatabase);
			string[] v = _server.Options.Version.Split('.');
			int build = int.Parse(v[2]);
			reply.LoginAck("Microsoft SQL Server", byte.Parse(v[0]), byte.Parse(v[1]), build);
			reply.Done(0xFD, 0, 0);
			return true;
		}

		/// <summary>
		/// Makes a database current; false when there is none such.
		/// </summary>
		private bool Use(string name)
		{
			string catalogName = _server.CatalogName(name);
			if (catalogName == null) return false;
			if (_connection != null) _connection.Dispose();
			_connection = null;
			string file = _server.DatabaseFile(name);
			if (file != null)
			{
				_connection = new SqliteConnection(Server.ConnectionString(file));
				_connection.Open();
			}
			_database = catalogName;
			return true;
		}

		private static int SkipHeaders(byte[] p)
		{
			return BitConverter.ToInt32(p, 0);
		}

		private void Batch(byte[] p, Tokens reply)
		{
			int start = SkipHeaders(p);
			string sql = Encoding.Unicode.GetString(p, start, p.Length - start);
			Reply(reply, () => Execute(sql, null, reply), 0xFD);
		}

		/// <summary>
		/// Writes the results of a statement, or its error, ending with a final DONE token.
		/// </summary>
		private void Reply(Tokens reply, Func<List<Result>> run, byte done)
		{
			try
			{
				List<Result> results = run();
				for (int i = 0; i < results.Count; i++)
				{
					Result r = results[i];
					if (r.Columns.Count > 0)
					{
						reply.ColMetadata(r.Columns);
						foreach (object[] row in r.Rows)
							reply.Row(r.Columns, row);
					}
					bool last = i == results.Count - 1;
					if (last && done == 0xFE) reply.ReturnStatus();
					reply.Done(last ? done : (byte)(done == 0xFE ? 0xFF : 0xFD), (ushort)(0x10 | (last ? 0 : 0x01)), r.Count < 0 ? 0 : r.Count);
				}
				if (results.Count == 0)
				{
					if (done == 0xFE) reply.ReturnStatus();
					reply.Done(done, 0, 0);
				}
			}
			catch (SqlError error)
			{
				reply.Error(error);
				if (done == 0xFE) reply.ReturnStatus();
				reply.Done(done, 0x02, 0);
			}
		}

		private static string Unquote(string name)
		{
			return name.StartsWith("[") ? name.Substring(1, name.Length - 2).Replace("]]", "]") : name;
		}

		private static string Literal(string text)
		{
			return text.Replace("''", "'");
		}

		/// <summary>
		/// Runs one request's SQL through the stand-in's statement rules.
		/// </summary>
		private List<Result> Execute(string sql, List<SqliteParameter> ps, Tokens reply)
		{
			string text = sql.Trim().TrimEnd(';').Trim();
			RegexOptions o = RegexOptions.IgnoreCase | RegexOptions.Singleline;
			Match m;
			if ((m = Regex.Match(text, @"^use\s+" + Name + "$", o)).Success)
			{
				string old = _database;
				if (!Use(Unquote(m.Groups[1].Value)))
					throw new SqlError(911, 16, string.Format("Database '{0}' does not exist. Make sure that the name is entered correctly.", Unquote(m.Groups[1].Value)));
				reply.EnvChange(1, _database, old);
				return new List<Result>();
			}
			if ((m = Regex.Match(text, @"^CREATE\s+DATABASE\s+" + Name + "$", o)).Success)
			{
				_server.CreateDatabase(Unquote(m.Groups[1].Value));
				return new List<Result>();
			}
			if ((m = Regex.Match(text, @"^DROP\s+DATABASE\s+" + Name + "$", o)).Success)
			{
				string name = Unquote(m.Groups[1].Value);
				if (string.Equals(name, _database, StringComparison.OrdinalIgnoreCase))
					throw new SqlError(3702, 16, string.Format("Cannot drop database \"{0}\" because it is currently in use.", name));
				string keep = _database;
				_database = null;
				try
				{
					_server.DropDatabase(name);
				}
				finally
				{
					_database = keep;
				}
				return new List<Result>();
			}
			if ((m = Regex.Match(text, @"^ALTER\s+DATABASE\s+" + Name + @"\s+SET\s+(.+)$", o)).Success)
			{
				_server.SetOption(Unquote(m.Groups[1].Value), m.Groups[2].Value.Trim());
				return new List<Result>();
			}
			if ((m = Regex.Match(text, @"^ALTER\s+DATABASE\s+" + Name + @"\s+ADD\s+FILEGROUP\s+" + Name + "$", o)).Success)
			{
				_server.AddFileGroup(Unquote(m.Groups[1].Value), Unquote(m.Groups[2].Value));
				return new List<Result>();
			}
			if ((m = Regex.Match(text, @"^ALTER\s+DATABASE\s+" + Name + @"\s+ADD\s+FILE\s*\(\s*NAME\s*=\s*N?'((?:[^']|'')*)'\s*,\s*FILENAME\s*=\s*N?'((?:[^']|'')*)'.*\)\s*TO\s+FILEGROUP\s+" + Name + "$", o)).Success)
			{
				_server.AddFile(Unquote(m.Groups[1].Value), Literal(m.Groups[2].Value), Literal(m.Groups[3].Value), Unquote(m.Groups[4].Value));
				return new List<Result>();
			}
			// Any statement that mentions xp_instance_regread gets the data folder, whichever
			// registry key it named; SQL Server returns the requested key's value.
			if (Regex.IsMatch(text, @"xp_instance_regread", o))
			{
				// The registry's data folder is the stand-in's own.
				Result folder = new Result { Count = 1 };
				folder.Columns.Add(new Column { Name = string.Empty, Kind = 's' });
				folder.Rows.Add(new object[] { _server.Options.Data });
				return new List<Result> { folder };
			}
			string catalog = Regex.Replace(text, @"\b(master\.\.sysdatabases|master\.sys\.databases|sys\.databases|sysdatabases)\b", "databases", RegexOptions.IgnoreCase);
			if (catalog != text || _connection == null)
				return _server.CatalogQuery(catalog, ps);
			// Unmatched statements run as SQLite SQL, so T-SQL that SQLite rejects comes back as
			// error 50000 instead of running.
			return Server.Execute(_connection, sql, ps);
		}

		private void Rpc(byte[] p, Tokens reply)
		{
			int at = SkipHeaders(p);
			int nameLength = BitConverter.ToUInt16(p, at);
			at += 2;
			string proc;
			if (nameLength == 0xFFFF)
			{
				// Of the procedures sent by id, only sp_executesql runs; SQL Server also runs the
				// others, such as sp_prepare.
				proc = BitConverter.ToUInt16(p, at) == 10 ? "sp_executesql" : "#" + BitConverter.ToUInt16(p, at);
				at += 2;
			}
			else
			{
				proc = Encoding.Unicode.GetString(p, at, nameLength * 2);
				at += nameLength * 2;
			}
			at += 2; // option flags
			List<SqliteParameter> ps = new List<SqliteParameter>();
			try
			{
				while (at < p.Length)
				{
					string name = Encoding.Unicode.GetString(p, at + 1, p[at] * 2);
					at += 1 + p[at] * 2 + 1;
					ps.Add(new SqliteParameter(name.Length == 0 ? "@" + ps.Count : name, ReadValue(p, ref at)));
				}
			}
			catch (NotSupportedException ex)
			{
				reply.Error(new SqlError(8009, 16, ex.Message));
				reply.Done(0xFE, 0x02, 0);
				return;
			}
			string procName = proc.ToLowerInvariant();
			Reply(reply, () =>
			{
				if (procName == "sp_executesql")
					return Execute((string)ps[0].Value, ps.Skip(2).ToList(), reply);
				if (procName == "master.dbo.xp_fileexist" || procName == "xp_fileexist")
					return FileExist(ps.Count > 0 ? ps[0].Value as string : null);
				throw new SqlError(2812, 16, string.Format("Could not find stored procedure '{0}'.", proc));
			}, 0xFE);
		}

		/// <summary>
		/// xp_fileexist's one row: file exists, is a directory, parent folder exists.
		/// </summary>
		private static List<Result> FileExist(string file)
		{
			string path = (file ?? string.Empty).Replace('\\', '/');
			string parent = Path.GetDirectoryName(path);
			Result r = new Result { Count = 1 };
			foreach (string column in new[] { "File Exists", "File is a Directory", "Parent Directory Exists" })
				r.Columns.Add(new Column { Name = column, Kind = 'i' });
			r.Rows.Add(new object[] { File.Exists(path) ? 1L : 0L, Directory.Exists(path) ? 1L : 0L, !string.IsNullOrEmpty(parent) && Directory.Exists(parent) ? 1L : 0L });
			return new List<Result> { r };
		}

		/// <summary>
		/// Reads one RPC parameter value by its TYPE_INFO.
		/// </summary>
		private static object ReadValue(byte[] p, ref int at)
		{
			byte type = p[at++];
			switch (type)
			{
				case 0xE7: // NVARCHAR
				case 0xA7: // VARCHAR
					{
						int max = BitConverter.ToUInt16(p, at);
						at += 2 + 5;
						byte[] data;
						if (max == 0xFFFF)
						{
							ulong total = BitConverter.ToUInt64(p, at);
							at += 8;
							if (total == ulong.MaxValue) return DBNull.Value;
							MemoryStream chunks = new MemoryStream();
							int chunk;
							while ((chunk = BitConverter.ToInt32(p, at)) != 0)
							{
								chunks.Write(p, at + 4, chunk);
								at += 4 + chunk;
							}
							at += 4;
							data = chunks.ToArray();
						}
						else
						{
							int length = BitConverter.ToUInt16(p, at);
							at += 2;
							if (length == 0xFFFF) return DBNull.Value;
							data = new byte[length];
							Array.Copy(p, at, data, 0, length);
							at += length;
						}
						return type == 0xE7 ? Encoding.Unicode.GetString(data) : Encoding.Latin1.GetString(data);
					}
				case 0x63: // NTEXT
					{
						at += 4 + 5;
						int length = BitConverter.ToInt32(p, at);
						at += 4;
						if (length < 0) return DBNull.Value;
						string text = Encoding.Unicode.GetString(p, at, length);
						at += length;
						return text;
					}
				case 0x26: // INTN
				case 0x68: // BITN
				case 0x6D: // FLTN
					{
						at++;
						int length = p[at++];
						object value = DBNull.Value;
						if (length == 1) value = (long)p[at];
						else if (length == 2) value = (long)BitConverter.ToInt16(p, at);
						else if (length == 4) value = type == 0x6D ? (object)(double)BitConverter.ToSingle(p, at) : BitConverter.ToInt32(p, at);
						else if (length == 8) value = type == 0x6D ? (object)BitConverter.ToDouble(p, at) : BitConverter.ToInt64(p, at);
						at += length;
						return value;
					}
				// Types other than strings, NTEXT and nullable integer, bit and float are refused
				// with error 8009, though SQL Server accepts them.
				default:
					throw new NotSupportedException(string.Format("The stand-in takes no parameters of TDS type 0x{0:X2}.", type));
			}
		}
	}
}
