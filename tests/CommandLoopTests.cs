using System.Xml.Linq;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// askforcommand: the commands the engine hands out, one request at a time.
    /// </summary>
    public class CommandLoopTests
    {
        [Fact]
        public void AskForCommandRunsEachCommandAndReportsItsCode()
        {
            using (Sandbox box = new Sandbox())
            {
                box.WriteEkrn("commands", "SET_VENDOR_ID 42\nIMPORT_AV_SETTINGS 1 0 1 7 120 0 1\nREPORT_STRUCTURE 2\n77\n");
                Sandbox.Result r = box.Run("askforcommand");
                Assert.True(r.ExitCode == 0, r.ToString());

                XElement av = box.FarmXml.Root.Element("AntivirusSettings");
                Assert.Equal("42", (string)av.Attribute("VendorId"));
                Assert.Equal("true", (string)av.Attribute("AllowDownload"));
                Assert.Equal("false", (string)av.Attribute("CleaningEnabled"));
                Assert.Equal("7", (string)av.Attribute("NumberOfThreads"));
                Assert.Equal("120", (string)av.Attribute("Timeout"));
                Assert.Equal("false", (string)av.Attribute("UploadScanEnabled"));
                Assert.Equal("false", (string)av.Attribute("SkipSearchCrawl"));
                Assert.StartsWith("processed sites 3 webs 6 unauthorized sites 1 webs 0\n", box.Ekrn("structure.txt"));
                // The first request reports OK, then one code for each of the four commands.
                Assert.Equal(5, System.Text.RegularExpressions.Regex.Matches(box.Ekrn("reports.log"), "command result 0 OK\n").Count);
                Assert.Contains("error 6 INTERNAL_ERROR Unknown command: 77", box.Ekrn("reports.log"));
                Assert.Equal("", box.Ekrn("commands"));
            }
        }

        [Fact]
        public void AFailingCommandReportsItsErrorWithTheNextRequest()
        {
            using (Sandbox box = new Sandbox())
            {
                System.IO.File.Delete(box.Farm);
                box.WriteEkrn("commands", "INCREMENT_VENDOR_ID\nWAIT_FOR_SP 0\n");
                Sandbox.Result r = box.Run("askforcommand");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Equal("command result 0 OK\nerror 9 ADMIN_OBJECTS_INACCESSIBLE \ncommand result 9 ADMIN_OBJECTS_INACCESSIBLE\n" +
                    "error 9 ADMIN_OBJECTS_INACCESSIBLE \ncommand result 9 ADMIN_OBJECTS_INACCESSIBLE\n", box.Ekrn("reports.log"));
            }
        }
    }
}
