using System.IO;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// crawl and iter, and the target lists that SHPIO reads.
    /// </summary>
    public class CrawlTests
    {
        [Fact]
        public void CrawlPrintsEachWebAndFileWithItsSizeThenTheTotals()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("crawl", "http://intranet/hr");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("Total webs: 2, Total files: 2", r.Out);
                Assert.Contains("WEB:http://intranet/hr -> Documents/handbook.txt, size: 39; ", r.Out);
                Assert.Contains("WEB:http://intranet/hr/payroll -> Documents/salaries.txt, size: 55; ", r.Out);
                Assert.EndsWith("Total: files 2, old versions: 0, file size: 94\n", r.Out);
                Assert.Equal("", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public void IterPrintsEachWebWithItsFileCountAndEachFile()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("iter", "http://intranet");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.StartsWith("http://intranet - files: 6\nreadme.txt - size: 68\nShared Documents/welcome.txt - size: 33\n", r.Out);
                Assert.Contains("Shared Documents/Archive/2023/summary.txt - size: 30\nhttp://intranet/hr - files: 1\nDocuments/handbook.txt - size: 39\n" +
                    "http://intranet/hr/payroll - files: 1\nDocuments/salaries.txt - size: 55\n", r.Out);
            }
        }

        [Fact]
        public void TargetsAreReadFromListsShortcutsFilesAndAll()
        {
            using (Sandbox box = new Sandbox())
            {
                // '~' continues the path of the entry before it.
                Sandbox.Result r = box.Run("crawl", "http://intranet/hr/payroll|~|http://portal");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("Total webs: 4, Total files: 5", r.Out);

                string listFile = Path.Combine(box.Dir, "targets.txt");
                File.WriteAllText(listFile, "http://intranet/hr|~/hr/payroll");
                r = box.Run("crawl", listFile);
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("Total webs: 3, Total files: 3", r.Out);
                Assert.False(File.Exists(listFile));

                r = box.Run("crawl", "${ALL}");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("Total: files 10,", r.Out);
            }
        }

        [Fact]
        public void UnknownTargetsAreReportedAndNoTargetLeftIsAnInvalidParameter()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("scan", "http://nowhere/x|http://intranet/hr/payroll");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("error 3 UNKNOWN_TARGET http://nowhere/x", box.Ekrn("reports.log"));
                Assert.Contains("http://intranet/hr/payroll/Documents/salaries.txt\t1.0\tleave", box.Ekrn("scan.log"));

                Assert.Equal((int)EXIT_CODE.INVALID_PARAM_SPEC, box.Run("scan", "http://nowhere/x").ExitCode);
                Assert.Equal((int)EXIT_CODE.INVALID_PARAM_SPEC, box.Run("scan", "~/x").ExitCode);
                Assert.Equal((int)EXIT_CODE.INVALID_PARAM_SPEC, box.Run("scan", "http://portal/sites/secret").ExitCode);
                Assert.Contains("error 1 NOT_AUTHORIZED http://portal/sites/secret", box.Ekrn("reports.log"));
                Assert.Equal((int)EXIT_CODE.INVALID_PARAM_SPEC, box.Run("scan", "http://intranet/sites/archive").ExitCode);
                Assert.Contains("error 10 SITE_LOCKED http://intranet/sites/archive", box.Ekrn("reports.log"));
            }
        }
    }
}
