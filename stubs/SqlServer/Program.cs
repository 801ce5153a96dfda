// Stand-in for a SQL Server: listens on 127.0.0.1 and speaks just enough TDS for a SqlClient
// (pre-login without encryption, login, SQL batches), one thread a connection. Each batch runs in
// the SQLite database file given at start; SERVERPROPERTY answers ProductMajorVersion and
// ProductLevel from the start arguments; result columns go back as NVARCHAR, SQLite errors as TDS
// errors and PRINT texts as info messages.
// Usage: SqlServerStandIn.exe PORT DATABASE_FILE PRODUCT_MAJOR_VERSION PRODUCT_LEVEL
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
	[SqliteFunction(Name = "SERVERPROPERTY", Arguments = 1, FuncType = FunctionType.Scalar)]
	class ServerProperty : SqliteFunction
	{
		internal static string ProductMajorVersion;
		internal static string ProductLevel;

		public override object Invoke(object[] args)
		{
			// Only these two property names are answered, and any other gives null, while SQL
			// Server answers many more properties.
			switch (args[0] as string)
			{
				case "ProductMajorVersion":
					return ProductMajorVersion;
				case "ProductLevel":
					return ProductLevel;
				default:
					return null;
			}
		}
	}

	static class Program
	{
		private const byte SqlBatch = 0x01, Attention = 0x06, Login7 = 0x10, PreLogin = 0x12;
		private const ushort DoneFinal = 0x00, DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
		private const int MaxPayload = 4096 - 8;
		private static readonly Regex PrintStatement = new Regex(@"^\s*PRINT\s+N?'((?:[^']|'')*)'\s*;?\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline);
		private static string _connectionString;

		static void Main(string[] args)
		{
			var port = int.Parse(args[0]);
			_connectionString = new SqliteConnectionStringBuilder { DataSource = args[1] }.ConnectionString;
			ServerProperty.ProductMajorVersion = args[2];
			ServerProperty.ProductLevel = args[3];
			SqliteFunction.RegisterFunction(typeof(ServerProperty));
			var listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:{0}", port);
			while (true)
			{
				var client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			using (var db = new SqliteConnection(_connectionString))
			{
				db.Open();
				try
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(stream, out type)) != null)
					{
						var response = new MemoryStream();
						var writer = new BinaryWriter(response);
						switch (type)
						{
							case PreLogin:
								// VERSION and ENCRYPTION options, then their data: encryption not supported.
								writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0D, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 });
								break;
							// The login is acknowledged without checking the user name or
							// password, which SQL Server would verify.
							case Login7:
								WriteLoginAck(writer);
								WriteDone(writer, DoneFinal, 0);
								break;
							case SqlBatch:
								// ALL_HEADERS, led by its total length, comes before the UTF-16 text.
								var headersLength = BitConverter.ToInt32(message, 0);
								Execute(db, Encoding.Unicode.GetString(message, headersLength, message.Length - headersLength), writer);
								break;
							case Attention:
								WriteDone(writer, DoneAttention, 0);
								break;
							default:
								WriteMessage(writer, 0xAA, 16, string.Format("Unsupported TDS message type 0x{0:X2}", type));
								WriteDone(writer, DoneError, 0);
								break;
						}
						Send(stream, response.ToArray());
					}
				}
				catch (IOException)
				{
				}
			}
		}

		private static void Execute(SqliteConnection db, string sql, BinaryWriter writer)
		{
			// Every PRINT is reported before any other statement of the batch runs, and only a
			// string literal on a line of its own is recognised; SQL Server sends each message
			// when its statement is reached and also prints expressions.
			foreach (Match print in PrintStatement.Matches(sql))
			{
				WriteMessage(writer, 0xAB, 0, print.Groups[1].Value.Replace("''", "'"));
			}
			sql = PrintStatement.Replace(sql, string.Empty);
			if (string.IsNullOrWhiteSpace(sql))
			{
				WriteDone(writer, DoneFinal, 0);
				return;
			}
			try
			{
				using (var command = new SqliteCommand(sql, db))
				using (var reader = command.ExecuteReader())
				{
					do
					{
						if (reader.FieldCount > 0)
						{
							WriteColumns(writer, reader);
							var rows = 0;
							while (reader.Read())
							{
								WriteRow(writer, reader);
								rows++;
							}
							WriteDone(writer, DoneMore | DoneCount, rows);
						}
					} while (reader.NextResult());
					WriteDone(writer, DoneCount, Math.Max(reader.RecordsAffected, 0));
				}
			}
			catch (Exception e)
			{
				WriteMessage(writer, 0xAA, 16, e.Message);
				WriteDone(writer, DoneError, 0);
			}
		}

		private static byte[] ReadMessage(Stream stream, out byte type)
		{
			var message = new MemoryStream();
			var header = new byte[8];
			type = 0;
			do
			{
				if (!ReadExactly(stream, header))
				{
					return null;
				}
				type = header[0];
				var payload = new byte[(header[2] << 8 | header[3]) - 8];
				if (!ReadExactly(stream, payload))
				{
					return null;
				}
				message.Write(payload, 0, payload.Length);
			} while ((header[1] & 0x01) == 0);
			return message.ToArray();
		}

		private static bool ReadExactly(Stream stream, byte[] buffer)
		{
			var read = 0;
			while (read < buffer.Length)
			{
				var count = stream.Read(buffer, read, buffer.Length - read);
				if (count == 0)
				{
					return false;
				}
				read += count;
			}
			return true;
		}

		private static void Send(Stream stream, byte[] data)
		{
			var offset = 0;
			byte packetId = 1;
			do
			{
				var size = Math.Min(MaxPayload, data.Length - offset);
				var last = offset + size == data.Length;
				var length = size + 8;
				stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 }, 0, 8);
				stream.Write(data, offset, size);
				offset += size;
			} while (offset < data.Length);
		}

		private static void WriteLoginAck(BinaryWriter writer)
		{
			var programName = Encoding.Unicode.GetBytes("SQL stand-in");
			writer.Write((byte)0xAD);
			writer.Write((ushort)(1 + 4 + 1 + programName.Length + 4));
			writer.Write((byte)0x01);
			writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
			writer.Write((byte)(programName.Length / 2));
			writer.Write(programName);
			writer.Write(new byte[] { byte.Parse(ServerProperty.ProductMajorVersion), 0, 0, 0 });
		}

		private static void WriteDone(BinaryWriter writer, ushort status, long rowCount)
		{
			writer.Write((byte)0xFD);
			writer.Write(status);
			writer.Write((ushort)0);
			writer.Write(rowCount);
		}

		// ERROR (0xAA) or INFO (0xAB) token.
		private static void WriteMessage(BinaryWriter writer, byte token, byte severity, string text)
		{
			writer.Write(token);
			writer.Write((ushort)(14 + text.Length * 2));
			writer.Write(50000);
			writer.Write((byte)1);
			writer.Write(severity);
			writer.Write((ushort)text.Length);
			writer.Write(Encoding.Unicode.GetBytes(text));
			writer.Write((byte)0);
			writer.Write((byte)0);
			writer.Write(1);
		}

		private static void WriteColumns(BinaryWriter writer, SqliteDataReader reader)
		{
			writer.Write((byte)0x81);
			writer.Write((ushort)reader.FieldCount);
			for (var i = 0; i < reader.FieldCount; i++)
			{
				var name = reader.GetName(i);
				writer.Write(0);
				writer.Write((ushort)0x0001);
				// NVARCHAR(4000) with a Latin1_General collation.
				writer.Write((byte)0xE7);
				writer.Write((ushort)8000);
				writer.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
				writer.Write((byte)name.Length);
				writer.Write(Encoding.Unicode.GetBytes(name));
			}
		}

		private static void WriteRow(BinaryWriter writer, SqliteDataReader reader)
		{
			writer.Write((byte)0xD1);
			for (var i = 0; i < reader.FieldCount; i++)
			{
				if (reader.IsDBNull(i))
				{
					writer.Write(ushort.MaxValue);
					continue;
				}
				var value = Encoding.Unicode.GetBytes(Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture));
				writer.Write((ushort)value.Length);
				writer.Write(value);
			}
		}
	}
}
