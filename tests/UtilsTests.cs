/*
 * Checks that the size formatters pick the largest unit that fits and show a whole number of it:
 * steps of 1000 for SI units, 1024 for IEC units.
 */
using Xunit;

namespace fw_update_ui.Tests
{
    public class UtilsTests
    {
        [Fact]
        public void SIFormattedSize_steps_by_1000_and_truncates()
        {
            Assert.Equal("999 bytes", Utils.SIFormattedSize(999));
            Assert.Equal("1 kB", Utils.SIFormattedSize(1000));
            // 1999999 bytes is 1.999999 MB, shown as 1 MB, so the value is cut off, not rounded.
            Assert.Equal("1 MB", Utils.SIFormattedSize(1999999));
            Assert.Equal("2 TB", Utils.SIFormattedSize(2000000000000));
        }

        [Fact]
        public void IECFormattedSize_steps_by_1024_and_truncates()
        {
            Assert.Equal("1023 bytes", Utils.IECFormattedSize(1023));
            Assert.Equal("1 kiB", Utils.IECFormattedSize(1024));
            // 2047 bytes is just under 2 kiB and still shows as 1 kiB.
            Assert.Equal("1 kiB", Utils.IECFormattedSize(2047));
            Assert.Equal("1 GiB", Utils.IECFormattedSize(1UL << 30));
        }
    }
}
