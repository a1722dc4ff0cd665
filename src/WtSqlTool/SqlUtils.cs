/*
 * Exports rows of a SQL Server table as a script of INSERT statements. If no columns are given,
 * CreateInserts fills them in from GetColumnNames. It then checks for an identity column, selects
 * the rows through ExecSql and turns each value into a T-SQL literal. Every helper closes its
 * reader before returning, because all these calls share one connection and the export reader is
 * opened last. ExportParms carries the table, filter, file and columns.
 */
using System;
using System.Text;
using System.IO;
using System.Data;
using System.Globalization;
using System.Data.SqlClient;
using System.Collections;

namespace WtSqlTool
{
	public class SqlUtils
	{
		public static ArrayList GetTableNames(SqlConnection sqlConn)
		{
            ArrayList returnList = new ArrayList();
 
            // xtype 'U' restricts sysobjects to user tables.
            SqlDataReader rdr = ExecSql(sqlConn, "select name from sysobjects where xtype = 'U' order by name");

            if (rdr.HasRows)
            {
                while (rdr.Read())
                {
                    returnList.Add(rdr.GetString(0));
                }
            }
            rdr.Close();
            return returnList;
		}
 
		public static ArrayList GetColumnNames(SqlConnection sqlConn, string sTableName)
		{
            ArrayList returnList = new ArrayList();

            // The condition 1=2 returns no rows but still gives the result schema, so FieldCount
            // and GetName list the columns in table order.
            SqlDataReader rdr = ExecSql(sqlConn, "select * from [" + sTableName + "] where 1=2"); 
 
            for (int i = 0; i < rdr.FieldCount; i++)
            {
                returnList.Add(rdr.GetName(i));
            }

            rdr.Close();

            return returnList;
		}

        public static SqlDataReader ExecSql(SqlConnection SqlConn, string sSql)
		{
            // The adapter is only used to build the command. The connection must already be open,
            // and the caller must close the returned reader. SequentialAccess means columns have
            // to be read in rising index order.
            SqlDataAdapter da = new SqlDataAdapter(sSql, SqlConn);
            
            SqlDataReader rdr = da.SelectCommand.ExecuteReader(
                CommandBehavior.SequentialAccess);

            return rdr;
		}

        /// <summary>
        /// Turns a value into a literal. DBNull becomes null and integer and decimal types are left
        /// unquoted. A DateTime becomes a quoted invariant timestamp, and a byte array becomes hex
        /// (0x0A, 0xFF gives 0x0AFF). Anything else is quoted with its quotes doubled, so O'Brien
        /// becomes 'O''Brien'.
        /// </summary>
        private static string ColValueToString(object obj)
        {
            bool quoted = true;
            if (obj is DBNull)
                return "null";
            if (obj is System.Int16)
                quoted = false;
            else if (obj is System.Int32)
                quoted = false;
            else if (obj is System.Int64)
                quoted = false;
            else if (obj is System.Double)
                quoted = false;
            else if (obj is System.Decimal)
                quoted = false;
            else if (obj is System.DateTime)
                obj = ((DateTime)obj).ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture);
            else if (obj is byte[])
                return "0x" + BitConverter.ToString((byte[])obj).Replace("-", "");
            
            StringBuilder sb = new StringBuilder();
            if (quoted)
                sb.Append("'");
            // Unquoted numbers also pass through here, so the invariant culture keeps 1.5 from
            // turning into 1,5.
            sb.Append(FixQuotes(Convert.ToString(obj, CultureInfo.InvariantCulture)));
            if (quoted)
                sb.Append("'");

            return sb.ToString();
        }
        
		public static string FixQuotes(string str)
		{
			if (str == null)
				return str;
			return str.Replace("'", "''");
		}

        public static bool HasIdentityColumn(SqlConnection sqlConn, ExportParms ep)
        {

            bool isIdentity = false;

            string identitySql = "select " +
                "o.name AS [Table Name], " +
                "c.name AS [Column Name] " +
                "from sysobjects o " +
                "join syscolumns c on o.id = c.id " +
                "where o.type = 'U' and COLUMNPROPERTY(o.id, c.name, 'IsIdentity') = 1 " +
                "and o.name = @TableName";

            SqlCommand cmd = new SqlCommand(identitySql, sqlConn);
            // The table name is sent as a parameter. A null TableName is sent as an empty string,
            // which matches no table.
            cmd.Parameters.AddWithValue("@TableName", ep.TableName ?? "");

            SqlDataReader rdr = cmd.ExecuteReader(CommandBehavior.SequentialAccess);
            try
            {

                // A table has at most one identity column, so only the first row is read. The flag
                // is set only if that column is being exported.
                if (rdr.HasRows)
                {
                    rdr.Read();
                    if (ep.IncludedColumns.Contains(rdr.GetValue(1).ToString()))
                        isIdentity = true;
                }
            }
            finally
            {
                rdr.Close();
            }

            return isIdentity;
        }

