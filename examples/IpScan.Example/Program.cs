// Lists the devices that answer at the target address, then winks one or sets its IP:
// dotnet run --project examples/IpScan.Example -- <target-address> [wink <mac> | setip <mac> <ip>/<suffix> <location> <password>]
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using IpScan;

namespace IpScan.Example
{
    /// <summary>
    /// Scans the address given first, then, if a command and MAC follow, winks or re-addresses the
    /// listed device with that MAC.
    /// </summary>
    class Program
    {
        static async Task Main(string[] args)
        {
            // The scanner is disposed when Main returns, after any second scan.
            using var scanner = new Scanner { TargetAddress = IPAddress.Parse(args[0]) };
            var devices = await listDevices(scanner);
            // The listing always runs; an address alone, or a command without a MAC, stops here.
            if (args.Length < 3)
                return;

            var macAddress = PhysicalAddress.Parse(args[2]);
            // Only a device found by the scan just done can be chosen, matched by its MAC.
            var device = devices.FirstOrDefault(d => d.MacAddress.Equals(macAddress));
            if (device == null)
            {
                Console.WriteLine($"No listed device has MAC {args[2]}");
            }
            else if (args[1] == "wink")
            {
                scanner.WinkDevice(device);
                Console.WriteLine($"Asked {device.MacAddress} to wink");
            }
            else if (args[1] == "setip")
            {
                var ipAndSuffix = args[3].Split('/');
                scanner.SetIpForDevice(device, IPAddress.Parse(ipAndSuffix[0]), byte.Parse(ipAndSuffix[1]), args[4], short.Parse(args[5]));
                Console.WriteLine($"Asked {device.MacAddress} to take {args[3]}, location \"{args[4]}\"");
                // A second scan shows whether the device took the new address.
                await listDevices(scanner);
            }
        }

        private static async Task<IList<RemoteDevice>> listDevices(Scanner scanner)
        {
            var devices = await scanner.ListDevices();
            foreach (var device in devices)
            {
                // A device with no subnet mask shows "-" in that column.
                Console.WriteLine($"{device.IpAddress}  {device.SubNetMask?.ToString() ?? "-"}  {device.MacAddress}  {device.DeviceName}  {device.Location}");
            }
            return devices;
        }
    }
}
