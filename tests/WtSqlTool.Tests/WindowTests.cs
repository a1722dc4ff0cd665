using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static WtSqlTool.Tests.Harness;

namespace WtSqlTool.Tests
{
    public class WindowTests
    {
        [Fact]
        public void OpenAndSaveQueryKeepCodePage1252AndLastDirectory()
        {
            string dir = TempDir();
            string saveDir = TempDir();
            Encoding cp1252 = Encoding.GetEncoding(1252);
            File.WriteAllBytes(Path.Combine(dir, "query.sql"), cp1252.GetBytes("select 'café'"));
            OnUiThread(() =>
            {
                WtFormMain form = new WtFormMain();
                AnswerFileDialog(Path.Combine(dir, "query.sql"));
                Call(form, "MenuOpen_Click", form, EventArgs.Empty);
                Assert.Equal("select 'café'", Find<RichTextBox>(form, "SqlText").Text);
                Assert.Equal(dir, WtFormMain.GetRegistryValueAsString("Configuration", "Last Directory", ""));

                AnswerFileDialog(Path.Combine(saveDir, "saved.sql"));
                Call(form, "MenuSave_Click", form, EventArgs.Empty);
                Assert.Equal(cp1252.GetBytes("select 'café'"), File.ReadAllBytes(Path.Combine(saveDir, "saved.sql")));
                Assert.Equal(saveDir, WtFormMain.GetRegistryValueAsString("Configuration", "Last Directory", ""));
                form.Dispose();
            });
        }

    }
}
