// Stand-in for the network devices that IpScan talks to: they are hardware that can't be had here,
// so this class plays one or more of them on UDP port 67 of the address it is given. Each reply is
// computed from the devices' state and the datagram received.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace DeviceStandIn
{
    /// <summary>
    /// One device played by the stand-in
    /// </summary>
    public class Device
    {
        public IPAddress IpAddress;
        public byte Suffix;
        public PhysicalAddress MacAddress;
        public string Name;
        public string Location;
        public short Password;
        public int Winks;

        /// <summary>
        /// Reads "ip/suffix,MAC,name,location,password", e.g. "192.0.2.10/24,00-11-22-33-44-55,Unit-A,Hall A,4660"
        /// </summary>
        public static Device Parse(string text)
        {
            var parts = text.Split(',');
            var ipAndSuffix = parts[0].Split('/');
            return new Device
            {
                IpAddress = IPAddress.Parse(ipAndSuffix[0]),
                Suffix = byte.Parse(ipAndSuffix[1]),
                MacAddress = PhysicalAddress.Parse(parts[1]),
                Name = parts[2],
                Location = parts[3],
                Password = short.Parse(parts[4]),
            };
        }
    }

    /// <summary>
    /// Plays its devices on UDP port 67 of the given address until it is disposed
    /// </summary>
    public class StandIn : IDisposable
    {
        const int DATAGRAM_LENGTH = 78;
        const int SERVICE_OFFSET = 10;
        const int SUBINFO_OFFSET = 11;
        const int PASSWORD_OFFSET = 12;
        const int DEVICENAME_OFFSET = 14;
        const int LOCATION_OFFSET = 46;
        const string ALT_PORT_TEXT = "ALT PORT";

        readonly Socket _socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);

        public StandIn(IPAddress address, params Device[] devices)
        {
            Devices = devices;
            _socket.Bind(new IPEndPoint(address, 67));
            receiveLoop();
        }

        /// <summary>
        /// The devices played, in the order they answer
        /// </summary>
        public Device[] Devices { get; }

        private async void receiveLoop()
        {
            // An asynchronous receive is aborted by Dispose, which frees port 67 at once; a blocking
            // one would keep the socket reading until a datagram came.
            var buffer = new byte[2048];
            try
            {
                while (true)
                {
                    var received = await _socket.ReceiveFromAsync(buffer, new IPEndPoint(IPAddress.Any, 0));
                    if (received.ReceivedBytes >= DATAGRAM_LENGTH)
                        handle(buffer, (IPEndPoint)received.RemoteEndPoint);
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.OperationAborted)
            {
            }
        }

        private void handle(byte[] datagram, IPEndPoint sender)
        {
            var ipAddress = new IPAddress(datagram.Take(4).ToArray());
            var macAddress = new PhysicalAddress(datagram.Skip(4).Take(6).ToArray());
            var password = (short)(datagram[PASSWORD_OFFSET] << 8 | datagram[PASSWORD_OFFSET + 1]);
            var location = readText(datagram, LOCATION_OFFSET);

            switch (datagram[SERVICE_OFFSET])
            {
                case 41:
                    var portOffset = LOCATION_OFFSET + ALT_PORT_TEXT.Length;
                    var port = location.StartsWith(ALT_PORT_TEXT, StringComparison.Ordinal) ? datagram[portOffset] << 8 | datagram[portOffset + 1] : 68;
                    foreach (var device in Devices)
                        _socket.SendTo(createInfoResponse(device), new IPEndPoint(sender.Address, port));
                    break;
                case 43:
                    foreach (var device in Devices.Where(d => d.IpAddress.Equals(ipAddress) && d.MacAddress.Equals(macAddress)))
                    {
                        device.Winks++;
                        Console.WriteLine($"{device.Name} ({device.MacAddress}) winks");
                    }
                    break;
                case 61:
                    foreach (var device in Devices.Where(d => d.MacAddress.Equals(macAddress)))
                    {
                        if (device.Password != password)
                        {
                            Console.WriteLine($"{device.Name} ({device.MacAddress}) refuses the new IP: wrong password");
                            continue;
                        }
                        device.IpAddress = ipAddress;
                        device.Suffix = datagram[SUBINFO_OFFSET];
                        device.Location = location;
                        Console.WriteLine($"{device.Name} ({device.MacAddress}) takes {ipAddress}/{device.Suffix}, location \"{location}\"");
                    }
                    break;
            }
        }

        private static byte[] createInfoResponse(Device device)
        {
            var datagram = new byte[DATAGRAM_LENGTH];
            device.IpAddress.GetAddressBytes().CopyTo(datagram, 0);
            device.MacAddress.GetAddressBytes().CopyTo(datagram, 4);
            datagram[SERVICE_OFFSET] = 42;
            datagram[SUBINFO_OFFSET] = device.Suffix;
            Encoding.ASCII.GetBytes(device.Name).Take(32).ToArray().CopyTo(datagram, DEVICENAME_OFFSET);
            Encoding.ASCII.GetBytes(device.Location).Take(32).ToArray().CopyTo(datagram, LOCATION_OFFSET);
            return datagram;
        }

        private static string readText(byte[] datagram, int offset)
        {
            // A text field ends at its first zero byte, or fills all 32 bytes.
            var field = datagram.Skip(offset).Take(32).TakeWhile(b => b != 0).ToArray();
            return Encoding.ASCII.GetString(field);
        }

        public void Dispose()
        {
            _socket.Dispose();
        }
    }
}
