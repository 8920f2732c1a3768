// Stand-in for Microsoft SQL Server (not the real product): speaks enough TDS 7.4 on 127.0.0.1 to run plain SQL batches on SQLite files DATA/<database>.db, so the service runs here.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

static class SqlServer
{
	static string dir, schema;
	static readonly Dictionary<string, object> locks = new Dictionary<string, object>();
	static readonly CultureInfo inv = CultureInfo.InvariantCulture;
	static readonly Encoding u = Encoding.Unicode;
	static readonly byte[] prelogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 15, 0, 7, 0xD0, 0, 0, 2, 0, 0 };
	static readonly string[] dates = { "yyyyMMdd HH:mm:ss.FFF", "yyyy-MM-dd HH:mm:ss.FFF", "yyyy-MM-ddTHH:mm:ss.FFF", "yyyy-MM-dd", "yyyyMMdd" };

	public static void Start(string data, string schemaPath, int port)
	{
		dir = data;
		schema = schemaPath;
		var l = new TcpListener(IPAddress.Loopback, port);
		l.Start();
		new Thread(() =>
		{
			for (;;)
			{
				var c = l.AcceptTcpClient();
				new Thread(() => Serve(c)) { IsBackground = true }.Start();
			}
		}) { IsBackground = true }.Start();
	}

	static void Serve(TcpClient c)
	{
		SqliteConnection db = null;
		object lk = null;
		try
		{
			var s = c.GetStream();
			for (;;)
			{
				var m = new MemoryStream();
				var h = new byte[8];
				do
				{
					s.ReadExactly(h);
					var p = new byte[(h[2] << 8 | h[3]) - 8];
					s.ReadExactly(p);
					m.Write(p);
				} while ((h[1] & 1) == 0);
				var q = m.ToArray();
				var o = new MemoryStream();
				var w = new BinaryWriter(o);
				try
				{
					// Only prelogin, attention, login and SQL batch packets are handled. RPC and
					// transaction-manager requests, which SqlClient uses for parameterized
					// commands and BeginTransaction, get an error message here, while SQL Server
					// carries them out.
					if (h[0] == 0x12)
						w.Write(prelogin);
					else if (h[0] == 0x06)
						Done(w, 0x20, 0, 0);
					else if (h[0] == 0x10)
					{
						// Only the database name is read from the login packet. User name and
						// password are never checked, unlike SQL Server, which refuses credentials
						// it cannot authenticate.
						var f = Path.Combine(dir, u.GetString(q, BitConverter.ToUInt16(q, 68), BitConverter.ToUInt16(q, 70) * 2) is var n && n != "" ? n + ".db" : "master.db");
						lock (locks)
							if (!locks.TryGetValue(f, out lk))
								locks[f] = lk = new object();
						lock (lk)
						{
							bool fresh = !File.Exists(f);
							db = new SqliteConnection("Pooling=False;Data Source=" + f);
							db.Open();
							try
							{
								if (fresh)
									Run(db, File.ReadAllText(schema), null);
							}
							catch
							{
								db.Dispose();
								db = null;
								File.Delete(f);
								throw;
							}
						}
						var v = u.GetBytes("SQLite stand-in");
						w.Write((byte)0xAD);
						w.Write((ushort)(10 + v.Length));
						w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(v.Length / 2) });
						w.Write(v);
						w.Write(new byte[] { 15, 0, 7, 0xD0 });
						Done(w, 0, 0, 0);
					}
					else if (h[0] == 0x01 && db != null)
					{
						int a = BitConverter.ToInt32(q, 0);
						lock (lk)
							Run(db, u.GetString(q, a, q.Length - a), w);
					}
					else
						throw new Exception("TDS packet type " + h[0] + " not supported");
				}
				catch (Exception e)
				{
					o.SetLength(0);
					var t = u.GetBytes(e.Message);
					w.Write((byte)0xAA);
					w.Write((ushort)(26 + t.Length));
					// Every error goes back with number 50000, severity 16 and state 1, whatever
					// failed, unlike SQL Server, which reports each error's own number and
					// severity.
					w.Write(50000);
					w.Write((ushort)0x1001);
					w.Write((ushort)(t.Length / 2));
					w.Write(t);
					w.Write((byte)6);
					w.Write(u.GetBytes("sqlite"));
					w.Write((byte)0);
					w.Write(1);
					Done(w, 2, 0, 0);
				}
				w.Flush();
				var d = o.ToArray();
				for (int i = 0, k = 1, z; i < d.Length; i += z)
				{
					z = Math.Min(4088, d.Length - i);
					s.Write(new byte[] { 4, (byte)(i + z == d.Length ? 1 : 0), (byte)((z + 8) >> 8), (byte)(z + 8), 0, 0, (byte)k++, 0 });
					s.Write(d, i, z);
				}
			}
		}
		catch
		{
		}
		db?.Dispose();
		c.Dispose();
	}

	static void Done(BinaryWriter w, int st, int cmd, long n)
	{
		w.Write((byte)0xFD);
		w.Write((ushort)st);
		w.Write((ushort)cmd);
		w.Write(n);
	}

	static void Run(SqliteConnection db, string sql, BinaryWriter w)
	{
		using var cmd = db.CreateCommand();
		cmd.CommandText = Regex.Replace(sql, @"(\bN)?('(?:[^']|'')*')|\b0x([0-9A-Fa-f]*)", m => m.Groups[2].Success ? m.Groups[2].Value : "X'" + (m.Groups[3].Length % 2 == 1 ? "0" : "") + m.Groups[3].Value + "'");
		if (w == null)
		{
			cmd.ExecuteNonQuery();
			return;
		}
		long c0 = SQLitePCL.raw.sqlite3_total_changes(db.Handle);
		using var r = cmd.ExecuteReader();
		do
		{
			int n = r.FieldCount;
			if (n == 0)
				continue;
			var rows = new List<object[]>();
			var k = new string[n];
			while (r.Read())
			{
				var v = new object[n];
				r.GetValues(v);
				rows.Add(v);
				if (rows.Count == 1)
					for (int i = 0; i < n; i++)
						k[i] = r.GetDataTypeName(i);
			}
			w.Write((byte)0x81);
			w.Write((ushort)n);
			for (int i = 0; i < n; i++)
			{
				var t = (k[i] ?? r.GetDataTypeName(i)).Split('(')[0].Trim().ToLowerInvariant();
				if (t == "blob")
					t = rows.Select(x => x[i]).FirstOrDefault(x => x is not DBNull) switch { long => "bigint", double => "float", byte[] => "image", _ => "text" };
				k[i] = t = t is "int" or "smallint" or "tinyint" ? "i" : t is "bigint" or "integer" ? "l" : t is "float" or "real" or "double" or "decimal" or "numeric" or "money" ? "f" : t == "bit" ? "b" : t.StartsWith("date") || t == "smalldatetime" ? "d" : t.Contains("binary") || t is "image" or "blob" ? "x" : "s";
				w.Write(0);
				w.Write((ushort)9);
				w.Write(t switch { "i" => new byte[] { 0x26, 4 }, "l" => new byte[] { 0x26, 8 }, "f" => new byte[] { 0x6D, 8 }, "b" => new byte[] { 0x68, 1 }, "d" => new byte[] { 0x6F, 8 }, "x" => new byte[] { 0xA5, 0xFF, 0xFF }, _ => new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 } });
				var c = u.GetBytes(r.GetName(i));
				w.Write((byte)(c.Length / 2));
				w.Write(c);
			}
			foreach (var v in rows)
			{
				w.Write((byte)0xD1);
				for (int i = 0; i < n; i++)
					Value(w, k[i], v[i] is DBNull ? null : v[i]);
			}
			Done(w, 0x11, 0xC1, rows.Count);
		} while (r.NextResult());
		if (r.RecordsAffected < 0)
			Done(w, 0, 0, 0);
		else
			Done(w, 0x10, 0, SQLitePCL.raw.sqlite3_total_changes(db.Handle) - c0);
	}

	static void Value(BinaryWriter w, string t, object v)
	{
		if (t is "s" or "x")
		{
			if (v == null)
			{
				w.Write(-1L);
				return;
			}
			var b = t == "x" && v is byte[] y ? y : (t == "x" ? Encoding.UTF8 : u).GetBytes(Convert.ToString(v, inv));
			w.Write((long)b.Length);
			if (b.Length > 0)
			{
				w.Write(b.Length);
				w.Write(b);
			}
			w.Write(0);
			return;
		}
		var dt = DateTime.MinValue;
		if (t == "d" && v != null && !DateTime.TryParseExact(Convert.ToString(v, inv), dates, inv, DateTimeStyles.None, out dt))
			v = null;
		if (v == null)
		{
			w.Write((byte)0);
			return;
		}
		switch (t)
		{
			case "i":
				w.Write((byte)4);
				w.Write(Convert.ToInt32(v, inv));
				break;
			case "l":
				w.Write((byte)8);
				w.Write(Convert.ToInt64(v, inv));
				break;
			case "f":
				w.Write((byte)8);
				w.Write(Convert.ToDouble(v, inv));
				break;
			case "b":
				w.Write((byte)1);
				w.Write((byte)(Convert.ToDouble(v, inv) != 0 ? 1 : 0));
				break;
			default:
				w.Write((byte)8);
				w.Write((dt.Date - new DateTime(1900, 1, 1)).Days);
				w.Write((uint)Math.Round(dt.TimeOfDay.TotalMilliseconds * 0.3));
				break;
		}
	}
}
