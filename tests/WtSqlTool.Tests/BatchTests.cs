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
        const string Stamp = @"\d\d/\d\d/\d{4} \d\d:\d\d:\d\d:\d{4} :\t";

        [Fact]
        public void CommandLineRunsScriptIntoLogAndLogsLoginFailure()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "script.sql"), "create table t (id integer primary key, name varchar(20));\n"
                + "insert into t (name) values ('Ann');\ninsert into t (name) values ('Bob');\ngo\nprint 'two rows'\nselect name from t order by id\ngo\n");
            using (StandIn server = new StandIn())
            {
                RunProgram(dir, null, "/C", "/S" + server.Server, "/Ddemo", "/Usa", "/P" + server.Password, "/Lrun.log", "/F" + Path.Combine(dir, "script.sql"));
                string log = File.ReadAllText(Path.Combine(dir, "run.log"));
                Assert.Contains("Password=*****;", log);
                Assert.Matches(Stamp + "two rows", log);
                Assert.Matches(Stamp + "Ann\\|\r?\n" + Stamp + "Bob\\|", log);

                RunProgram(dir, null, "/C", "/S" + server.Server, "/Ddemo", "/Usa", "/Pwrong", "/Lbad.log", "/F" + Path.Combine(dir, "script.sql"));
                Assert.Contains("Login failed for user 'sa'.", File.ReadAllText(Path.Combine(dir, "bad.log")));
            }
        }

        [Fact]
        public void ExportBlockInScriptWritesInserts()
        {
            string dir = TempDir();
            File.WriteAllText(Path.Combine(dir, "script.sql"), "create table items (id integer primary key, name varchar(20));\n"
                + "insert into items (name) values ('pen'), ('pad');\ngo\n"
                + "[export]\ntable = items\nfield = name\nwhere = name like 'p%'\nfilename = " + Path.Combine(dir, "out.sql") + "\ngo\n");
            using (StandIn server = new StandIn())
            {
                RunProgram(dir, null, "/C", "/S" + server.Server, "/Ddemo", "/Usa", "/P" + server.Password, "/Lrun.log", "/Fscript.sql");
            }
            Assert.Equal(new[] { "insert into items (name) values ('pen');", "insert into items (name) values ('pad');", "GO" },
                File.ReadAllLines(Path.Combine(dir, "out.sql")).Skip(3));
        }

        [Fact]
        public void InstallRegistersWqlExtension()
        {
            string home = TempDir();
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
                File.WriteAllText(Path.Combine(dir, "run.wql"), "[Connection]\nserver = " + server.Server + "\ndatabase = demo\nlogon = sa\n"
                    + "password = " + PelmeviaCrypt.Encrypt("Secret9") + "\nscrambled = yes\n"
                    + "[Output]\nFile = out.log\n[Files]\nFile1 = one.sql\nFile2 = two.sql\nFile4 = four.sql\n"
                    + "[begin script]\ninsert into t (name) values ('script');\ngo\nselect name from t order by id\ngo\n"
                    + "[end script]\ninsert into t (name) values ('after end');\n");
                RunProgram(dir, null, "run.wql");
                string log = File.ReadAllText(Path.Combine(dir, "out.log"));
                Assert.Contains("Password=*****;", log);
                Assert.Equal(4, Regex.Matches(log, Stamp + "Execute: ").Count);
                Assert.Matches(Stamp + "name\\|\r?\n" + Stamp + "one\\|\r?\n" + Stamp + "two\\|\r?\n" + Stamp + "script\\|\r?\n", log);
                Assert.Equal(3L, server.Scalar("select count(*) from t"));
            }
        }

        [Fact]
        public void WqlTabbedResultsWithoutTimestamps()
        {
            string dir = TempDir();
            using (StandIn server = new StandIn())
            {
                server.Scalar("create table t (id int, name varchar(20)); insert into t values (7, 'ab'), (12345, 'abcdef');");
                File.WriteAllText(Path.Combine(dir, "run.wql"), "[Connection]\nserver = " + server.Server + "\ndatabase = demo\nlogon = sa\n"
                    + "password = " + server.Password + "\nsilent = yes\ntimestamp = no\ntabbedresults = yes\nlogsqlscript = no\nlogsqlconninfo = no\n"
                    + "[begin script]\nselect id, name from t\ngo\n[end script]\n");
                RunProgram(dir, null, "run.wql");
            }
            Assert.Equal(new[] { "      id     name", "       7       ab", "   12345   abcdef", new string('-', 60) },
                File.ReadAllLines(Path.Combine(dir, "wql.log")));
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
