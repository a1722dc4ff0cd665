using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Pelmevia.Utility;
using Xunit;
using static WtSqlTool.Tests.Harness;

namespace WtSqlTool.Tests
{
    public class BatchTests
    {
        /// <summary>
        /// The timestamp prefix the tests expect before each logged line: three date fields split
        /// by slashes, a time whose last field has four digits, then " :" and a tab. Assertions put
        /// it in front of the expected text, so only the text after it is fixed.
        /// </summary>
        const string Stamp = @"\d\d/\d\d/\d{4} \d\d:\d\d:\d\d:\d{4} :\t";

        [Fact]
        public void CommandLineRunsScriptIntoLogAndLogsLoginFailure()
        {
            string dir = TempDir();
            // The first batch ends with a select from a table that does not exist, so the
            // assertions on the second batch's print and rows show that the run goes on past that
            // error.
            File.WriteAllText(Path.Combine(dir, "script.sql"), "create table t (id integer primary key, name varchar(20));\n"
                + "insert into t (name) values ('Ann');\ninsert into t (name) values ('Bob');\nselect 'first' as x;\nselect * from nosuch;\ngo\n"
                + "print 'two rows'\nselect name from t order by id\ngo\n");
            using (StandIn server = new StandIn())
            {
                RunProgram(dir, null, "/C", "/S" + server.Server, "/Ddemo", "/Usa", "/P" + server.Password, "/Lrun.log", "/F" + Path.Combine(dir, "script.sql"));
                string log = File.ReadAllText(Path.Combine(dir, "run.log"));
                Assert.Contains("Password=*****;", log);
                Assert.Matches(Stamp + "two rows", log);
                // Each row is expected as its value followed by '|' on its own stamped line; \r?\n
                // lets either line ending pass.
                Assert.Matches(Stamp + "Ann\\|\r?\n" + Stamp + "Bob\\|", log);

                RunProgram(dir, null, "/C", "/S" + server.Server, "/Ddemo", "/Usa", "/Pwrong", "/Lbad.log", "/F" + Path.Combine(dir, "script.sql"));
                Assert.Contains("Login failed for user 'sa'.", File.ReadAllText(Path.Combine(dir, "bad.log")));
            }
        }

        /// <summary>Names that need brackets, and values written the same under German regional settings.</summary>
        [Fact]
        public void ExportBlockInScriptWritesInserts()
        {
            string dir = TempDir();
            // The export block names a table and fields containing spaces; where = price > 1 keeps
            // pen (1.5) and pad (2) and drops ink (0.5).
            File.WriteAllText(Path.Combine(dir, "script.sql"), "create table [order items] (id integer primary key, [item name] varchar(20), price float, sold datetime, code blob);\n"
                + "insert into [order items] ([item name], price, sold, code) values ('pen', 1.5, '2024-03-01 09:05:00', x'00ff'), ('pad', 2, null, null), ('ink', 0.5, null, null);\ngo\n"
                + "[export]\ntable = order items\nfield = item name\nfield = price\nfield = sold\nfield = code\nwhere = price > 1\nfilename = " + Path.Combine(dir, "out.sql") + "\ngo\n");
            using (StandIn server = new StandIn())
            {
                // LANG is set to a German locale, where a locale-following format would write 1,5;
                // the script path is relative to the working folder dir.
                RunProgram(dir, new Dictionary<string, string> { { "LANG", "de_DE.UTF-8" } }, "/C", "/S" + server.Server, "/Ddemo", "/Usa", "/P" + server.Password, "/Lrun.log", "/Fscript.sql");
            }
            // Skip(3) leaves the first three lines of out.sql unchecked; the rest must hold
            // bracketed names, 1.5 with a point, the datetime with milliseconds, the blob as
            // 0x00FF and null for nulls, then GO.
            Assert.Equal(new[]
            {
                "insert into [order items] ([item name],[price],[sold],[code]) values ('pen',1.5,'2024-03-01T09:05:00.000',0x00FF);",
                "insert into [order items] ([item name],[price],[sold],[code]) values ('pad',2,null,null);",
                "GO",
            }, File.ReadAllLines(Path.Combine(dir, "out.sql")).Skip(3));
        }

        [Fact]
        public void InstallRegistersWqlExtension()
        {
            string home = TempDir();
            // HOME and MONO_REGISTRY_PATH point at fresh temp folders, so the registry values
            // written by /install are read from the new home folder, not the user's own.
            RunProgram(home, new Dictionary<string, string> { { "HOME", home }, { "MONO_REGISTRY_PATH", TempDir() } }, "/install");
            string values = File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/explorer/fileexts/.wql/values.xml"));
            Assert.Matches("name=\"Application\"\\s+type=\"string\">[^<]*WtSqlTool.exe<", values);
        }

