// Stand-in for the network devices that IpScan talks to: started as a program, it plays the
// devices named on its command line on UDP port 67 of the given address until it is stopped.
// dotnet run --project stubs/DeviceStandIn -- 127.0.0.1 "192.0.2.10/24,00-11-22-33-44-55,Unit-A,Hall A,4660"
using System;
using System.Linq;
using System.Net;
using System.Threading;

namespace DeviceStandIn
{
    class Program
    {
        static void Main(string[] args)
        {
            using var standIn = new StandIn(IPAddress.Parse(args[0]), args.Skip(1).Select(Device.Parse).ToArray());
            Console.WriteLine($"Playing {standIn.Devices.Length} device(s) on {args[0]} port 67");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
