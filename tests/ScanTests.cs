using System;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// scan: every file goes through the engine stand-in, which finds the EICAR test string, and
    /// SHPIO carries out its verdict in the farm.
    /// </summary>
    public class ScanTests
    {
        private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

        private static XElement File(XDocument farm, string name)
        {
            return farm.Descendants("File").SingleOrDefault(f => (string)f.Attribute("Name") == name);
        }

        private static string[] VersionLabels(XElement file)
        {
            return file.Elements("Version").Select(v => (string)v.Attribute("Label")).ToArray();
        }

        [Theory]
        [InlineData("5")]
        [InlineData("0")]
        public void ScanLeavesCleanFilesAndRecyclesTheInfectedOne(string concurrency)
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("scan", "/concurrency", concurrency, "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());

                XDocument farm = box.FarmXml;
                Assert.Null(File(farm, "eicar.txt"));
                Assert.Equal("Welcome to the Example intranet. Documents live in Shared Documents.", (string)File(farm, "readme.txt").Element("Content"));
                Assert.Equal(new[] { "1.0", "1.1" }, VersionLabels(File(farm, "report.txt")));
                Assert.Equal(new[] { "1.0" }, VersionLabels(File(farm, "notes.txt")));

                string scanLog = box.Ekrn("scan.log");
                Assert.Contains("http://intranet/Shared Documents/eicar.txt\t1.1\tdelete\n", scanLog);
                Assert.Contains("http://intranet/Shared Documents/Archive/notes.txt\t1.1\tleave\n", scanLog);
                Assert.Contains("http://intranet/hr/payroll/Documents/salaries.txt\t1.0\tleave\n", scanLog);
                Assert.Equal(8, scanLog.Split('\n').Length - 1);
                Assert.Contains("progress 0 \n", box.Ekrn("reports.log"));
                Assert.Contains("progress 100 \n", box.Ekrn("reports.log"));
            }
        }

        [Fact]
        public void AVerdictTooLargeForTheFirstReplyIsFetchedByItsBufferId()
        {
            using (Sandbox box = new Sandbox())
            {
                // The engine's virus log names the file, so a long name outgrows the 2048 bytes.
                string name = new string('n', 1100) + ".txt";
                XDocument farm = box.FarmXml;
                File(farm, "eicar.txt").SetAttributeValue("Name", name);
                farm.Save(box.Farm);

                Sandbox.Result r = box.Run("scan", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Null(File(box.FarmXml, name));
                Assert.Contains("http://intranet/Shared Documents/" + name + "\t1.1\tdelete\n", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public void ReplaceOnDeleteRestoresTheCleanOldVersion()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("scan", "/replaceondelete", "http://intranet/hr|http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());

                XElement eicar = File(box.FarmXml, "eicar.txt");
                Assert.Equal("Quarterly figures follow. None yet.", (string)eicar.Element("Content"));
                Assert.Equal("1.2", (string)eicar.Attribute("MajorVersion") + "." + (string)eicar.Attribute("MinorVersion"));
                Assert.Equal(new[] { "1.0" }, VersionLabels(eicar));
                Assert.StartsWith("Older version (1.0) restored by SOLVEREN Security. Original version (1.1) removed", (string)eicar.Attribute("CheckInComment"));
                Assert.Contains("http://intranet/Shared Documents/eicar.txt\t1.0\tleave\n", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public void CleanSavesTheCleanedContentAndRemovesTheInfectedVersion()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Env["EKRN_ACTION"] = "clean";
                Sandbox.Result r = box.Run("scan", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());

                XElement eicar = File(box.FarmXml, "eicar.txt");
                Assert.Equal("Quarterly figures follow.  End of figures.", (string)eicar.Element("Content"));
                Assert.Equal(new[] { "1.0" }, VersionLabels(eicar));
                Assert.Equal("Cleaned version of the original file version (1.1) uploaded by SOLVEREN Security. Infected version removed to Admin's Recycle Bin.",
                    (string)eicar.Attribute("CheckInComment"));
                Assert.Contains("http://intranet/Shared Documents/eicar.txt\t1.1\tclean\n", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public void CleanSavesContentThatDidNotFitTheSharedMemory()
        {
            using (Sandbox box = new Sandbox())
            {
                string big = new string('a', CSharedTempStream.MAX_SECTION_DATA_SIZE - 10) + Eicar + new string('b', 5000);
                XDocument farm = box.FarmXml;
                File(farm, "salaries.txt").Element("Content").Value = big;
                farm.Save(box.Farm);
                box.Env["EKRN_ACTION"] = "clean";

                Sandbox.Result r = box.Run("scan", "http://intranet/hr/payroll");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Equal(big.Replace(Eicar, ""), (string)File(box.FarmXml, "salaries.txt").Element("Content"));
                Assert.Empty(System.IO.Directory.GetFiles(System.IO.Path.Combine(box.Dir, "tmp"), "*.tmp"));
            }
        }

        [Fact]
        public void VersionsScansOldVersionsAndRecyclesAnInfectedOne()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("scan", "/versions", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());

                XElement notes = File(box.FarmXml, "notes.txt");
                Assert.Empty(VersionLabels(notes));
                Assert.Equal("Meeting notes, cleaned up.", (string)notes.Element("Content"));
                string scanLog = box.Ekrn("scan.log");
                Assert.Contains("http://intranet/Shared Documents/Archive/notes.txt\t1.0\tdelete\n", scanLog);
                Assert.Contains("http://intranet/Shared Documents/report.txt\t1.1\tleave\n", scanLog);
            }
        }

        [Fact]
        public void VersionsScansTheOldVersionsOfAnEmptyFile()
        {
            using (Sandbox box = new Sandbox())
            {
                XDocument farm = box.FarmXml;
                File(farm, "notes.txt").Element("Content").Value = "";
                farm.Save(box.Farm);

                Sandbox.Result r = box.Run("scan", "/versions", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Empty(VersionLabels(File(box.FarmXml, "notes.txt")));
                Assert.Contains("http://intranet/Shared Documents/Archive/notes.txt\t1.0\tdelete\n", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public void AFailedScanRequestEndsTheScan()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Env["EKRN_ACTION"] = "fail";
                Sandbox.Result r = box.Run("scan", "/concurrency", "0", "http://intranet");
                Assert.True(r.ExitCode != 0, r.ToString());
                Assert.DoesNotContain("progress 100", box.Ekrn("reports.log"));
            }
        }

        [Theory]
        [InlineData("5")]
        [InlineData("0")]
        public void LastModifiedLeavesOutWhatIsOlder(string concurrency)
        {
            using (Sandbox box = new Sandbox())
            {
                XDocument farm = box.FarmXml;
                string now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                File(farm, "welcome.txt").SetAttributeValue("TimeLastModified", now);
                farm.Descendants("Web").First(w => (string)w.Attribute("Url") == "http://intranet").SetAttributeValue("LastItemModifiedDate", now);
                farm.Save(box.Farm);

                Sandbox.Result r = box.Run("scan", "/concurrency", concurrency, "/lastmodified", "day", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Equal("http://intranet/Shared Documents/welcome.txt\t1.0\tleave\n", box.Ekrn("scan.log"));
                Assert.NotNull(File(box.FarmXml, "eicar.txt"));
            }
        }

        [Fact]
        public void ANameListedInSkipIsSkippedByRule()
        {
            using (Sandbox box = new Sandbox())
            {
                box.Env["EKRN_SKIP"] = ".doc,icar.txt";
                Sandbox.Result r = box.Run("scan", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.NotNull(File(box.FarmXml, "eicar.txt"));
                Assert.Contains("http://intranet/Shared Documents/eicar.txt\t1.1\tskip\n", box.Ekrn("scan.log"));
                Assert.DoesNotContain("eicar.txt\t1.1\tdelete", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public async System.Threading.Tasks.Task PauseWaitsForTheEnginesResume()
        {
            using (Sandbox box = new Sandbox())
            {
                box.WriteEkrn("ondemand", "pause");
                // Resumes once the engine has answered the first poll with pause.
                System.Threading.Tasks.Task resume = System.Threading.Tasks.Task.Run(() =>
                {
                    for (int i = 0; i < 1200 && !box.Ekrn("reports.log").Contains("paused 1\n"); i++)
                    {
                        System.Threading.Thread.Sleep(100);
                    }
                    box.WriteEkrn("ondemand", "resume");
                });
                Sandbox.Result r = box.Run("scan", "/concurrency", "0", "http://intranet/hr");
                await resume;
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Equal(2, box.Ekrn("scan.log").Split('\n').Length - 1);
                string reports = box.Ekrn("reports.log");
                Assert.Contains("paused 1\n", reports);
                Assert.True(reports.IndexOf("paused 2\n") > reports.LastIndexOf("paused 1\n"));
                Assert.EndsWith("progress 100 \n", reports);
            }
        }

        [Fact]
        public void StopInOndemandEndsTheScan()
        {
            using (Sandbox box = new Sandbox())
            {
                box.WriteEkrn("ondemand", "stop");
                Sandbox.Result r = box.Run("scan", "/concurrency", "0", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Equal(1, box.Ekrn("scan.log").Split('\n').Length - 1);
                Assert.DoesNotContain("progress 100", box.Ekrn("reports.log"));
            }
        }
    }
}
