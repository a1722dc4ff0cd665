/*
 * Drives WtFormMain and its dialogs on the UI thread against a StandIn server, reaching controls
 * by name through Find and private handlers through Call. Dialogs, message boxes and file pickers
 * are answered by callbacks registered before the action that raises them. The tests then read the
 * grid, the results pane, written files and settings through GetRegistryValueAsString, covering
 * connecting at start, running queries and errors, open and save, and the insert export including
 * a failed login.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static WtSqlTool.Tests.Harness;

namespace WtSqlTool.Tests
{
    public class WindowTests
    {
        /// <summary>
        /// A null DataSource casts to null, so indexing the result would throw; the error case
        /// reads DataSource directly instead.
        /// </summary>
        static DataView Grid(WtFormMain form)
        {
            return (DataView)Find<DataGrid>(form, "ResultsGrid").DataSource;
        }

        static string Results(WtFormMain form)
        {
            return Find<RichTextBox>(form, "rtbResults").Text;
        }

        [Fact]
        public void ConnectionDialogAtStartSavesSettingsAndConnects()
        {
            using (StandIn server = new StandIn())
            {
                RunWindow(server, form =>
                {
                    // The title joins the server name with the database name in upper case.
                    Assert.Equal("Contoso Sql Tool - " + server.Server + " - DEMO", form.Text);
                    Assert.Equal(server.Server, WtFormMain.GetRegistryValueAsString("Connection", "Server", ""));
                    Assert.Equal("demo", WtFormMain.GetRegistryValueAsString("Connection", "Database", ""));
                    Assert.Equal("sa", WtFormMain.GetRegistryValueAsString("Connection", "LogonId", ""));
                    Assert.Equal("False", WtFormMain.GetRegistryValueAsString("Connection", "Integrated", ""));
                    // 'none' is both the default and the expected value, so this passes when no
                    // password value was saved.
                    Assert.Equal("none", WtFormMain.GetRegistryValueAsString("Connection", "Password", "none"));

                    Execute(form, "select 42 as answer");
                    // The integer literal comes back from the grid as a long, not an int.
                    Assert.Equal(42L, Grid(form)[0]["answer"]);
                });
            }
        }

        [Fact]
        public void ExecuteFillsGridAndResultsAndReportsErrors()
        {
            using (StandIn server = new StandIn())
            {
                RunWindow(server, form =>
                {
                    // A go line splits the script into batches; the final select fills the grid
                    // and the print text appears in the results pane.
                    Execute(form, "create table people (id integer primary key, name varchar(20), born datetime);\n"
                        + "insert into people (name, born) values ('Ann', '1990-05-01 10:30:00');\n"
                        + "insert into people (name, born) values ('Bob', null);\n"
                        + "print 'loaded'\ngo\nselect * from people order by id");
                    Assert.Equal(2, Grid(form).Count);
                    Assert.Equal("Bob", Grid(form)[1]["name"]);
                    Assert.Equal(new DateTime(1990, 5, 1, 10, 30, 0), Grid(form)[0]["born"]);
                    DataGridTextBoxColumn born = (DataGridTextBoxColumn)Find<DataGrid>(form, "ResultsGrid").TableStyles[0].GridColumnStyles["born"];
                    // The datetime column is shown with the general 'g' format while the cell
                    // still holds a DateTime value.
                    Assert.Equal("g", born.Format);
                    Assert.Contains("loaded", Results(form));
                    Assert.Contains("Records Returned: 2\nCommand Completed Successfully", Results(form));

                    string message = null;
                    // Registered before the failing query so the error box's text lands in message
                    // for the assertion below.
                    AnswerMessageBox(text => message = text);
                    Execute(form, "select * from nosuch");
                    Assert.Contains("no such table: nosuch", message);
                    Assert.Contains("no such table: nosuch", Results(form));
                    // After a failed query the grid is left with no data source at all.
                    Assert.Null(Find<DataGrid>(form, "ResultsGrid").DataSource);
                });
            }
        }

        [Fact]
        public void OpenAndSaveQueryKeepCodePage1252AndLastDirectory()
        {
            string dir = TempDir();
            string saveDir = TempDir();
            Encoding cp1252 = Encoding.GetEncoding(1252);
            // é is one byte in code page 1252, so the file only reads back as 'café' if it is
            // decoded with that code page rather than UTF-8.
            File.WriteAllBytes(Path.Combine(dir, "query.sql"), cp1252.GetBytes("select 'café'"));
            OnUiThread(() =>
            {
                WtFormMain form = new WtFormMain();
                AnswerFileDialog(Path.Combine(dir, "query.sql"));
                Call(form, "MenuOpen_Click", form, EventArgs.Empty);
                Assert.Equal("select 'café'", Find<RichTextBox>(form, "SqlText").Text);
                // Opening stores the file's folder as Last Directory; the save below replaces it
                // with the save folder.
                Assert.Equal(dir, WtFormMain.GetRegistryValueAsString("Configuration", "Last Directory", ""));

                AnswerFileDialog(Path.Combine(saveDir, "saved.sql"));
                Call(form, "MenuSave_Click", form, EventArgs.Empty);
                // Comparing bytes proves the text is written back in code page 1252, not UTF-8.
                Assert.Equal(cp1252.GetBytes("select 'café'"), File.ReadAllBytes(Path.Combine(saveDir, "saved.sql")));
                Assert.Equal(saveDir, WtFormMain.GetRegistryValueAsString("Configuration", "Last Directory", ""));
                form.Dispose();
            });
        }

        [Fact]
        public void ExportDialogWritesTickedColumnsOfMatchingRows()
        {
            string file = Path.Combine(TempDir(), "items.sql");
            using (StandIn server = new StandIn())
            {
                RunWindow(server, form =>
                {
                    Execute(form, "create table [order items] (id integer primary key, name varchar(20), qty int);\n"
                        + "insert into [order items] (name, qty) values ('O''Brien', 5), ('pad', 1), ('pen', 2);");
                    string message = null;
                    Answer<ExportDialog>(dlg =>
                    {
                        // The export confirmation appears while the dialog is still open, so its
                        // handler is registered inside the dialog callback.
                        AnswerMessageBox(text => message = text);
                        Find<ComboBox>(dlg, "ComboTable").SelectedItem = "order items";
                        CheckedListBox columns = Find<CheckedListBox>(dlg, "ListColumns");
                        // Columns are listed in table order, so ticking indices 1 and 2 selects
                        // name and qty and leaves id out.
                        Assert.Equal(new object[] { "id", "name", "qty" }, columns.Items.Cast<object>().ToArray());
                        columns.SetItemChecked(1, true);
                        columns.SetItemChecked(2, true);
                        // qty > 1 keeps O'Brien (5) and pen (2) and drops pad (1), matching the
                        // two rows reported in the message.
                        Find<TextBox>(dlg, "TextWhere").Text = "qty > 1";
                        Find<TextBox>(dlg, "TextFileName").Text = file;
                        Find<Button>(dlg, "ButtonExport").PerformClick();
                        dlg.Close();
                    });
                    Call(form, "mnuExportInserts_Click", form, EventArgs.Empty);
                    Assert.Equal("2 rows exported to " + file, message);

                    // A connection that can't be opened gets a message, not an unhandled exception.
                    Answer<ConnectionDialog>(dlg =>
                    {
                        // A wrong password makes the next export fail at login instead of
                        // exporting.
                        dlg.TextPassword.Text = "wrong";
                        Find<Button>(dlg, "ButtonOK").PerformClick();
                    });
                    Call(form, "MenuConnection_Click", form, EventArgs.Empty);
                    AnswerMessageBox(text => message = text);
                    Call(form, "mnuExportInserts_Click", form, EventArgs.Empty);
                    Assert.Contains("Login failed for user 'sa'.", message);
                });
            }
            // The file holds only the first export: header, two inserts and GO, with no
            // IDENTITY_INSERT lines since id was not ticked; the failed export did not change it.
            Assert.Equal(new[]
            {
                "----------------------------------------------------",
                "-- Table Name: order items",
                "----------------------------------------------------",
                "insert into [order items] ([name],[qty]) values ('O''Brien',5);",
                "insert into [order items] ([name],[qty]) values ('pen',2);",
                "GO",
            }, File.ReadAllLines(file));
        }

    }
}
