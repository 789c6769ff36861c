// Stand-in for SQL Server, for this library's tests and example only: a TCP server on 127.0.0.1 that
// speaks the part of TDS 7.4 that System.Data.SqlClient uses for the library's calls and hands every
// statement on to SQLite, in the file it is given. Start: dotnet SqlServer.dll PORT FILE
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SyveRix.DataLayer.Stubs
{
    public class SqlServerStandIn : IDisposable
    {
        private TcpListener listener;

        public SqlServerStandIn(int port, string file)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                        new Thread(new TdsSession(listener.AcceptTcpClient(), file).Run) { IsBackground = true }.Start();
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }
        public void Dispose()
        {
            listener.Stop();
        }
        public static void Main(string[] args)
        {
            new SqlServerStandIn(int.Parse(args[0]), args[1]);
            Thread.Sleep(Timeout.Infinite);
        }
    }

    public class TdsSession
    {
        private class Parameter
        {
            public string Name;
            public byte[] Type;
            public object Value;
            public bool Output;
        }
        private static readonly byte[] NVarCharMax = { 0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static long transactions = 0;
        private Stream net;
        private SqliteConnection db;
        private MemoryStream answer = new MemoryStream();
        private BinaryWriter w;
        private byte type;

        public TdsSession(TcpClient client, string file)
        {
            client.NoDelay = true;
            net = client.GetStream();
            w = new BinaryWriter(answer);
            db = new SqliteConnection("Data Source=" + file + ";Pooling=False");
        }
        public void Run()
        {
            using (net)
            using (db)
            {
                db.Open();
                // SCOPE_IDENTITY here returns SQLite's last inserted rowid on this connection,
                // which is 0 before any insert. SQL Server instead keeps it to the current scope
                // and gives null when that scope made no identity value.
                db.CreateFunction("SCOPE_IDENTITY", () => SQLitePCL.raw.sqlite3_last_insert_rowid(db.Handle));
                try
                {
                    for (byte[] m = Receive(); m != null; m = Receive())
                    {
                        try
                        {
                            Answer(m);
                        }
                        catch (Exception e)
                        {
                            answer.SetLength(0);
                            w.Write((byte)0xAA);
                            w.Write((ushort)(14 + 2 * e.Message.Length));
                            // The error number sent is the SQLite error code, or 50000 for any
                            // other exception, unlike SQL Server, which sends its own error
                            // numbers.
                            w.Write(e is SqliteException s ? s.SqliteErrorCode : 50000);
                            w.Write(new byte[] { 1, 16 });
                            w.Write((ushort)e.Message.Length);
                            w.Write(Encoding.Unicode.GetBytes(e.Message));
                            w.Write(new byte[6]);
                            Done(type == 0x03 ? 0xFE : 0xFD, 2, 0);
                        }
                        Send();
                    }
                }
                catch (IOException)
                {
                }
            }
        }
        private byte[] Receive()
        {
            // A message ends with the packet whose status has 0x01; the reset bits need no answer.
            MemoryStream m = new MemoryStream();
            byte[] h = new byte[8];
            do
            {
                if (net.ReadAtLeast(h, 8, false) < 8)
                    return null;
                byte[] b = new byte[(h[2] << 8 | h[3]) - 8];
                net.ReadExactly(b);
                m.Write(b);
            } while ((h[1] & 1) == 0);
            type = h[0];
            return m.ToArray();
        }
        private void Answer(byte[] m)
        {
            // Batch, RPC and transaction requests begin with ALL_HEADERS and its total length.
            int p = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(m, 0) : 0;
            // Encryption is declined whatever the client asks, unlike SQL Server, which can
            // negotiate TLS.
            if (type == 0x12)
                w.Write(new byte[] { 1, 0, 6, 0, 1, 0xFF, 2 }); // PRELOGIN: no encryption
            else if (type == 0x10)
            {
                // LOGINACK for TDS 7.4, then the collation, which the client needs for string parameters.
                w.Write(new byte[] { 0xAD, 10, 0, 1, 0x74, 0, 0, 4, 0, 15, 0, 0x07, 0xD0, 0xE3, 8, 0, 7, 5 });
                w.Write(NVarCharMax, 3, 5);
                w.Write((byte)0);
                Done(0xFD, 0, 0);
            }
            else if (type == 0x01)
                Execute(Encoding.Unicode.GetString(m, p, m.Length - p), new List<Parameter>());
            else if (type == 0x03)
                Rpc(m, p + 6);
            else if (type == 0x0E)
            {
                // Transaction manager: 5 begin, 7 commit, 8 rollback.
                using (SqliteCommand cmd = Command(m[p] == 5 ? "BEGIN" : m[p] == 7 ? "COMMIT" : "ROLLBACK", new List<Parameter>()))
                    cmd.ExecuteNonQuery();
                if (m[p] == 5)
                {
                    w.Write(new byte[] { 0xE3, 11, 0, 8, 8 });
                    w.Write(Interlocked.Increment(ref transactions));
                    w.Write((byte)0);
                }
                else
                    w.Write(new byte[] { 0xE3, 3, 0, (byte)(m[p] == 7 ? 9 : 10), 0, 0 });
                Done(0xFD, 0, 0);
            }
            else if (type == 0x06)
                Done(0xFD, 0x20, 0);
        }
        /// <summary>
        /// Rpc is called with the offset six bytes past the headers, so the procedure the request
        /// names is never read and every RPC is run as sp_executesql. SQL Server instead runs the
        /// procedure that the request names.
        /// </summary>
        private void Rpc(byte[] m, int p)
        {
            // sp_executesql: each parameter is a name, a status (0x01 output), an int (26 04, 26 08) or
            // nvarchar (E7) TYPE_INFO and a value. The first two are the statement and its declarations.
            List<Parameter> ps = new List<Parameter>();
            while (p < m.Length)
            {
                Parameter x = new Parameter();
                x.Name = Encoding.Unicode.GetString(m, p + 1, m[p] * 2);
                p += 1 + m[p] * 2;
                x.Output = (m[p++] & 1) != 0;
                bool integer = m[p] == 0x26;
                x.Type = m[p..(p += integer ? 2 : 8)];
                int n = integer ? m[p++] : BitConverter.ToUInt16(m, (p += 2) - 2);
                if (integer && n > 0)
                    x.Value = n == 4 ? BitConverter.ToInt32(m, p) : BitConverter.ToInt64(m, p);
                else if (!integer && n != 0xFFFF)
                    x.Value = Encoding.Unicode.GetString(m, p, n);
                p += n == 0xFFFF ? 0 : n;
                ps.Add(x);
            }
            Execute((string)ps[0].Value, ps);
        }
        private void Execute(string sql, List<Parameter> ps)
        {
            // A trailing "set @x = expression" sets an output parameter to "select expression".
            Match set = Regex.Match(sql, @"^(.*)\bset\s+(@\w+)\s*=(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int count;
            // The statement goes to SQLite unchanged, so T-SQL that SQLite does not accept fails
            // here where SQL Server would run it.
            using (SqliteCommand cmd = Command(set.Success ? set.Groups[1].Value : sql, ps))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                do
                {
                    if (r.FieldCount > 0)
                        Result(r);
                } while (r.NextResult());
                count = r.RecordsAffected;
            }
            object value = null;
            if (set.Success)
                using (SqliteCommand cmd = Command("select " + set.Groups[3].Value, ps))
                    value = cmd.ExecuteScalar();
            for (int i = 2; i < ps.Count; i++)
                if (ps[i].Output)
                {
                    w.Write((byte)0xAC);
                    w.Write((ushort)i);
                    Name(ps[i].Name);
                    w.Write(new byte[] { 1, 0, 0, 0, 0, 0, 0 });
                    w.Write(ps[i].Type);
                    Value(ps[i].Type, ps[i].Name == set.Groups[2].Value ? value : null);
                }
            Done(type == 0x03 ? 0xFE : 0xFD, count < 0 ? 0 : 0x10, Math.Max(count, 0));
        }
        private SqliteCommand Command(string sql, List<Parameter> ps)
        {
            SqliteCommand cmd = db.CreateCommand();
            cmd.CommandText = sql;
            foreach (Parameter x in ps.Skip(2))
                cmd.Parameters.AddWithValue(x.Name, x.Value ?? DBNull.Value);
            return cmd;
        }
        private void Result(SqliteDataReader r)
        {
            // A column is int, bigint, float or nvarchar(max) by its non-null values, else its declared type.
            List<object[]> rows = new List<object[]>();
            while (r.Read())
            {
                object[] row = new object[r.FieldCount];
                r.GetValues(row);
                rows.Add(row);
            }
            byte[][] types = new byte[r.FieldCount][];
            w.Write((byte)0x81);
            w.Write((ushort)r.FieldCount);
            for (int i = 0; i < r.FieldCount; i++)
            {
                object[] vs = rows.Select(row => row[i]).Where(v => v != DBNull.Value).ToArray();
                string declared = vs.Length > 0 ? "" : r.GetDataTypeName(i).ToUpperInvariant();
                // The type follows the values read, so one column can come back as int in one
                // query and as bigint or nvarchar in another. SQL Server always sends the column's
                // declared type.
                if (vs.Length > 0 ? vs.All(v => v is long) : declared.Contains("INT"))
                    types[i] = new byte[] { 0x26, (byte)(vs.All(v => (long)v == (int)(long)v) ? 4 : 8) };
                else if (vs.Length > 0 ? vs.All(v => v is long || v is double) : Regex.IsMatch(declared, "REAL|FLOA|DOUB"))
                    types[i] = new byte[] { 0x6D, 8 };
                else
                    types[i] = NVarCharMax;
                w.Write(new byte[] { 0, 0, 0, 0, 1, 0 });
                w.Write(types[i]);
                Name(r.GetName(i));
            }
            foreach (object[] row in rows)
            {
                w.Write((byte)0xD1);
                for (int i = 0; i < row.Length; i++)
                    Value(types[i], row[i]);
            }
            Done(type == 0x03 ? 0xFF : 0xFD, 0x01, 0);
        }
        private void Value(byte[] t, object v)
        {
            if (v == DBNull.Value)
                v = null;
            if (t[0] == 0xE7)
            {
                // nvarchar(max) goes as PLP: total length, chunks of length and bytes, then length 0.
                byte[] b = v == null ? null : Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                w.Write(b == null ? -1L : b.Length);
                if (b?.Length > 0)
                {
                    w.Write(b.Length);
                    w.Write(b);
                }
                if (b != null)
                    w.Write(0);
            }
            else if (v == null)
                w.Write((byte)0);
            else
            {
                w.Write(t[1]);
                if (t[0] == 0x6D)
                    w.Write(Convert.ToDouble(v));
                else if (t[1] == 4)
                    w.Write(Convert.ToInt32(v));
                else
                    w.Write(Convert.ToInt64(v));
            }
        }
        private void Name(string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }
        private void Done(int token, int status, long count)
        {
            w.Write((byte)token);
            w.Write((ushort)status);
            w.Write((ushort)0);
            w.Write(count);
        }
        private void Send()
        {
            // Answers go as packets of type 4 and at most 4096 bytes; the last one's status is 0x01.
            byte[] b = answer.ToArray();
            answer.SetLength(0);
            int i = 0, id = 1;
            do
            {
                int n = Math.Min(4088, b.Length - i);
                net.Write(new byte[] { 4, (byte)(i + n == b.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id++, 0 });
                net.Write(b, i, n);
                i += n;
            } while (i < b.Length);
        }
    }
}
