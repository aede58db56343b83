/*
 * Checks the ToolsData singleton against a fresh temporary directory that WEBLOG_SERVER names as a
 * file URI, so each test serves catalogues from files it writes and reads the shared weblog.log
 * for the appended line.
 */
using System;
using System.IO;
using System.Linq;
using ToolBox.Core;
using WebLogWrapper;
using Xunit;

namespace ToolBox.Tests
{
    public class ToolsDataTests : IDisposable
    {
        /// <summary>
        /// Shared by all tests, so checks look only at the last line or at a count taken before the
        /// call.
        /// </summary>
        static readonly string log = Path.Combine(Path.GetTempPath(), "weblog.log");
        readonly string server = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ToolsDataTests()
        {
            Directory.CreateDirectory(server);
            Environment.SetEnvironmentVariable("WEBLOG_SERVER", new Uri(server).AbsoluteUri);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("WEBLOG_SERVER", null);
            Directory.Delete(server, true);
        }

        static string[] LogLines()
        {
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        [Fact]
        public void GetToolsLogsAndFetchesLanguage3082As1034AndKeepsTheCatalogue()
        {
            const string catalogue = "[{\"Software_name\":\"Recovery\",\"Software_platform\":\"WIN\"}]";
            // Only a 1034 file exists, so receiving it shows 3082 was requested as 1034.
            File.WriteAllText(Path.Combine(server, "toolbox_4_1034.json"), catalogue);
            string received = null;

            ToolsData.GetInstance().GetTools(new WebLogInfo { Product_ID = 4, Language_ID = 3082 }, s => received = s);

            Assert.Equal(catalogue, received);
            Assert.Equal(catalogue, ToolsData.GetInstance().DataString);
            Assert.Contains("Language_ID=1034", LogLines().Last());
        }

        [Fact]
        public void FailedFetchIsLoggedButNeitherCallsBackNorReplacesTheCatalogue()
        {
            // The singleton keeps state between tests, so "old" is seeded to show a failed fetch
            // leaves it unchanged.
            ToolsData.GetInstance().SetTools("old");
            int logged = LogLines().Length;
            bool called = false;

            // The fresh directory holds no toolbox_4_1033.json, so this fetch fails.
            ToolsData.GetInstance().GetTools(new WebLogInfo { Product_ID = 4, Language_ID = 1033 }, s => called = true);

            Assert.False(called);
            Assert.Equal("old", ToolsData.GetInstance().DataString);
            Assert.Equal(logged + 1, LogLines().Length);
        }
    }
}
