using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static WtSqlTool.Tests.Harness;

namespace WtSqlTool.Tests
{
    public class BatchTests
    {
        [Fact]
        public void InstallRegistersWqlExtension()
        {
            string home = TempDir();
            RunProgram(home, new Dictionary<string, string> { { "HOME", home }, { "MONO_REGISTRY_PATH", TempDir() } }, "/install");
            string values = File.ReadAllText(Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/explorer/fileexts/.wql/values.xml"));
            Assert.Matches("name=\"Application\"\\s+type=\"string\">[^<]*WtSqlTool.exe<", values);
        }

    }
}
