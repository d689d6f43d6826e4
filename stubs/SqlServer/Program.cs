// A stand-in for Microsoft SQL Server, which cannot be had here. It speaks enough TDS for Mono's
// System.Data.SqlClient: pre-login without encryption, SQL login (any user and password), SQL
// batches, RPC sp_executesql with parameters, result sets, row counts, ERROR and INFO (PRINT).
// The SQL goes to SQLite through Mono.Data.Sqlite: each database is the file NAME.db in FOLDER,
// picked by the login's Initial Catalog. Only the T-SQL forms that Dataglot sends are translated.
// Start: mono SqlServer.exe PORT FOLDER (listens on 127.0.0.1 only).
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServer
{
	class Program
	{
		static readonly DbProviderFactory sqlite = DbProviderFactories.GetFactory("Mono.Data.Sqlite");
		static string folder;

		static void Main(string[] args)
		{
			folder = Path.GetFullPath(args[1]);
			Directory.CreateDirectory(folder);
			// In this stub master is only an empty SQLite file, so it has none of SQL Server's
			// system tables or procedures.
			File.Open(DatabaseFile("master"), FileMode.OpenOrCreate).Dispose();

			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => new Session(client.GetStream()).Run()) { IsBackground = true }.Start();
			}
		}

		static string DatabaseFile(string name)
		{
			return Path.Combine(folder, name + ".db");
		}

		class Session
		{
			readonly Stream stream;
			DbConnection db;
			byte packetId;

			public Session(Stream stream)
			{
				this.stream = stream;
			}

			public void Run()
			{
				try
				{
					byte type;
					byte[] message;
					while ((message = ReadMessage(out type)) != null)
					{
						Tokens reply = new Tokens();
						switch (type)
						{
							case 0x12: PreLogin(reply); break;
							case 0x10: Login(message, reply); break;
							case 0x01: Batch(message, reply); break;
							case 0x03: Rpc(message, reply); break;
							case 0x06: reply.Done(0x20, 0, 0); break;
							default: reply.Error(50000, "Unsupported packet type " + type); reply.Done(0x02, 0, 0); break;
						}
						Send(reply.ToArray());
					}
				}
				catch (Exception e)
				{
					Console.WriteLine(e);
				}
				finally
				{
					stream.Dispose();
					if (db != null)
						db.Dispose();
				}
			}

			static int AllHeadersLength(byte[] message)
			{
				// ALL_HEADERS: its first DWORD is its total length.
				return BitConverter.ToInt32(message, 0);
			}

			byte[] ReadMessage(out byte type)
			{
				MemoryStream body = new MemoryStream();
				type = 0;
				while (true)
				{
					byte[] header = ReadExact(8);
					if (header == null)
						return null;
					type = header[0];
					byte[] data = ReadExact(((header[2] << 8) | header[3]) - 8);
					body.Write(data, 0, data.Length);
					if ((header[1] & 0x01) != 0)
						return body.ToArray();
				}
			}

			byte[] ReadExact(int count)
			{
				byte[] buffer = new byte[count];
				for (int read = 0, n; read < count; read += n)
				{
					n = stream.Read(buffer, read, count - read);
					if (n == 0)
						return null;
				}
				return buffer;
			}

			void Send(byte[] payload)
			{
				const int max = 4096 - 8;
				for (int offset = 0; offset < payload.Length || offset == 0; offset += max)
				{
					int length = Math.Min(max, payload.Length - offset);
					bool last = offset + length >= payload.Length;
					byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, ++packetId, 0 };
					stream.Write(header, 0, 8);
					stream.Write(payload, offset, length);
					if (last)
						break;
				}
			}

			void PreLogin(Tokens reply)
			{
				// VERSION at offset 11 (6 bytes), ENCRYPTION at 17 (1 byte: 0x02, not supported), then 0xFF.
				reply.Bytes(0x00, 0x00, 11, 0x00, 6, 0x01, 0x00, 17, 0x00, 1, 0xFF, 15, 0, 0x07, 0xD0, 0, 0, 0x02);
			}

			void Login(byte[] message, Tokens reply)
			{
				int offset = BitConverter.ToUInt16(message, 68), length = BitConverter.ToUInt16(message, 70);
				string database = length == 0 ? "master" : Encoding.Unicode.GetString(message, offset, length * 2);
				if (!File.Exists(DatabaseFile(database)))
				{
					reply.Error(4060, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
					reply.Done(0x02, 0, 0);
					return;
				}

				db = sqlite.CreateConnection();
				db.ConnectionString = "Data Source=" + DatabaseFile(database);
				db.Open();

				Tokens ack = new Tokens();
				ack.Bytes(1, 0x74, 0x00, 0x00, 0x04);
				ack.BVarChar("Microsoft SQL Server");
				ack.Bytes(15, 0, 0x07, 0xD0);
				reply.Bytes(0xAD);
				reply.UShort(ack.Length);
				reply.Bytes(ack.ToArray());

				Tokens change = new Tokens();
				change.Bytes(1);
				change.BVarChar(database);
				change.BVarChar("master");
				reply.Bytes(0xE3);
				reply.UShort(change.Length);
				reply.Bytes(change.ToArray());
				// ENVCHANGE 7: the default collation, which the client writes with its string parameters.
				reply.Bytes(0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0);
				reply.Done(0, 0, 0);
			}

			void Batch(byte[] message, Tokens reply)
			{
				int at = AllHeadersLength(message);
				Execute(Encoding.Unicode.GetString(message, at, message.Length - at), new KeyValuePair<string, object>[0], reply);
			}

			void Rpc(byte[] message, Tokens reply)
			{
				int at = AllHeadersLength(message);
				if (BitConverter.ToUInt16(message, at) != 0xFFFF || BitConverter.ToUInt16(message, at + 2) != 10)
				{
					reply.Error(50000, "Only sp_executesql is supported");
					reply.Done(0x02, 0, 0);
					return;
				}
				at += 6;

				// The statement and the parameter declarations come first, then the caller's parameters.
				List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
				while (at < message.Length)
				{
					int nameLength = message[at++];
					string name = Encoding.Unicode.GetString(message, at, nameLength * 2);
					at += nameLength * 2 + 1;
					parameters.Add(new KeyValuePair<string, object>(name, ReadValue(message, ref at)));
				}

				Execute((string)parameters[0].Value, parameters.Skip(2), reply);
			}

			static object ReadValue(byte[] message, ref int at)
			{
				byte type = message[at++];
				if (type == 0xE7)
				{
					int max = BitConverter.ToUInt16(message, at);
					at += 7;
					if (max == 0xFFFF)
					{
						// nvarchar(max): a ULONGLONG total, then chunks each with a ULONG length, ending with 0.
						bool isNull = BitConverter.ToUInt64(message, at) == ulong.MaxValue;
						at += 8;
						if (isNull)
							return null;
						MemoryStream text = new MemoryStream();
						for (int chunk; (chunk = BitConverter.ToInt32(message, at)) != 0; at += chunk)
						{
							at += 4;
							text.Write(message, at, chunk);
						}
						at += 4;
						return Encoding.Unicode.GetString(text.ToArray());
					}
					int length = BitConverter.ToUInt16(message, at);
					at += 2;
					if (length == 0xFFFF)
						return null;
					at += length;
					return Encoding.Unicode.GetString(message, at - length, length);
				}

				// INTN, BITN, FLTN and DATETIMN: a max length byte, then a length byte (0 for NULL) and the value.
				at++;
				int size = message[at++];
				at += size;
				if (size == 0)
					return null;
				switch (type)
				{
					case 0x26: return size == 1 ? message[at - 1] : size == 2 ? BitConverter.ToInt16(message, at - 2) : size == 4 ? BitConverter.ToInt32(message, at - 4) : BitConverter.ToInt64(message, at - 8);
					case 0x68: return message[at - 1] != 0;
					case 0x6D: return size == 4 ? BitConverter.ToSingle(message, at - 4) : BitConverter.ToDouble(message, at - 8);
					case 0x6F: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(message, at - 8)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(message, at - 4) / 0.3));
				}
				throw new NotSupportedException("Parameter type 0x" + type.ToString("X2") + " is not supported");
			}

			void Execute(string sql, IEnumerable<KeyValuePair<string, object>> parameters, Tokens reply)
			{
				try
				{
					// SQL Server's sysdatabases also lists its system databases. Here the answer
					// is just the sorted names of the .db files in the folder.
					if (Regex.IsMatch(sql, @"^\s*SELECT name FROM master\.\.sysdatabases\s*$", RegexOptions.IgnoreCase))
					{
						ListDatabases(reply);
						return;
					}

					// A batch that sets @dbname and contains CREATE DATABASE only creates the
					// empty file, and none of its other statements run, unlike on SQL Server.
					Match create = Regex.Match(sql, @"SET @dbname = '(\w+)'[\s\S]*CREATE DATABASE");
					if (create.Success)
					{
						File.Open(DatabaseFile(create.Groups[1].Value), FileMode.OpenOrCreate).Dispose();
						reply.Done(0, 0, 0);
						return;
					}

					Match print = Regex.Match(sql, @"^\s*PRINT\s+([\s\S]*)$", RegexOptions.IgnoreCase);
					using (DbCommand command = db.CreateCommand())
					{
						// SQLite's last_insert_rowid gives the last rowid inserted on this
						// connection, not one limited to the current scope as SCOPE_IDENTITY is in
						// SQL Server.
						command.CommandText = print.Success ? "SELECT " + print.Groups[1].Value : sql.Replace("SELECT NEWID = SCOPE_IDENTITY()", "SELECT last_insert_rowid() AS NEWID");
						foreach (KeyValuePair<string, object> pair in parameters)
						{
							DbParameter parameter = command.CreateParameter();
							parameter.ParameterName = pair.Key;
							parameter.Value = pair.Value ?? DBNull.Value;
							command.Parameters.Add(parameter);
						}

						if (print.Success)
						{
							reply.Message(0xAB, 0, 0, Convert.ToString(command.ExecuteScalar()));
							reply.Done(0, 0, 0);
							return;
						}

						using (DbDataReader reader = command.ExecuteReader())
						{
							bool any = false;
							do
							{
								if (reader.FieldCount > 0)
								{
									any = true;
									ResultSet(reader, reply);
								}
							}
							while (reader.NextResult());

							reply.Done(any || reader.RecordsAffected < 0 ? 0 : 0x10, 0, Math.Max(reader.RecordsAffected, 0));
						}
					}
				}
				catch (Exception e)
				{
					// Every failure is sent as error 50000 with SQLite's message, where SQL Server
					// would send its own error number.
					reply.Error(50000, e.Message);
					reply.Done(0x02, 0, 0);
				}
			}

			void ListDatabases(Tokens reply)
			{
				string[] names = Directory.GetFiles(folder, "*.db").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToArray();
				reply.Bytes(0x81);
				reply.UShort(1);
				reply.Column(typeof(string), "name");
				foreach (string name in names)
				{
					reply.Bytes(0xD1);
					reply.Value(typeof(string), name);
				}
				reply.Done(0x10, 0xC1, names.Length);
			}

			static void ResultSet(DbDataReader reader, Tokens reply)
			{
				Type[] types = new Type[reader.FieldCount];
				reply.Bytes(0x81);
				reply.UShort(types.Length);
				for (int i = 0; i < types.Length; i++)
				{
					types[i] = reader.GetFieldType(i);
					reply.Column(types[i], reader.GetName(i));
				}

				int rows = 0;
				while (reader.Read())
				{
					reply.Bytes(0xD1);
					for (int i = 0; i < types.Length; i++)
						reply.Value(types[i], reader.GetValue(i));
					rows++;
				}
				reply.Done(0x10 | 0x01, 0xC1, rows);
			}
		}

		/// <summary>
		/// Builds a TDS token stream.
		/// </summary>
		class Tokens
		{
			readonly MemoryStream data = new MemoryStream();

			public int Length { get { return (int)data.Length; } }

			public byte[] ToArray() { return data.ToArray(); }

			public void Bytes(params byte[] bytes) { data.Write(bytes, 0, bytes.Length); }

			public void UShort(int value) { Bytes((byte)value, (byte)(value >> 8)); }

			public void BVarChar(string text)
			{
				Bytes((byte)text.Length);
				Bytes(Encoding.Unicode.GetBytes(text));
			}

			public void Done(int status, int command, long rows)
			{
				Bytes(0xFD);
				UShort(status);
				UShort(command);
				Bytes(BitConverter.GetBytes(rows));
			}

			public void Error(int number, string text)
			{
				Message(0xAA, number, 16, text);
			}

			/// <summary>
			/// ERROR (0xAA) or INFO (0xAB): number, state, class, message, server, procedure, line.
			/// </summary>
			public void Message(byte token, int number, byte severity, string text)
			{
				Tokens body = new Tokens();
				body.Bytes(BitConverter.GetBytes(number));
				body.Bytes(1, severity);
				body.UShort(text.Length);
				body.Bytes(Encoding.Unicode.GetBytes(text));
				body.BVarChar("SqlServer");
				body.BVarChar("");
				body.Bytes(BitConverter.GetBytes(1));
				Bytes(token);
				UShort(body.Length);
				Bytes(body.ToArray());
			}

			/// <summary>
			/// COLMETADATA entry: user type, flags (nullable), TYPE_INFO and name.
			/// </summary>
			public void Column(Type type, string name)
			{
				// Every column is marked nullable, and a decimal column is described as an 8-byte
				// float, where SQL Server would send a decimal type with precision and scale.
				Bytes(0, 0, 0, 0, 0x01, 0x00);
				if (IsInteger(type))
					Bytes(0x26, (byte)Size(type));
				else if (type == typeof(bool))
					Bytes(0x68, 1);
				else if (IsFloat(type))
					Bytes(0x6D, 8);
				else if (type == typeof(DateTime))
					Bytes(0x6F, 8);
				else
					Bytes(0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34);
				BVarChar(name);
			}

			static bool IsInteger(Type type)
			{
				return type == typeof(long) || type == typeof(int) || type == typeof(short) || type == typeof(byte);
			}

			static bool IsFloat(Type type)
			{
				return type == typeof(double) || type == typeof(float) || type == typeof(decimal);
			}

			static int Size(Type type)
			{
				return type == typeof(long) ? 8 : type == typeof(int) ? 4 : type == typeof(short) ? 2 : 1;
			}

			public void Value(Type type, object value)
			{
				bool isNull = value == null || value == DBNull.Value;
				if (IsInteger(type))
				{
					Bytes((byte)(isNull ? 0 : Size(type)));
					if (!isNull)
						Bytes(BitConverter.GetBytes(Convert.ToInt64(value)).Take(Size(type)).ToArray());
				}
				else if (type == typeof(bool))
				{
					Bytes(isNull ? new byte[] { 0 } : new byte[] { 1, (byte)(Convert.ToBoolean(value) ? 1 : 0) });
				}
				else if (IsFloat(type))
				{
					Bytes((byte)(isNull ? 0 : 8));
					if (!isNull)
						Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
				}
				else if (type == typeof(DateTime))
				{
					Bytes((byte)(isNull ? 0 : 8));
					if (!isNull)
					{
						DateTime time = Convert.ToDateTime(value);
						Bytes(BitConverter.GetBytes((int)(time.Date - new DateTime(1900, 1, 1)).TotalDays));
						Bytes(BitConverter.GetBytes((uint)Math.Round(time.TimeOfDay.TotalMilliseconds * 0.3)));
					}
				}
				else if (isNull)
				{
					UShort(0xFFFF);
				}
				else
				{
					byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(value));
					UShort(text.Length);
					Bytes(text);
				}
			}
		}
	}
}