        /// <summary>A WQL run with a scrambled password, listed files with a gap in their numbering and its own script.</summary>
        [Fact]
        public void WqlFileRunsListedFilesThenItsScript()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "one.sql"), "create table t (id integer primary key, name varchar(20));\ninsert into t (name) values ('one');\n");
            File.WriteAllText(Path.Combine(dir, "two.sql"), "insert into t (name) values ('two');\n");
            File.WriteAllText(Path.Combine(dir, "four.sql"), "insert into t (name) values ('four');\n");
            using (StandIn server = new StandIn("Secret9"))
            {
                // The password is stored encrypted by PelmeviaCrypt with scrambled = yes; [Files]
                // skips File3, and one insert follows [end script].
                File.WriteAllText(Path.Combine(dir, "run.wql"), "[Connection]\nserver = " + server.Server + "\ndatabase = demo\nlogon = sa\n"
                    + "password = " + PelmeviaCrypt.Encrypt("Secret9") + "\nscrambled = yes\n"
                    + "[Output]\nFile = out.log\n[Files]\nFile1 = one.sql\nFile2 = two.sql\nFile4 = four.sql\n"
                    + "[begin script]\ninsert into t (name) values ('script');\ngo\nselect name from t order by id\ngo\n"
                    + "[end script]\ninsert into t (name) values ('after end');\n");
                RunProgram(dir, null, "run.wql");
                string log = File.ReadAllText(Path.Combine(dir, "out.log"));
                Assert.Contains("Password=*****;", log);
                Assert.Equal(4, Regex.Matches(log, Stamp + "Execute: ").Count);
                // The rows are one, two and script, with no four: File4, which comes after the
                // missing File3, is not run.
                Assert.Matches(Stamp + "name\\|\r?\n" + Stamp + "one\\|\r?\n" + Stamp + "two\\|\r?\n" + Stamp + "script\\|\r?\n", log);
                // Three rows (one, two, script) mean that neither four.sql nor the insert after
                // [end script] ran.
                Assert.Equal(3L, server.Scalar("select count(*) from t"));
            }
        }

        /// <summary>Each batch runs once; a set after one of more than ten columns gets its own widths.</summary>
        [Fact]
        public void WqlTabbedResultsWithoutTimestamps()
        {
            string dir = TempDir();
            string[] wide = Enumerable.Range(1, 11).Select(i => "c" + i).ToArray();
            using (StandIn server = new StandIn())
            {
                server.Scalar("create table t (id int, name varchar(20)); insert into t values (7, 'ab'), (12345, 'abcdef');");
                File.WriteAllText(Path.Combine(dir, "run.wql"), "[Connection]\nserver = " + server.Server + "\ndatabase = demo\nlogon = sa\n"
                    + "password = " + server.Password + "\nsilent = yes\ntimestamp = no\ntabbedresults = yes\nlogsqlscript = no\nlogsqlconninfo = no\n"
                    + "[begin script]\ninsert into t values (1, 'x');\nselect id, name from t order by id\ngo\n"
                    + "select " + string.Join(",", wide.Select(c => c.Substring(1) + " as " + c)) + ";\nselect name from t where id = 7\ngo\n[end script]\n");
                RunProgram(dir, null, "run.wql");
                // Two seeded rows plus the script's single insert give 3; running the first batch
                // twice would give 4.
                Assert.Equal(3L, server.Scalar("select count(*) from t"));
            }
            // Columns are right-aligned to their longest header or value plus three, and each set
            // ends with 60 dashes. For example, id is 8 wide (12345 is 5, plus 3) and name is 9
            // wide (abcdef, 6 plus 3). The last set's name column is 7 wide (4 plus 3), so it does
            // not reuse earlier widths. No line is stamped.
            Assert.Equal(new[]
            {
                "      id     name", "       1        x", "       7       ab", "   12345   abcdef", new string('-', 60),
                string.Concat(wide.Select(c => "   " + c)), string.Concat(wide.Select(c => c.Substring(1).PadLeft(c.Length + 3))), new string('-', 60),
                "   name", "     ab", new string('-', 60),
            }, File.ReadAllLines(Path.Combine(dir, "wql.log")));
        }

        /// <summary>'#' values are asked for with InputBox; the run then uses the answers.</summary>
        [Fact]
        public void WqlAsksForHashValues()
        {
            string dir = TempDir();
            string oldDir = Environment.CurrentDirectory;
            TextWriter oldOut = Console.Out;
            List<string> offered = new List<string>();
            using (StandIn server = new StandIn())
            {
                File.WriteAllText(Path.Combine(dir, "run.wql"), "[Connection]\nserver = " + server.Server + "\ndatabase = #demo\nlogon = sa\npassword = #\n"
                    + "[begin script]\nselect 'asked' as answer\ngo\n[end script]\n");
                try
                {
                    Environment.CurrentDirectory = dir;
                    OnUiThread(() =>
                    {
                        // The database answer is registered before ProcessFile opens the first
                        // box. Inside it, the password answer is registered before OK is pressed,
                        // so it is waiting when the second box opens. Its match skips the
                        // still-visible database box.
                        Answer<InputBox>(database =>
                        {
                            TextBoxOf(database, offered);
                            Answer<InputBox>(password =>
                            {
                                TextBoxOf(password, offered).Text = server.Password;
                                Find<System.Windows.Forms.Button>(password, "ButtonOK").PerformClick();
                            }, f => f != database);
                            Find<System.Windows.Forms.Button>(database, "ButtonOK").PerformClick();
                        });
                        WtFormMain.ProcessFile("run.wql", null);
                    });
                }
                finally
                {
                    Environment.CurrentDirectory = oldDir;
                    Console.SetOut(oldOut);
                }
            }
            // PasswordChar '\0' shows typed text, and '*' masks it. The database prompt offers
            // demo, the text after '#'; the password prompt starts empty and masked.
            Assert.Equal(new[] { "Prompt - Database Name|demo|\0", "Prompt - Password||*" }, offered);
            Assert.Contains("initial catalog=demo;", File.ReadAllText(Path.Combine(dir, "wql.log")));
            Assert.Matches(Stamp + "asked\\|", File.ReadAllText(Path.Combine(dir, "wql.log")));
        }

        static System.Windows.Forms.TextBox TextBoxOf(InputBox box, List<string> offered)
        {
            System.Windows.Forms.TextBox text = Find<System.Windows.Forms.TextBox>(box, "TextValue");
            offered.Add(box.Text + "|" + text.Text + "|" + text.PasswordChar);
            return text;
        }
    }
}
