using System.IO;
using System.Linq;
using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// The jobs that print or report the farm's web applications, sites and webs.
    /// </summary>
    public class StructureTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("/threads 4")]
        public void DisplayStructurePrintsEveryWebApplicationSiteAndWeb(string options)
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run(("displaystructure " + options).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("Web application count: 2", r.Out);
                Assert.Contains("Web App: SharePoint - intranet80, Online", r.Out);
                Assert.Contains("Web App: SharePoint - portal80, Online", r.Out);
                Assert.Contains("  Site: [http://intranet]\n    Webs count: 3\n", r.Out);
                Assert.Contains("    Web: Payroll, [http://intranet/hr/payroll]", r.Out);
                Assert.Contains("  Site: [http://intranet/sites/archive]\n    Webs count: 2\n", r.Out);
                Assert.Contains("    Web: 2019, [http://intranet/sites/archive/2019]", r.Out);
                Assert.Contains("  Site: [http://portal/sites/secret]\n    UNAUTHORIZED\n", r.Out);
                Assert.Contains("Processed sites: 3, webs: 6\nUnauthorized sites: 1, webs: 0", r.Out);
                Assert.Equal("", box.Ekrn("reports.log"));
            }
        }

        [Fact]
        public void DisplayStructureStatsCountsWebApplicationsAndSites()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("displaystructurestats");
                Assert.Equal(0, r.ExitCode);
                Assert.Equal("Cnt webapps: 2, cnt site collections: 4", r.Out.Trim());
            }
        }

        [Theory]
        [InlineData("")]
        [InlineData("/threads 4")]
        public void ReportStructureSendsTheStructureToTheEngine(string options)
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run(("reportstructure " + options).Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries));
                Assert.True(r.ExitCode == 0, r.ToString());
                string[] lines = box.Ekrn("structure.txt").Split('\n');
                Assert.Equal("processed sites 3 webs 6 unauthorized sites 1 webs 0", lines[0]);
                Assert.Contains("0\t0\tIntranet\t", lines);
                Assert.Contains("0\t0\tPortal\t", lines);
                Assert.Contains("1\t0\t\thttp://intranet", lines);
                Assert.Contains("2\t0\tHuman Resources\thttp://intranet/hr", lines);
                // The locked site: an entry of its own with LOCKED, and its webs carry the flag.
                Assert.Contains("2\t1\t\thttp://intranet/sites/archive", lines);
                Assert.Contains("2\t1\tArchive\thttp://intranet/sites/archive", lines);
                Assert.Contains("2\t1\t2019\thttp://intranet/sites/archive/2019", lines);
                Assert.Contains("1\t0\t\thttp://portal/sites/secret", lines);
                Assert.Equal("unauthorized\thttp://portal/sites/secret", lines.Last(l => l != ""));
                // Every web application's entries come before the next one's.
                Assert.True(System.Array.IndexOf(lines, "2\t0\tPayroll\thttp://intranet/hr/payroll") < System.Array.IndexOf(lines, "0\t0\tPortal\t"));
            }
        }

        [Fact]
        public void NoFarmEndsInAdminObjectsInaccessible()
        {
            using (Sandbox box = new Sandbox())
            {
                File.Delete(box.Farm);
                Assert.Equal((int)EXIT_CODE.ADMIN_OBJECTS_INACCESSIBLE, box.Run("reportstructure").ExitCode);
                Assert.Contains("error 9 ADMIN_OBJECTS_INACCESSIBLE", box.Ekrn("reports.log"));
            }
        }
    }
}
