/*
 * A key that does not decode grants demo mode on the first check and is refused on the second;
 * IsValidLicense follows each result.
 */
using Janus.Licensing;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // The licence check stays in force; no key is made
    public class LicensingTests
    {
        [Fact]
        public void KeyThatDoesNotDecodeGivesDemoOnceThenRefusal()
        {
            var licensing = new Licensing();

            Assert.True(licensing.CheckLicense("not a licence key", "AVSwitch", 1));
            Assert.Equal("DEMO", licensing.StatusLicense());
            Assert.True(licensing.IsValidLicense());

            Assert.False(licensing.CheckLicense("not a licence key", "AVSwitch", 1));
            Assert.False(licensing.IsValidLicense());
        }
    }
}