        public static int CreateInserts(SqlConnection sqlConn, ExportParms ep)
        {

            bool isIdentityColumn = false;

            int count = 0;

            StreamWriter sw = null;
            StringBuilder selClause = new StringBuilder();

            selClause.Append("select ");

            // if no columns spec'd, then use all
            if (ep.IncludedColumns.Count == 0)
                ep.IncludedColumns.AddRange(GetColumnNames(sqlConn, ep.TableName));

            // This must run after the column list is filled in and before the export reader opens,
            // because only one reader can be open on the connection.
            isIdentityColumn = HasIdentityColumn(sqlConn, ep);

            for (int i = 0; i < ep.IncludedColumns.Count; i++)
            {
                if (i > 0)
                    selClause.Append(',');

                selClause.Append("[" + ep.IncludedColumns[i] + "]");
            }


            selClause.Append(" from [");
            selClause.Append(ep.TableName + "]");

            // WhereClause is added as written and without the word where, for example "Id > 10".
            if (ep.WhereClause.Length > 0)
            {
                selClause.Append(" where ");
                selClause.Append(ep.WhereClause);
            }

            SqlDataReader rdr = ExecSql(sqlConn, selClause.ToString());

            try
            {

                if (rdr.HasRows)
                {

                    // The file is created only when rows exist and a file name is given.
                    // AppendToFile chooses between appending and overwriting.
                    if (ep.FileName.Length > 0)
                    {
                        sw = new StreamWriter(ep.FileName, ep.AppendToFile); 
                        sw.WriteLine("----------------------------------------------------");
                        sw.WriteLine("-- Table Name: " + ep.TableName);
                        sw.WriteLine("----------------------------------------------------");
                    }

                    // Lets the inserts supply explicit identity values. It is switched off again
                    // after the last row.
                    if (isIdentityColumn && sw != null)
                        sw.WriteLine(string.Format("SET IDENTITY_INSERT [{0}] ON;", ep.TableName) );

                    while (rdr.Read())
                    {
                        
                        bool firstCol = true;
                        StringBuilder insSql = new StringBuilder();
                        insSql.Append("insert into [");
                        insSql.Append(ep.TableName);
                        insSql.Append("] ");

                        StringBuilder valsSql = new StringBuilder();
                        valsSql.Append(" values ");

                        for (int i = 0; i < rdr.FieldCount; i++)
                        {

                            // Builds the column list and the value list side by side, giving for
                            // example: insert into [T] ([Id],[Name]) values (1,'x');
                            if (!firstCol) {
                                insSql.Append(",");
                                valsSql.Append(",");

                            } else {
                                insSql.Append("(");
                                valsSql.Append("(");
                            }

                            insSql.Append("[" + rdr.GetName(i) + "]");
                            valsSql.Append(ColValueToString(rdr.GetValue(i)));
                            
                            firstCol = false;
                        }

                        insSql.Append(")");
                        valsSql.Append(")");

                        insSql.Append(valsSql.ToString());

                        // count rises only when a file is written, so without a file name the
                        // method returns 0.
                        if (sw != null)
                        {
                            insSql.Append(';');
                            sw.WriteLine(insSql.ToString());

                            count++;
                            // A GO batch separator follows every 100 inserts.
                            if (count % 100 == 0 )
                                sw.WriteLine("GO");
                        }
                    }
                
                    if (isIdentityColumn && sw != null)
                        sw.WriteLine(string.Format("SET IDENTITY_INSERT [{0}] OFF;", ep.TableName) );

                    // Closes the last partial batch: with 250 rows, GO follows rows 100, 200 and
                    // 250. Without a file, count is 0, so nothing is written here.
                    if (count % 100 != 0)
                        sw.WriteLine("GO");

                }
            }
            catch (Exception ex)
            {
                throw(ex);
            }
            finally
            {
                // Runs on success or failure. It frees the connection for later readers and
                // flushes and closes the file.
                rdr.Close();
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                }
            }
            return count;		
        }

	}

	/// <summary>
	/// An empty IncludedColumns list means all columns. CreateInserts fills it in, which changes
	/// the caller's instance.
	/// </summary>
	public class ExportParms
	{
        public string TableName = "";
        public string WhereClause = "";
        public string FileName = "";
        /// <summary>
        /// false overwrites any existing file.
        /// </summary>
        public bool AppendToFile = false;

        public ArrayList IncludedColumns = new ArrayList();
	}
}
