using Xunit;

namespace SOLVEREN.Tests
{
    /// <summary>
    /// usercount: the farm's distinct accounts, AD users apart from the others, domain groups left
    /// out.
    /// </summary>
    public class UserCountTests
    {
        [Fact]
        public void UserCountPrintsTheCounts()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("usercount", "/print");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.StartsWith("AD users: 6\r\nOther users: 2\n", r.Out);
                Assert.DoesNotContain("=====", r.Out);
            }
        }

        [Fact]
        public void UserCountWithNamesPrintsTheSortedNamesUnderEachHeading()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("usercount", "/print", "/withnames");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Contains("======== AD users ===========\nEXAMPLE\\alice\nEXAMPLE\\dave\nEXAMPLE\\erin\nEXAMPLE\\henry\ni:0#.w|example\\bob\ni:0#.w|example\\frank\n" +
                    "======== Other users ========\ni:0#.f|members|carol\ni:0#.f|members|grace\n=============================", r.Out);
            }
        }

        [Fact]
        public void UserCountSendsTheCountsAndFarmIdToTheEngine()
        {
            using (Sandbox box = new Sandbox())
            {
                Sandbox.Result r = box.Run("usercount");
                Assert.True(r.ExitCode == 0, r.ToString());
                Assert.Equal("", r.Out);
                Assert.Equal("farm=f0000000-0000-4000-8000-000000000001\nad_users=6\nother_users=2\n", box.Ekrn("usercount.txt"));
                // The denied site is left out of the count and reported.
                Assert.Contains("error 1 NOT_AUTHORIZED http://portal/sites/secret", box.Ekrn("reports.log"));
            }
        }
    }
}
