/*
 * Checks that a CIDR suffix becomes the mask with that many leading one bits, and that suffix 1 is
 * rejected.
 */
using System;
using Xunit;

namespace IpScan.Tests
{
    public class RemoteDeviceTests
    {
        [Fact]
        public void SubnetMaskFromCidrSuffixSetsThatManyLeadingBitsAndRejectsSuffixesBelowTwo()
        {
            // Suffix 20 is two full bytes plus four ones, 11110000, so the third byte is 240.
            var expected = new (byte Suffix, string Mask)[]
            {
                (2, "192.0.0.0"), (8, "255.0.0.0"), (20, "255.255.240.0"), (24, "255.255.255.0"), (32, "255.255.255.255"),
            };
            foreach (var (suffix, mask) in expected)
            {
                Assert.Equal(mask, RemoteDevice.subnetMaskFromCidrSuffix(suffix).ToString());
            }

            Assert.Throws<ArgumentException>(() => RemoteDevice.subnetMaskFromCidrSuffix(1));
        }
    }
}
