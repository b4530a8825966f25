using Xunit;

namespace VPNClient.Tests
{
    public class UpdateCheckerTests
    {
        [Fact]
        public void IsNewerVersion_ComparesNumerically()
        {
            Assert.True(UpdateChecker.IsNewerVersion("1.10.0", "1.9.0"));
        }
    }
}
