using Xunit;

namespace VPNClient.Tests
{
    public class UpdateCheckerTests
    {
        [Theory]
        [InlineData("1.10.0", "1.9.0", true)]      // numeric, not text order
        [InlineData("v4.3.0", "4.2.9", true)]      // a leading v is ignored
        [InlineData("4.2.10-beta", "4.2.9", true)] // a segment's suffix is ignored
        [InlineData("4.3", "4.2.9", true)]         // missing segments count as 0
        [InlineData("4.2", "4.2.0", false)]
        [InlineData("4.2.9", "4.2.9", false)]
        [InlineData("4.2.8", "4.2.9", false)]
        [InlineData("", "4.2.9", false)]           // no candidate
        [InlineData("1.0", "", true)]              // no current version
        public void IsNewerVersion_ComparesNumerically(string candidate, string current, bool newer)
        {
            // The candidate must be strictly greater, so equal versions are not newer, including
            // 4.2 against 4.2.0.
            Assert.Equal(newer, UpdateChecker.IsNewerVersion(candidate, current));
        }
    }
}
