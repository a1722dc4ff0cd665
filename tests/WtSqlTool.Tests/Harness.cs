using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using WtSqlTool;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WtSqlTool.Tests
{
    public static class Harness
    {
        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "wtsqltool-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs the built WtSqlTool.exe under Mono, as a user starts it, and waits for it.</summary>
        public static void RunProgram(string workDir, IDictionary<string, string> env, params string[] args)
        {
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
                Assert.True(p.WaitForExit(60000), "WtSqlTool did not finish");
            }
        }

        /// <summary>Runs a UI test on its own STA thread, as the program's [STAThread] Main does.</summary>
        public static void OnUiThread(Action test)
        {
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

        /// <summary>Answers the next open form of type T (a modal dialog) from inside its own message loop.</summary>
        public static void Answer<T>(Action<T> answer, Func<T, bool> match = null) where T : Form
        {
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
            timer.Tick += (s, e) =>
            {
                T form = Application.OpenForms.Cast<Form>().OfType<T>().FirstOrDefault(f => f.Visible && (match == null || match(f)));
                if (form == null)
                    return;
                timer.Stop();
                answer(form);
            };
            timer.Start();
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
            foreach (Control c in parent.Controls.Cast<Control>().ToList())
            {
                if (c is T)
                    yield return (T)c;
                foreach (T child in All<T>(c))
                    yield return child;
            }
        }

        public static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        public static object Call(object target, string method, params object[] args)
        {
            Type type = target as Type ?? target.GetType();
            return type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static, null,
                args.Select(a => a.GetType()).ToArray(), null).Invoke(target is Type ? null : target, args);
        }
    }
}
