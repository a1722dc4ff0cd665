// Stand-in for SQL Server: runs the statements of a T-SQL batch on one SQLite database and writes
// their results as TDS tokens. On top of SQLite it offers sysobjects, syscolumns,
// COLUMNPROPERTY(id, column, 'IsIdentity'), PRINT and SET (taken without effect). Statements are
// separated by ';' (PRINT and SET also end at the end of their line).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class SqliteBatch : IDisposable
    {
        enum Kind { Int, Float, DateTime, Text, Binary }

        readonly SqliteConnection m_conn;

        public SqliteBatch(string path)
        {
            m_conn = new SqliteConnection("Data Source=" + path + ";Pooling=False");
            m_conn.Open();
            m_conn.CreateFunction("COLUMNPROPERTY", (long id, string column, string property) => ColumnProperty(id, column, property));
            // In this stub sysobjects lists only user tables, each with xtype 'U', and syscolumns
            // has only id and name, unlike SQL Server, which also lists views and procedures
            // there.
            Execute("CREATE TEMP VIEW sysobjects AS SELECT rowid AS id, name, 'U' AS xtype, 'U' AS type FROM main.sqlite_master"
                + " WHERE type = 'table' AND name NOT LIKE 'sqlite%';"
                + "CREATE TEMP VIEW syscolumns AS SELECT o.id AS id, c.name AS name FROM sysobjects o JOIN pragma_table_info(o.name) c;");
        }

        public void Dispose()
        {
            m_conn.Dispose();
        }

        void Execute(string sql)
        {
            using (SqliteCommand cmd = new SqliteCommand(sql, m_conn))
                cmd.ExecuteNonQuery();
        }

        /// <summary>IsIdentity is 1 for a table's INTEGER PRIMARY KEY column, which SQLite numbers itself.</summary>
        object ColumnProperty(long id, string column, string property)
        {
            // This stub gives null for every property but IsIdentity, unlike SQL Server's
            // COLUMNPROPERTY, which also answers AllowsNull or Precision.
            if (!property.Equals("IsIdentity", StringComparison.OrdinalIgnoreCase))
                return null;
            using (SqliteCommand cmd = new SqliteCommand("SELECT count(*) FROM main.sqlite_master m JOIN pragma_table_info(m.name) c"
                + " WHERE m.rowid = $id AND c.name = $column COLLATE NOCASE AND c.pk = 1 AND upper(c.type) = 'INTEGER'"
                + " AND (SELECT count(*) FROM pragma_table_info(m.name) WHERE pk > 0) = 1", m_conn))
            {
                cmd.Parameters.AddWithValue("$id", id);
                cmd.Parameters.AddWithValue("$column", column);
                return (long)cmd.ExecuteScalar();
            }
        }

        /// <summary>Runs the statements in order; the first failing one ends the batch with an error. Returns false then.</summary>
        public bool Run(string sql, List<KeyValuePair<string, object>> parameters, TokenWriter reply, bool inProc)
        {
            try
            {
                foreach (string statement in Split(sql))
                {
                    string keyword = Keyword(statement);
                    // SET gets a DONE token but changes nothing here, unlike SQL Server, where SET
                    // NOCOUNT ON stops row counts being reported.
                    if (keyword == "SET")
                    {
                        reply.Done(TdsSession.DoneMore, 0, 0, inProc);
                        continue;
                    }
                    using (SqliteCommand cmd = new SqliteCommand(keyword == "PRINT" ? "SELECT " + statement.Substring(5) : statement, m_conn))
                    {
                        if (parameters != null)
                        {
                            foreach (KeyValuePair<string, object> p in parameters)
                            {
                                if (statement.IndexOf(p.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                                    cmd.Parameters.AddWithValue(p.Key, p.Value);
                            }
                        }
                        if (keyword == "PRINT")
                        {
                            reply.Info(0, Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture));
                            reply.Done(TdsSession.DoneMore, 0, 0, inProc);
                            continue;
                        }
                        using (SqliteDataReader rdr = cmd.ExecuteReader())
                        {
                            if (rdr.FieldCount > 0)
                                WriteResult(rdr, reply, inProc);
                            else
                                reply.Done(TdsSession.DoneMore | TdsSession.DoneCount, 0, Math.Max(rdr.RecordsAffected, 0), inProc);
                        }
                    }
                }
            }
            catch (Exception e) when (e is SqliteException || e is InvalidOperationException)
            {
                // Every error goes out as number 50000, severity 16, and ends the batch here. SQL
                // Server sends each error's own number and lets a constraint violation leave the
                // rest of the batch running.
                reply.Error(50000, 16, e.Message);
                reply.Done(TdsSession.DoneError, 0, 0, inProc);
                return false;
            }
            finally
            {
                reply.EndBatch(inProc);
            }
            return true;
        }

        /// <summary>Splits at ';' outside quotes, brackets and comments, and after a PRINT or SET line.</summary>
        static List<string> Split(string sql)
        {
            List<string> statements = new List<string>();
            StringBuilder sb = new StringBuilder();
            // Statements are cut only at ';' and after PRINT or SET lines, so two lines without a
            // semicolon run as one command, unlike SQL Server.
            for (int i = 0; i <= sql.Length; i++)
            {
                char c = i < sql.Length ? sql[i] : ';';
                char next = i + 1 < sql.Length ? sql[i + 1] : '\0';
                if (c == '\'' || c == '"' || c == '[')
                {
                    char close = c == '[' ? ']' : c;
                    int end = sql.IndexOf(close, i + 1);
                    while (end >= 0 && end + 1 < sql.Length && sql[end + 1] == close && c != '[')
                        end = sql.IndexOf(close, end + 2);
                    end = end < 0 ? sql.Length - 1 : end;
                    sb.Append(sql, i, end - i + 1);
                    i = end;
                }
                else if (c == '-' && next == '-')
                {
                    while (i + 1 < sql.Length && sql[i + 1] != '\n')
                        i++;
                }
                else if (c == '/' && next == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 1;
                }
                else if (c == ';' || (c == '\n' && IsLineStatement(sb.ToString())))
                {
                    if (sb.ToString().Trim().Length > 0)
                        statements.Add(sb.ToString().Trim());
                    sb.Length = 0;
                }
                else
                {
                    sb.Append(c);
                }
            }
            return statements;
        }

        static bool IsLineStatement(string statement)
        {
            string keyword = Keyword(statement);
            return keyword == "PRINT" || keyword == "SET";
        }

        static string Keyword(string statement)
        {
            return Regex.Match(statement, @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
        }

        void WriteResult(SqliteDataReader rdr, TokenWriter reply, bool inProc)
        {
            int count = rdr.FieldCount;
            string[] declared = new string[count];
            for (int i = 0; i < count; i++)
            {
                try { declared[i] = rdr.GetDataTypeName(i).ToUpperInvariant(); }
                catch (InvalidOperationException) { declared[i] = ""; }
            }
            List<object[]> rows = new List<object[]>();
            while (rdr.Read())
            {
                object[] row = new object[count];
                rdr.GetValues(row);
                rows.Add(row);
            }
            Kind[] kinds = new Kind[count];
            for (int i = 0; i < count; i++)
                kinds[i] = KindOf(declared[i], rows.Select(r => r[i]).Where(v => !(v is DBNull)).ToList());

            reply.Byte(0x81); // COLMETADATA
            reply.UShort((ushort)count);
            for (int i = 0; i < count; i++)
            {
                reply.Int(0);
                reply.UShort(0x0001); // nullable
                // The wire type follows the Kind inferred from the fetched values, not the
                // declared column type as in SQL Server.
                switch (kinds[i])
                {
                    case Kind.Int: reply.Byte(0x26); reply.Byte(8); break;
                    case Kind.Float: reply.Byte(0x6D); reply.Byte(8); break;
                    case Kind.DateTime: reply.Byte(0x6F); reply.Byte(8); break;
                    case Kind.Binary: reply.Byte(0xA5); reply.UShort(0xFFFF); break;
                    default: reply.Byte(0xE7); reply.UShort(0xFFFF); reply.Bytes(TdsSession.Collation); break;
                }
                string name = rdr.GetName(i);
                reply.BVarChar(name.Length > 128 ? name.Substring(0, 128) : name);
            }
            foreach (object[] row in rows)
            {
                reply.Byte(0xD1); // ROW
                for (int i = 0; i < count; i++)
                    WriteValue(reply, kinds[i], row[i]);
            }
            reply.Done(TdsSession.DoneMore | TdsSession.DoneCount, 0xC1, rows.Count, inProc);
        }

        /// <summary>The column's type from its values; from its declared type when it holds no value.</summary>
        static Kind KindOf(string declared, List<object> values)
        {
            bool dateDeclared = declared.Contains("DATE") || declared.Contains("TIME");
            DateTime parsed;
            if (values.Count == 0)
            {
                if (dateDeclared)
                    return Kind.DateTime;
                if (declared.Contains("INT") || declared == "BIT")
                    return Kind.Int;
                return declared.Contains("REAL") || declared.Contains("FLOA") || declared.Contains("DOUB") ? Kind.Float : Kind.Text;
            }
            if (dateDeclared && values.All(v => v is string && DateTime.TryParse((string)v, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)))
                return Kind.DateTime;
            if (values.All(v => v is long))
                return Kind.Int;
            if (values.All(v => v is byte[]))
                return Kind.Binary;
            return values.All(v => v is long || v is double) ? Kind.Float : Kind.Text;
        }

        static void WriteValue(TokenWriter reply, Kind kind, object value)
        {
            if (value is DBNull)
            {
                if (kind == Kind.Text || kind == Kind.Binary)
                    reply.Long(-1); // PLP null
                else
                    reply.Byte(0);
                return;
            }
            switch (kind)
            {
                case Kind.Int:
                    reply.Byte(8);
                    reply.Long((long)value);
                    break;
                case Kind.Float:
                    reply.Byte(8);
                    reply.Bytes(BitConverter.GetBytes(Convert.ToDouble(value)));
                    break;
                case Kind.DateTime:
                    DateTime dt = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
                    reply.Byte(8);
                    reply.Int((dt.Date - new DateTime(1900, 1, 1)).Days);
                    reply.Int((int)Math.Min(Math.Round(dt.TimeOfDay.Ticks * 300.0 / TimeSpan.TicksPerSecond), 25919999)); // 1/300 s
                    break;
                default:
                    byte[] text = kind == Kind.Binary ? (byte[])value
                        : Encoding.Unicode.GetBytes(value is byte[] ? "0x" + Convert.ToHexString((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture));
                    reply.Long(text.Length);
                    if (text.Length > 0)
                    {
                        reply.Int(text.Length);
                        reply.Bytes(text);
                    }
                    reply.Int(0);
                    break;
            }
        }
    }
}
