/*
 * Checks that the form takes the product name from configuration and matches the /silent switch
 * regardless of case.
 */
using Xunit;

namespace UpdateLauncher.Tests
{
    public class StartTests
    {
        [Fact]
        public void WindowTakesTheConfiguredProductAndTheSilentSwitch()
        {
            Support.LoadSettings(Support.NewRoot());
            TestForm silent = new TestForm("/SILENT");
            Assert.Equal("Product", silent.Product);
            Assert.True(silent.IsSilent);
            Assert.False(new TestForm("/other").IsSilent);
        }
    }
}
