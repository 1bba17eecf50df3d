using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// The start without a command, and the jobs that read or change the farm's antivirus settings.
    /// </summary>
    public class SettingsTests
    {
        private static XElement AvSettings(Sandbox box)
        {
            return box.FarmXml.Root.Element("AntivirusSettings");
        }

        [Fact]
        public void NoArgumentsPrintsDescriptionCopyrightAndUsage()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run();
                Assert.Equal((int)EXIT_CODE.INVALID_PARAM_SPEC, r.ExitCode);
                string[] lines = r.Out.Split('\n');
                Assert.StartsWith("SHPIO - SharePoint helper", lines[0]);
                Assert.StartsWith("Copyright", lines[1]);
                Assert.Contains("Usage: SHPIO.exe command", r.Out);
                Assert.Contains("  scan [/versions] [/replaceondelete] <targets>", r.Out);

                Assert.Equal((int)EXIT_CODE.UNKNOWN_COMMAND, box.Run("nosuchcommand").ExitCode);
            }
        }

        [Fact]
        public void ApplyAvSettingsTakesRegistryValuesAndDefaults()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal((int)EXIT_CODE.INTERNAL_ERROR, box.Run("applyavsettings").ExitCode);

                box.SetRegistry(SHP.PLUGIN_ESHAREPOINT_REG_KEY,
                    new[] { "SHP_AVAllowDownload", "int", "1" },
                    new[] { "SHP_AVNumberOfThreads", "int", "9" },
                    new[] { "SHP_AVTimeout", "string", "120" },
                    new[] { "SHP_AVUploadScanEnabled", "string", "not a bool" },
                    new[] { "SHP_AVSearchCrawlScanEnabled", "int", "1" });
                Sandbox.Result r = box.Run("applyavsettings");
                Assert.True(r.ExitCode == 0, r.ToString());

                XElement av = AvSettings(box);
                Assert.Equal("true", (string)av.Attribute("AllowDownload"));
                Assert.Equal("9", (string)av.Attribute("NumberOfThreads"));
                Assert.Equal("120", (string)av.Attribute("Timeout"));
                Assert.Equal("false", (string)av.Attribute("SkipSearchCrawl"));
                // Missing or unreadable values take their defaults.
                Assert.Equal("true", (string)av.Attribute("CleaningEnabled"));
                Assert.Equal("true", (string)av.Attribute("DownloadScanEnabled"));
                Assert.Equal("true", (string)av.Attribute("UploadScanEnabled"));
            }
        }

        [Fact]
        public void VendorCommandsChangeUpdateCountAndVendorId()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal(0, box.Run("incrementvendorupdate").ExitCode);
                Assert.Equal("1", (string)AvSettings(box).Attribute("VendorUpdateCount"));

                Assert.Equal(0, box.Run("setvendorid", "41").ExitCode);
                Assert.Equal("41", (string)AvSettings(box).Attribute("VendorId"));
                Assert.Equal("2", (string)AvSettings(box).Attribute("VendorUpdateCount"));

                Assert.Equal(0, box.Run("incrementvendorid").ExitCode);
                Assert.Equal("42", (string)AvSettings(box).Attribute("VendorId"));
                Assert.Equal("3", (string)AvSettings(box).Attribute("VendorUpdateCount"));

                Assert.Equal((int)EXIT_CODE.INVALID_PARAM_SPEC, box.Run("setvendorid").ExitCode);
                Assert.Contains("error 6 INTERNAL_ERROR Command missing vendor ID specification.", box.Ekrn("reports.log"));
            }
        }

        [Fact]
        public void ExportAvSettingsSendsTheFarmsSettings()
        {
            using (Sandbox box = new Sandbox())
            {
                XDocument farm = box.FarmXml;
                farm.Root.Element("AntivirusSettings").SetAttributeValue("Timeout", "90");
                farm.Root.Element("AntivirusSettings").SetAttributeValue("SkipSearchCrawl", "true");
                farm.Save(box.Farm);

                Assert.Equal(0, box.Run("exportavsettings").ExitCode);
                Assert.Equal("AllowDownload=0\nCleaningEnabled=1\nDownloadScanEnabled=1\nNumberOfThreads=5\nTimeout=90\nUploadScanEnabled=1\nSearchCrawlScanEnabled=0\n",
                    box.Ekrn("avsettings.txt"));
            }
        }

        [Fact]
        public void WaitForSpEndsWithTheFarmOrAfterTheWait()
        {
            using (Sandbox box = new Sandbox())
            {
                Assert.Equal(0, box.Run("waitforsp", "5").ExitCode);

                System.IO.File.Delete(box.Farm);
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                Assert.Equal((int)EXIT_CODE.ADMIN_OBJECTS_INACCESSIBLE, box.Run("waitforsp", "2").ExitCode);
                Assert.True(watch.ElapsedMilliseconds >= 2000);
                Assert.Contains("error 9 ADMIN_OBJECTS_INACCESSIBLE", box.Ekrn("reports.log"));
            }
        }
    }
}
