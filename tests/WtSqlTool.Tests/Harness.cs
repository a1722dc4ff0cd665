using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WtSqlTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WtSqlTool.Tests
{
    /// <summary>The SQL Server stand-in of stubs/SqlServer, started on a free port with its own data folder.</summary>
    public sealed class StandIn : IDisposable
    {
        readonly Process m_process;
        public readonly int Port;
        public readonly string Password;
        /// <summary>
        /// "host,port" is the SqlClient data source form for a TCP port.
        /// </summary>
        public string Server { get { return "127.0.0.1," + Port; } }

        public StandIn(string password = "pw")
        {
            Password = password;
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The newest SqlServer.dll under the stub's bin folder is used when several builds
            // exist; First throws if none has been built.
            string dll = Directory.GetFiles(Path.Combine(Harness.RepoRoot, "stubs", "SqlServer", "bin"), "SqlServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();
            m_process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --data \"{Harness.TempDir()}\" --port {Port} --password {password}")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            m_process.StandardOutput.ReadLine(); // "listening on ..."
        }

        public SqlConnection Connect(string database = "demo")
        {
            SqlConnection conn = new SqlConnection($"data source={Server};initial catalog={database};user id=sa;Password={Password}");
            conn.Open();
            return conn;
        }

        public object Scalar(string sql, string database = "demo")
        {
            using (SqlConnection conn = Connect(database))
                return new SqlCommand(sql, conn).ExecuteScalar();
        }

        public void Dispose()
        {
            m_process.Kill();
            m_process.WaitForExit();
        }
    }

    public static class Harness
    {
        public static string RepoRoot
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                // Walks up from the test's base folder to the first one holding stubs. TrimEnd is
                // needed because GetDirectoryName of "a/b/" gives "a/b" and would never climb.
                while (!Directory.Exists(Path.Combine(dir, "stubs")))
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                return dir;
            }
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wtsqltool-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs the built WtSqlTool.exe under Mono, as a user starts it, and waits for it.</summary>
        public static void RunProgram(string workDir, IDictionary<string, string> env, params string[] args)
        {
            // Each argument is wrapped in quotes so paths with spaces stay whole; the exe is the
            // same build the tests reference.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + typeof(WtFormMain).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = workDir,
            };
            if (env != null)
            {
                foreach (KeyValuePair<string, string> kv in env)
                    psi.EnvironmentVariables[kv.Key] = kv.Value;
            }
            using (Process p = Process.Start(psi))
            {
                // The exit code is not checked, so tests judge a run only by the files it writes.
                Assert.True(p.WaitForExit(60000), "WtSqlTool did not finish");
            }
        }

        /// <summary>Runs a UI test on its own STA thread, as the program's [STAThread] Main does.</summary>
        public static void OnUiThread(Action test)
        {
            // An exception left unhandled on a secondary thread would end the test process, so it
            // is caught there and rethrown after Join.
            Exception failure = null;
            Thread thread = new Thread(() =>
            {
                try { test(); }
                catch (Exception e) { failure = e; }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
            if (failure != null)
                throw new Exception("UI test failed", failure);
        }

        static Exception s_answerFailure;

        /// <summary>Answers the next open form of type T (a modal dialog) from inside its own message loop.</summary>
        public static void Answer<T>(Action<T> answer, Func<T, bool> match = null) where T : Form
        {
            // A Forms timer ticks on this thread's message loop, which a modal dialog keeps
            // running, so it fires while the dialog blocks the caller. Answer must therefore be
            // called before the dialog opens.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form == null)
                    return;
                // Stopping first means one timer answers only one form, even if answer opens
                // another dialog.
                timer.Stop();
                try { answer(form); }
                catch (Exception ex) { s_answerFailure = ex; form.Close(); }
            };
            timer.Start();
        }

        /// <summary>Closes the next message box, handing its text to the callback.</summary>
        public static void AnswerMessageBox(Action<string> text)
        {
            Answer<Form>(f =>
            {
                // MessageBoxForm and msgbox_text are Mono's own message box type and private
                // field, read by reflection.
                text((string)f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f));
                f.Close();
            }, f => f.GetType().Name == "MessageBoxForm");
        }

        /// <summary>Types a path into the next open or save file dialog and presses its Open or Save button.</summary>
        public static void AnswerFileDialog(string path)
        {
            Answer<Form>(f =>
            {
                All<ComboBox>(f).Single(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                All<Button>(f).First(b => b.Text == "Open" || b.Text == "Save").PerformClick();
            }, f => f.GetType().Name == "DialogForm");
        }

        static IEnumerable<T> All<T>(Control parent) where T : Control
        {
            // Controls is copied before iterating, and the walk yields each parent before its
            // children, depth first.
            foreach (Control c in parent.Controls.Cast<Control>().ToList())
            {
                if (c is T)
                    yield return (T)c;
                foreach (T child in All<T>(c))
                    yield return child;
            }
        }

        public static void PumpUntil(Func<bool> done, string what)
        {
            // DoEvents lets pending Answer timers tick. A failed answer is checked before the
            // 30-second deadline, so it is reported instead of a timeout.
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                if (s_answerFailure != null)
                {
                    Exception e = s_answerFailure;
                    s_answerFailure = null;
                    throw new Exception("answering a dialog failed", e);
                }
                if (DateTime.Now > end)
                    throw new TimeoutException("waited for " + what);
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static object Call(object target, string method, params object[] args)
        {
            // Overloads are chosen by the arguments' runtime types, so a null argument throws at
            // a.GetType().
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null,
                args.Select(a => a.GetType()).ToArray(), null).Invoke(target is Type ? null : target, args);
        }

        /// <summary>
        /// Starts the window through the program's Main, answers the connection dialog that opens
        /// by itself with the stand-in's address, then runs the test script; closing the window
        /// ends Main.
        /// </summary>
        public static void RunWindow(StandIn server, Action<WtFormMain> script)
        {
            OnUiThread(() =>
            {
                Exception failure = null;
                System.Windows.Forms.Timer start = new System.Windows.Forms.Timer { Interval = 50 };
                start.Tick += (s, e) =>
                {
                    WtFormMain form = Application.OpenForms.Cast<Form>().OfType<WtFormMain>().FirstOrDefault(f => f.Visible);
                    if (form == null)
                        return;
                    start.Stop();
                    try
                    {
                        Answer<ConnectionDialog>(dlg =>
                        {
                            dlg.TextServer.Text = server.Server;
                            dlg.TextDatabase.Text = "demo";
                            dlg.TextLogon.Text = "sa";
                            dlg.TextPassword.Text = server.Password;
                            dlg.Integrated.Checked = false;
                            Find<Button>(dlg, "ButtonOK").PerformClick();
                        });
                        // The window title containing the server address is taken as the sign that
                        // the dialog's OK was applied.
                        PumpUntil(() => form.Text.Contains(server.Server), "the connection dialog's OK");
                        script(form);
                    }
                    catch (Exception ex)
                    {
                        // The failure is kept and the form is still closed, so Main returns before
                        // it is rethrown.
                        failure = ex;
                    }
                    form.Close();
                };
                start.Start();
                // The cast makes the empty array Main's single argument instead of an empty params
                // list.
                Call(typeof(WtFormMain), "Main", (object)new string[0]);
                if (failure != null)
                    throw new Exception("window script failed", failure);
            });
        }

        /// <summary>Types SQL into the query pane and presses the Execute button.</summary>
        public static void Execute(WtFormMain form, string sql)
        {
            Find<RichTextBox>(form, "SqlText").Text = sql;
            ToolBar toolBar = Find<ToolBar>(form, "AppToolBar");
            // The toolbar handler is called directly with its first button, which the tests treat
            // as Execute.
            Call(form, "AppToolBar_ButtonClick", toolBar, new ToolBarButtonClickEventArgs(toolBar.Buttons[0]));
        }
    }
}
