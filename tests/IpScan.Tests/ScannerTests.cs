using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using DeviceStandIn;
using Xunit;

namespace IpScan.Tests
{
    // Every test here binds UDP port 67 on 127.0.0.1, which one socket can hold at a time; xunit
    // runs the tests of one class one after another. Nothing is sent beyond this machine.
    public class ScannerTests
    {
        static readonly IPAddress _loopback = IPAddress.Parse("127.0.0.1");
        const string UNIT_A = "192.0.2.10/24,00-11-22-33-44-55,Unit-A,Hall A,4660";
        /// <summary>
        /// Suffix 0 is listed with a null SubNetMask, as the first test asserts for the same
        /// suffix.
        /// </summary>
        const string UNIT_B = "192.0.2.11/0,00-11-22-33-44-66,Unit-B,Store,1";

        static Scanner newScanner()
        {
            return new Scanner { TargetAddress = _loopback };
        }

        [Fact]
        public async Task ListDevicesReturnsEachAnsweringMacOnce()
        {
            // Thirty-two characters fill the whole name field with no zero byte, and the name must
            // still come back in full.
            var longName = new string('N', 32);
            // The third device repeats Unit-A's MAC; only two devices are expected and the first
            // keeps Unit-A's values, so a MAC's first reply wins.
            using var standIn = new StandIn(_loopback, Device.Parse(UNIT_A),
                Device.Parse($"192.0.2.11/0,00-11-22-33-44-66,{longName},Store,1"),
                Device.Parse("192.0.2.12/16,00-11-22-33-44-55,Copy-A,Elsewhere,1"));
            using var scanner = newScanner();

            var devices = await scanner.ListDevices();

            Assert.Equal(2, devices.Count);
            Assert.Equal(("192.0.2.10", "255.255.255.0", PhysicalAddress.Parse("00-11-22-33-44-55"), "Unit-A", "Hall A"),
                (devices[0].IpAddress.ToString(), devices[0].SubNetMask.ToString(), devices[0].MacAddress, devices[0].DeviceName, devices[0].Location));
            Assert.Equal(("192.0.2.11", null, PhysicalAddress.Parse("00-11-22-33-44-66"), longName, "Store"),
                (devices[1].IpAddress.ToString(), devices[1].SubNetMask, devices[1].MacAddress, devices[1].DeviceName, devices[1].Location));
        }

        [Fact]
        public async Task ListDevicesIgnoresShortDatagramsAndOtherServices()
        {
            using var device = new UdpClient(new IPEndPoint(_loopback, 67));
            using var scanner = newScanner();
            // Not awaited yet, so the request can be read below, which also gives the endpoint to
            // reply to.
            var scan = scanner.ListDevices();
            var scannerEndPoint = new IPEndPoint(IPAddress.Any, 0);
            device.Receive(ref scannerEndPoint);

            var reply = new byte[78];
            // Full length but service 43 instead of 42, so it must be skipped.
            reply[10] = 43;
            device.Send(reply, reply.Length, scannerEndPoint);
            reply[10] = 42;
            // Ten bytes stop before the service byte and eleven stop just after it; both are under
            // 78.
            device.Send(reply, 10, scannerEndPoint);
            device.Send(reply, 11, scannerEndPoint);
            // Byte 4 is the first MAC byte, so only this reply has MAC 01-00-00-00-00-00, and
            // Single shows none of the earlier three was listed.
            reply[4] = 1;
            device.Send(reply, reply.Length, scannerEndPoint);

            Assert.Equal(PhysicalAddress.Parse("01-00-00-00-00-00"), Assert.Single(await scan).MacAddress);
        }

        [Fact]
        public async Task ListDevicesKeepsListingWhileRepliesArriveAsAScanStarts()
        {
            using var device = new UdpClient(new IPEndPoint(_loopback, 67));
            using var scanner = newScanner();
            // Three scans clear and copy the list while replies from ever new MACs keep coming.
            var scans = Task.Run(async () =>
            {
                // Each finished list must hold no null entry although replies keep arriving while
                // it is built.
                for (var i = 0; i < 3; i++)
                    Assert.DoesNotContain(null, await scanner.ListDevices());
            });
            var scannerEndPoint = new IPEndPoint(IPAddress.Any, 0);
            // Only the first request is read; replies for all three scans go to the endpoint it
            // came from.
            device.Receive(ref scannerEndPoint);
            var reply = new byte[78];
            reply[10] = 42;
            for (var n = 1; !scans.IsCompleted; n++)
            {
                // The counter's four bytes land in MAC bytes 0 to 3, so every reply brings a new
                // MAC.
                BitConverter.GetBytes(n).CopyTo(reply, 4);
                device.Send(reply, reply.Length, scannerEndPoint);
            }
            await scans;

            // The receive loop still runs: a reply to the next scan is listed. It is sent until the
            // scan ends, as the first ones may find the scanner's receive buffer full.
            var scan = scanner.ListDevices();
            // Byte 9 is the last MAC byte, which the counter never reaches, so a listed MAC ending
            // in 1 can only come from these replies.
            reply[9] = 1;
            while (!scan.IsCompleted)
                device.Send(reply, reply.Length, scannerEndPoint);
            Assert.Contains(await scan, d => d.MacAddress.GetAddressBytes()[5] == 1);
        }

        [Fact]
        public async Task WinkDeviceWinksOnlyTheChosenDevice()
        {
            using var standIn = new StandIn(_loopback, Device.Parse(UNIT_A), Device.Parse(UNIT_B));
            using var scanner = newScanner();
            var devices = await scanner.ListDevices();

            scanner.WinkDevice(devices[1]);

            Assert.True(SpinWait.SpinUntil(() => standIn.Devices[1].Winks == 1, 2000));
            Assert.Equal(0, standIn.Devices[0].Winks);
        }

        [Fact]
        public async Task SetIpForDeviceChangesWhatTheNextScanShows()
        {
            using var standIn = new StandIn(_loopback, Device.Parse(UNIT_A), Device.Parse(UNIT_B));
            using var scanner = newScanner();
            var devices = await scanner.ListDevices();

            // 4660 is 0x1234: the device takes it only when sent most significant byte first.
            scanner.SetIpForDevice(devices[0], IPAddress.Parse("192.0.2.20"), 20, "Hall B", 4660);
            // The change is not confirmed by a reply; the next scan's first entry is still Unit-A,
            // now with the new address, mask and location.
            var changed = (await scanner.ListDevices())[0];
            Assert.Equal(("192.0.2.20", "255.255.240.0", "Hall B"),
                (changed.IpAddress.ToString(), changed.SubNetMask.ToString(), changed.Location));

            scanner.SetIpForDevice(changed, IPAddress.Parse("192.0.2.21"), 20, new string('L', 32), 4660);
            changed = (await scanner.ListDevices())[0];
            // With a location of 32 characters the new IP is still taken, but the listed location
            // is empty.
            Assert.Equal(("192.0.2.21", ""), (changed.IpAddress.ToString(), changed.Location));
        }
    }
}
