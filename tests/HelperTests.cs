/*
 * Checks small helpers against fixed inputs: MAC address normalising and validation, the
 * ParseOrNull parsers for int, ushort, long and bool, and Utility's conversion between a ushort
 * and two bytes along with its byte slicing.
 */
using Janus.Licensing;
using Xunit;

namespace AVSwitchSharp.Tests
{
    // MAC addresses, the ParseOrNull helpers and Utility's byte helpers
    public class HelperTests
    {
        [Fact]
        public void MacAddressesAreNormalizedAndValidated()
        {
            // Spaces, colons and hyphens are dropped, mixed separators included, and the hex
            // digits are upper-cased.
            Assert.Equal("001A2B3C4D5E", Validation.NormalizeMacAddress(" 00:1a:2b-3c-4d:5e "));
            Assert.True(Validation.ValidateMacAddress("00-1a-2b-3c-4d-5e"));
            // Five groups are too few, and G is not a hex digit.
            Assert.False(Validation.ValidateMacAddress("00:1A:2B:3C:4D"));
            Assert.False(Validation.ValidateMacAddress("00:1A:2B:3C:4D:5G"));
            Assert.False(Validation.ValidateMacAddress(null));
        }

        [Fact]
        public void ParseOrNullGivesTheValueOrNull()
        {
            Assert.Equal(-42, Janus.Utils.Int.ParseOrNull("-42"));
            Assert.Null(Janus.Utils.Int.ParseOrNull("4.2"));
            Assert.Equal((ushort)65535, Janus.Utils.UInt16.ParseOrNull("65535"));
            // A leading space makes the parse fail; it is not trimmed.
            Assert.Null(Janus.Utils.UInt16.ParseOrNull(" 1"));
            // 9007199254740993 is 2^53 + 1, which a double cannot hold exactly, and a 20-digit
            // number overflows long and gives null.
            Assert.Equal(9007199254740993L, Janus.Utils.Long.ParseOrNull("9007199254740993"));
            Assert.Null(Janus.Utils.Long.ParseOrNull("99999999999999999999"));
            Assert.Null(Janus.Utils.Long.ParseOrNull(null));
            // Upper-case TRUE parses, while yes is not taken as a boolean.
            Assert.True(Janus.Utils.Boolean.ParseOrNull("TRUE"));
            Assert.Null(Janus.Utils.Boolean.ParseOrNull("yes"));
        }

        [Fact]
        public void UtilityConvertsAndCutsBytes()
        {
            // Low byte first, so 0x1234 becomes 0x34 then 0x12.
            Assert.Equal(new byte[] { 0x34, 0x12 }, Utility.UInt16ToFormattedBytes(0x1234));
            Assert.Equal((ushort)0x1234, Utility.FormattedBytesToUInt16(new byte[] { 0x34, 0x12 }));
            // Fewer than two bytes gives 0 instead of throwing.
            Assert.Equal((ushort)0, Utility.FormattedBytesToUInt16(new byte[] { 0x34 }));
            // With one argument the slice runs from that index to the end; start 1 with a second
            // argument of 2 yields bytes 2 and 3.
            Assert.Equal(new byte[] { 3, 4 }, Utility.ByteSubstring(new byte[] { 1, 2, 3, 4 }, 2));
            Assert.Equal(new byte[] { 2, 3 }, Utility.ByteSubstring(new byte[] { 1, 2, 3, 4 }, 1, 2));
        }
    }
}
