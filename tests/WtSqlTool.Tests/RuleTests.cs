/*
 * Checks three utilities apart from the window: the PelmeviaCrypt cipher, key lookups in
 * PelmeviaIniFile, and SqlUtils.CreateInserts writing an insert script from a table reached
 * through StandIn. Each test builds its input in a fresh TempDir folder.
 */
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using Pelmevia.Utility;
using Xunit;

namespace WtSqlTool.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CryptRoundTripsItsCharacterSetAndLeavesOthers()
        {
            // Letters, a digit, space and this punctuation must change under Encrypt and come back
            // under Decrypt, while é, tab and the double quote pass through unchanged.
            string password = "Secret9 ~!@#$%^&*()_+-=[]{}|<>?:;.,";
            Assert.NotEqual(password, PelmeviaCrypt.Encrypt(password));
            Assert.Equal(password, PelmeviaCrypt.Decrypt(PelmeviaCrypt.Encrypt(password)));
            Assert.Equal("é\t\"", PelmeviaCrypt.Encrypt("é\t\""));
        }

        [Fact]
        public void IniFileReadsValuesIgnoringCaseAndSpaces()
        {
            string file = Path.Combine(Harness.TempDir(), "run.wql");
            // Stray spaces and mixed case must be ignored, the value of File1 keeps its inner '=',
            // and logon belongs to Connection, so asking for it under Files gives an empty string.
            File.WriteAllText(file, "[Connection]\n  Server  =  db1 \nlogon=sa\n[Files]\nFile1 = a=b.sql\n[begin script]\nselect 1\n");
            PelmeviaIniFile ini = new PelmeviaIniFile(file);
            Assert.Equal("db1", ini.IniReadValue("connection", "SERVER"));
            Assert.Equal("a=b.sql", ini.IniReadValue("Files", "File1"));
            Assert.Equal("", ini.IniReadValue("Files", "logon"));
            Assert.Equal("", ini.IniReadValue("Output", "File"));
            // A file that does not exist reads as empty values rather than throwing.
            Assert.Equal("", new PelmeviaIniFile(file + ".missing").IniReadValue("Connection", "server"));
        }

        /// <summary>GO after every 100 rows and at the end; SET IDENTITY_INSERT only when the identity column is exported; append keeps the file.</summary>
        [Fact]
        public void CreateInsertsBatchesIdentityAndAppend()
        {
            string file = Path.Combine(Harness.TempDir(), "big.sql");
            using (StandIn server = new StandIn())
            using (SqlConnection conn = server.Connect())
            {
                // The recursive query adds ids 1 to 150 named row1 to row150.
                new SqlCommand("create table big (id integer primary key, name varchar(20));"
                    + "with recursive n(i) as (select 1 union all select i + 1 from n where i < 150) insert into big (id, name) select i, 'row' || i from n;", conn).ExecuteNonQuery();
                Assert.Equal(150, SqlUtils.CreateInserts(conn, new ExportParms { TableName = "big", FileName = file }));
                ExportParms nameOnly = new ExportParms { TableName = "big", FileName = file, WhereClause = "id <= 2", AppendToFile = true };
                nameOnly.IncludedColumns.Add("name");
                Assert.Equal(2, SqlUtils.CreateInserts(conn, nameOnly));
            }
            string[] lines = File.ReadAllLines(file);
            // Three header lines, IDENTITY_INSERT ON at 3, rows 1-100 at 4-103, GO at 104, rows
            // 101-150 at 105-154, OFF at 155 and GO at 156, then six appended lines from 157.
            Assert.Equal(163, lines.Length);
            Assert.Equal("SET IDENTITY_INSERT [big] ON;", lines[3]);
            Assert.Equal("insert into [big] ([id],[name]) values (1,'row1');", lines[4]);
            Assert.Equal("GO", lines[104]);
            Assert.Equal("SET IDENTITY_INSERT [big] OFF;", lines[155]);
            Assert.Equal("GO", lines[156]);
            Assert.Equal(new[] { "-- Table Name: big", "insert into [big] ([name]) values ('row1');", "insert into [big] ([name]) values ('row2');", "GO" },
                lines.Skip(157).Where(l => !l.StartsWith("-----")));
        }
    }
}
