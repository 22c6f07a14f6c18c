/*
 * Checks two pure helpers: NiAddress's broadcast address and subnet match, and how
 * NetStats.GetRate picks a unit for a rate given in bytes per second.
 */
using System.Net;
using Xunit;

namespace Collabo.Tests
{
    public class RuleTests
    {
        [Fact]
        public void NiAddressGivesBroadcastAddressAndMatchesOnlyItsSubnet()
        {
            var ni = new NiAddress(IPAddress.Parse("10.77.0.1"), IPAddress.Parse("255.255.255.0"));
            Assert.Equal(IPAddress.Parse("10.77.0.255"), ni.BroadcastAddress);
            Assert.True(ni.SameSubnet(IPAddress.Parse("10.77.0.200")));
            Assert.False(ni.SameSubnet(IPAddress.Parse("10.77.1.2")));
        }

        [Theory]
        [InlineData(125, "1000 Bits/s")]
        [InlineData(126, "1.01 KBit/s")]
        [InlineData(125001, "1.00 MBit/s")]
        public void GetRateStepsFromBitsToKBitToMBit(int bytesPerSecond, string rate)
        {
            Assert.Equal(rate, NetStats.GetRate(bytesPerSecond));
        }
    }
}
