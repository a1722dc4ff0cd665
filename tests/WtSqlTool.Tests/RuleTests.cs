using System.IO;
using Pelmevia.Utility;
using Xunit;

namespace WtSqlTool.Tests
{
    public class RuleTests
    {
        [Fact]
        public void CryptRoundTripsItsCharacterSetAndLeavesOthers()
        {
            string password = "Secret9 ~!@#$%^&*()_+-=[]{}|<>?:;.,";
            Assert.NotEqual(password, PelmeviaCrypt.Encrypt(password));
            Assert.Equal(password, PelmeviaCrypt.Decrypt(PelmeviaCrypt.Encrypt(password)));
            Assert.Equal("é\t\"", PelmeviaCrypt.Encrypt("é\t\""));
        }

        [Fact]
        public void IniFileReadsValuesIgnoringCaseAndSpaces()
        {
            string file = Path.Combine(Harness.TempDir(), "run.wql");
            File.WriteAllText(file, "[Connection]\n  Server  =  db1 \nlogon=sa\n[Files]\nFile1 = a=b.sql\n[begin script]\nselect 1\n");
            PelmeviaIniFile ini = new PelmeviaIniFile(file);
            Assert.Equal("db1", ini.IniReadValue("connection", "SERVER"));
            Assert.Equal("a=b.sql", ini.IniReadValue("Files", "File1"));
            Assert.Equal("", ini.IniReadValue("Files", "logon"));
            Assert.Equal("", ini.IniReadValue("Output", "File"));
            Assert.Equal("", new PelmeviaIniFile(file + ".missing").IniReadValue("Connection", "server"));
        }

    }
}
