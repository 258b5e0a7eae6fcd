/*
 * Builds the token stream of one TDS reply for the SQL Server stand-in: ENVCHANGE, LOGINACK,
 * COLMETADATA and ROW (bigint, float and nvarchar columns), ERROR, RETURNSTATUS and DONE tokens.
 */
using System.Text;

namespace SqlServerStandIn
{
	/// <summary>
	/// The error's server name is always "standin", its procedure name empty and its line number 1;
	/// SQL Server reports its own name and the procedure and line where the error was raised.
	/// </summary>
	public class Tokens
	{
		/// <summary>
		/// The collation sent at login and with every nvarchar column.
		/// </summary>
		public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
		private readonly MemoryStream _data = new MemoryStream();
		private readonly BinaryWriter _w;

		public Tokens()
		{
			_w = new BinaryWriter(_data);
		}

		public byte[] ToArray()
		{
			_w.Flush();
			return _data.ToArray();
		}

		public void Bytes(params byte[] bytes)
		{
			_w.Write(bytes);
		}

		/// <summary>
		/// B_VARCHAR: a character count, then UCS-2.
		/// </summary>
		private static byte[] BVarChar(string text)
		{
			byte[] chars = Encoding.Unicode.GetBytes(text);
			byte[] result = new byte[chars.Length + 1];
			result[0] = (byte)text.Length;
			chars.CopyTo(result, 1);
			return result;
		}

		private static byte[] UsVarChar(string text)
		{
			byte[] chars = Encoding.Unicode.GetBytes(text);
			byte[] result = new byte[chars.Length + 2];
			BitConverter.GetBytes((ushort)text.Length).CopyTo(result, 0);
			chars.CopyTo(result, 2);
			return result;
		}

		public void EnvChange(byte type, string newValue, string oldValue)
		{
			byte[] n = BVarChar(newValue ?? string.Empty);
			byte[] o = BVarChar(oldValue ?? string.Empty);
			_w.Write((byte)0xE3);
			_w.Write((ushort)(1 + n.Length + o.Length));
			_w.Write(type);
			_w.Write(n);
			_w.Write(o);
		}

		public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
		{
			_w.Write((byte)0xE3);
			_w.Write((ushort)(3 + newValue.Length + oldValue.Length));
			_w.Write(type);
			_w.Write((byte)newValue.Length);
			_w.Write(newValue);
			_w.Write((byte)oldValue.Length);
			_w.Write(oldValue);
		}

		public void LoginAck(string program, byte major, byte minor, int build)
		{
			byte[] name = BVarChar(program);
			_w.Write((byte)0xAD);
			_w.Write((ushort)(1 + 4 + name.Length + 4));
			_w.Write((byte)0x01);
			_w.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			_w.Write(name);
			_w.Write(new byte[] { major, minor, (byte)(build >> 8), (byte)build });
		}

		public void Error(SqlError error)
		{
			byte[] message = UsVarChar(error.Message);
			byte[] server = BVarChar("standin");
			byte[] proc = BVarChar(string.Empty);
			_w.Write((byte)0xAA);
			_w.Write((ushort)(4 + 1 + 1 + message.Length + server.Length + proc.Length + 4));
			_w.Write(error.Number);
			_w.Write((byte)1);
			_w.Write(error.Class);
			_w.Write(message);
			_w.Write(server);
			_w.Write(proc);
			_w.Write(1);
		}

		/// <summary>
		/// The current-command field is always written as 0xC1, whatever statement ran, whereas SQL
		/// Server sets it to the command that each DONE token closes.
		/// </summary>
		public void Done(byte token, ushort status, long count)
		{
			_w.Write(token);
			_w.Write(status);
			_w.Write((ushort)0xC1);
			_w.Write(count);
		}

		public void ReturnStatus()
		{
			_w.Write((byte)0x79);
			_w.Write(0);
		}

		/// <summary>
		/// nvarchar columns longer than 4000 characters are sent as nvarchar(max).
		/// </summary>
		private static bool IsMax(Column column)
		{
			return column.Kind == 'x';
		}

		public void ColMetadata(List<Column> columns)
		{
			_w.Write((byte)0x81);
			_w.Write((ushort)columns.Count);
			foreach (Column c in columns)
			{
				_w.Write(0);
				_w.Write((ushort)0x0001);
				if (c.Kind == 'i') _w.Write(new byte[] { 0x26, 0x08 });
				else if (c.Kind == 'f') _w.Write(new byte[] { 0x6D, 0x08 });
				else
				{
					_w.Write((byte)0xE7);
					_w.Write((ushort)(IsMax(c) ? 0xFFFF : 8000));
					_w.Write(Collation);
				}
				_w.Write(BVarChar(c.Name));
			}
		}

		public void Row(List<Column> columns, object[] values)
		{
			_w.Write((byte)0xD1);
			for (int i = 0; i < columns.Count; i++)
			{
				object v = values[i];
				Column c = columns[i];
				if (c.Kind == 'i' || c.Kind == 'f')
				{
					if (v is DBNull) _w.Write((byte)0);
					else
					{
						_w.Write((byte)8);
						if (c.Kind == 'i') _w.Write(Convert.ToInt64(v));
						else _w.Write(Convert.ToDouble(v));
					}
				}
				else if (IsMax(c))
				{
					if (v is DBNull) _w.Write(ulong.MaxValue);
					else
					{
						byte[] text = Encoding.Unicode.GetBytes(Text(v));
						_w.Write((ulong)text.Length);
						if (text.Length > 0)
						{
							_w.Write(text.Length);
							_w.Write(text);
						}
						_w.Write(0);
					}
				}
				else if (v is DBNull) _w.Write((ushort)0xFFFF);
				else
				{
					byte[] text = Encoding.Unicode.GetBytes(Text(v));
					_w.Write((ushort)text.Length);
					_w.Write(text);
				}
			}
		}

		private static string Text(object value)
		{
			return value is byte[] ? Convert.ToHexString((byte[])value) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}
