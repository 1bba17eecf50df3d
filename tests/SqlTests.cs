using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// The /sql variants read SharePoint's databases directly. No SQL Server runs here, so they end
    /// at their connection attempt, in the SqlException paths the code has.
    /// </summary>
    public class SqlTests
    {
        [Fact]
        public void SqlScanEndsInDatabaseError()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("scan", "/sql", "http://intranet");
                Assert.Equal((int)EXIT_CODE.DATABASE_ERROR, r.ExitCode);
                Assert.Contains("error 15 DIRECT_SQL_ACCESS http://intranet", box.Ekrn("reports.log"));
                Assert.Equal("", box.Ekrn("scan.log"));
            }
        }

        [Fact]
        public void SqlReportStructureReadsTheConfigDatabaseFromTheRegistry()
        {
            using (Sandbox box = new Sandbox())
            {
                box.SetRegistry(@"SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\15.0\Secure\ConfigDB",
                    new[] { "dsn", "string", "Data Source=localhost,1433;Initial Catalog=SharePoint_Config;User ID=sa;Password=none;Connect Timeout=2" });
                Sandbox.Result r = box.Run("reportstructure", "/sql");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("error 15 DIRECT_SQL_ACCESS Unable to get Web Structure", box.Ekrn("reports.log"));
                Assert.StartsWith("processed sites 0 webs 0 unauthorized sites 0 webs 0\n", box.Ekrn("structure.txt"));
            }
        }

        [Fact]
        public void SqlUserCountReportsThatTheUsersCouldNotBeCounted()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("usercount", "/sql");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("error 15 DIRECT_SQL_ACCESS User counting failed\nerror 14 USER_COUNTING_ERR Unable to obtain users list\n", box.Ekrn("reports.log"));
                Assert.Equal("", box.Ekrn("usercount.txt"));
            }
        }
    }
}
