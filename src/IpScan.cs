using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Text;
using System.Net.NetworkInformation;

namespace IpScan
{
    public class RemoteDevice : IRemoteDevice
    {
        /// <summary>
        /// RemoteDevice object which represents a network device
        /// </summary>
        /// <param name="ipAddress">requests ip address to access device</param>
        /// <param name="deviceName">the models name (PDS6121G)</param>
        /// <param name="location">Location deliberatly set by user</param>
        private RemoteDevice(IPAddress ipAddress, IPAddress subNetMask, PhysicalAddress macAddress, string deviceName, string location)
        {
            IpAddress = ipAddress;
            SubNetMask = subNetMask;
            DeviceName = deviceName;
            Location = location;
            MacAddress = macAddress;
        }

        /// <summary>
        /// Reads a fixed layout: IP at 0, MAC at 4..9, sub-info at 11, name at 14..45, location at
        /// 46..77. Take and Skip stop quietly on a short buffer, but the indexed sub-info read
        /// throws if the buffer is 11 bytes or fewer.
        /// </summary>
        internal static RemoteDevice FromBuffer(Byte[] buffer)
        {
            var ipBytes = buffer.Take(4);
            var macBytes = buffer.Skip(MAC_OFFSET).Take(6);
            var subInfo = buffer[SUBINFO_OFFSET];
            IPAddress subNetMask = null;
            var deviceName = buffer.Skip(DEVICENAME_OFFSET).Take(32).ToArray();
            var location = buffer.Skip(LOCATION_OFFSET).Take(32).ToArray();

            var ipAddres = new IPAddress(ipBytes.ToArray());
            var macAddress = new PhysicalAddress(macBytes.ToArray());

            var deviceNameStr = Encoding.ASCII.GetString(deviceName, 0, textLength(deviceName));
            var locationStr = Encoding.ASCII.GetString(location, 0, textLength(location));

            // A sub-info byte below 2 yields a null SubNetMask rather than an exception, so
            // callers must expect SubNetMask to be null.
            if (subInfo >= 2)
            {
                subNetMask = subnetMaskFromCidrSuffix(subInfo);
            }

            return new RemoteDevice(ipAddres, subNetMask, macAddress, deviceNameStr, locationStr);
        }

        private static int textLength(byte[] text)
        {
            // Text fields end at the first zero byte; with no zero byte the whole 32-byte field is
            // used.
            var terminatorIndex = Array.IndexOf(text, TEXT_TERMINIATION_VALUE);
            return terminatorIndex < 0 ? text.Length : terminatorIndex;
        }

        public static IPAddress subnetMaskFromCidrSuffix(byte cidrSuffix)
        {
            // Suffixes below 2 are rejected; FromBuffer relies on the same bound and leaves the
            // mask null for a sub-info byte of 0 or 1.
            if(cidrSuffix < 2)
            {
                throw new ArgumentException("Number of hosts is to large for IPv4");
            }

            var subnetMask = new byte[4];
            
            for(var i = 0; i < 4; ++i)
            {
                if((i * 8 + 8) <= cidrSuffix) // whole octet is 1
                {
                    subnetMask[i] = 255; 
                }
                else if((i * 8) > cidrSuffix) // whole octect is 0
                {
                    subnetMask[i] = 0;
                }
                else
                {
                    // Only the octet where the prefix ends gets here; onesPart is then 0..7. It is 0
                    // when the suffix is a multiple of 8, as the branch above catches an empty octet
                    // only when i * 8 exceeds the suffix.
                    var onesPart = cidrSuffix - (i * 8);
                    var shiftCount = 8 - onesPart;
                    // Builds onesPart low bits set, e.g. suffix 20 in octet 2: onesPart 4, 2^4-1 =
                    // 15, shifted left by 4 gives 240, so the mask is 255.255.240.0.
                    var val = (byte)Math.Pow(2, onesPart) - 1;
                    subnetMask[i] = (byte)(val << shiftCount);
                }
            }

            return new IPAddress(subnetMask);
        }

        /// <summary>
        /// Ip address of remote device
        /// </summary>
        public IPAddress IpAddress { get; }

        /// <summary>
        /// Subnet of remote device
        /// </summary>
        public IPAddress SubNetMask { get; }

        /// <summary>
        /// Mac address of device that supplied the service
        /// </summary>
        public PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Set to PDS6121(M/S/G)
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// Deliberatly set location of device by user
        /// </summary>
        public string Location { get; }

        static readonly byte REQUEST_INFO_SERVICE = 41;     // Request information from all PDS8121 device within the LAN
        static readonly byte RESPONSE_INFO_SERVICE = 42;    // Device gets information from PDS8121 device
        static readonly byte REQUEST_WINK_SERVICE = 43;     // Request wink services
        static readonly byte REQUEST_SETIP_SERVICE = 50;    // Request service for changing IP
        static readonly byte REQUEST_SETIP2_SERVICE = 61;   // Request to set IP address directly (Ip, subnetmask, password)
        static readonly byte REQUEST_ADDINFO_SERVICE = 77;  // Request for additional information
        static readonly byte RESPONE_ADDINFO_SERVICE = 78;  // Response for additional information 
        static readonly int IP_OFFSET = 0;
        static readonly int MAC_OFFSET = 4;
        static readonly int SERVICE_OFFSET = 10;
        static readonly int SUBINFO_OFFSET = 11;
        static readonly int PASSWORD_OFFSET = 12;
        static readonly int DEVICENAME_OFFSET = 14;
        static readonly int LOCATION_OFFSET = 46;
        static readonly byte TEXT_TERMINIATION_VALUE = 0;

        static readonly int SEND_PORT = 67;
        static readonly int RECEIVE_PORT = 68;
    }

    public class Scanner : IDisposable
    {
        // Constants repeated here for easy access; these values and offsets must stay equal to
        // those in RemoteDevice, which parses the replies built from them.
        const byte REQUEST_INFO_SERVICE = 41;     // Request information from all PDS8121 device within the LAN
        const byte RESPONSE_INFO_SERVICE = 42;    // Device gets information from PDS8121 device
        const byte REQUEST_WINK_SERVICE = 43;     // Request wink services
        const byte REQUEST_SETIP_SERVICE = 50;    // Request service for changing IP
        const byte REQUEST_SETIP2_SERVICE = 61;   // Request to set IP address directly (Ip, subnetmask, password)
        const byte REQUEST_ADDINFO_SERVICE = 77;  // Request for additional information
        const byte RESPONE_ADDINFO_SERVICE = 78;  // Response for additional information

        static readonly int MAX_SCAN_DURATION = 330; // ms
        static readonly int IP_OFFSET = 0;
        static readonly int MAC_OFFSET = 4;
        static readonly int SERVICE_OFFSET = 10;
        static readonly int SUBINFO_OFFSET = 11;
        static readonly int PASSWORD_OFFSET = 12;
        static readonly int DEVICENAME_OFFSET = 14;
        static readonly int LOCATION_OFFSET = 46;
        static readonly int TARGET_PORT = 67;

        UdpClient _udpClient;
        List<RemoteDevice> _foundDevices = new List<RemoteDevice>();
        readonly object _foundDevicesLock = new object();

        /// <summary>
        /// Address that the info, wink and set-IP datagrams are sent to; the broadcast address
        /// reaches every device within the LAN
        /// </summary>
        public IPAddress TargetAddress { get; set; } = IPAddress.Broadcast;

        /// <summary>
        /// Search for 'RemoteDevice' devices within the LAN
        /// </summary>
        public Scanner()
        {
            // Port 0 lets the system choose a free local port; that port is then embedded in the
            // location field of the info request.
            _udpClient = new UdpClient(new IPEndPoint(IPAddress.Any, 0));

            
            // Receiving starts at construction, so replies that arrive at any time after that are
            // collected, not only during ListDevices.
            receiveLoop(); // start receive loop
        }
        ~Scanner()
        {
            Dispose(false);
        }

        private Byte[] createInfoRequestDatagram()
        {
            var datagram = new Byte[78];
            var ipAddressBytes = new Byte[] { 172, 17, 39, 68 };
            var macAddressBytes = new Byte[] { 216, 158, 243, 247, 230, 78 };
            var passwordBytes = new Byte[] { 0, 0 };
            var deviceName = getDeviceNameArray();
            var location = getLocationArray();

            ipAddressBytes.CopyTo(datagram, IP_OFFSET);
            macAddressBytes.CopyTo(datagram, MAC_OFFSET);
            datagram[SERVICE_OFFSET] = REQUEST_INFO_SERVICE;
            datagram[SUBINFO_OFFSET] = 0;
            passwordBytes.CopyTo(datagram, PASSWORD_OFFSET);
            deviceName.CopyTo(datagram, DEVICENAME_OFFSET);
            location.CopyTo(datagram, LOCATION_OFFSET);

            return datagram;
        }

        private Byte[] createWinkDatagram(RemoteDevice deviceToWink)
        {
            var datagram = new Byte[78];
            var deviceName = getDeviceNameArray();

            // The device is picked out by the IP and MAC it reported; the datagram is still
            // broadcast.
            deviceToWink.IpAddress.GetAddressBytes().CopyTo(datagram, IP_OFFSET);
            deviceToWink.MacAddress.GetAddressBytes().CopyTo(datagram, MAC_OFFSET);
            datagram[SERVICE_OFFSET] = REQUEST_WINK_SERVICE;
            deviceName.CopyTo(datagram, DEVICENAME_OFFSET);

            return datagram;
        }

        private Byte[] createSetIp2Datagram(RemoteDevice deviceToChange, IPAddress newIp, byte subnetSuffix, string newLocationText, short password)
        {
            var datagram = new Byte[78];
            var deviceName = getDeviceNameArray();
            var locationTextBytes = Encoding.ASCII.GetBytes(newLocationText);

            // A non-IPv4 address would yield 16 bytes here and spill over the MAC field.
            newIp.GetAddressBytes().CopyTo(datagram, IP_OFFSET);
            deviceToChange.MacAddress.GetAddressBytes().CopyTo(datagram, MAC_OFFSET);
            datagram[SERVICE_OFFSET] = REQUEST_SETIP2_SERVICE;
            datagram[SUBINFO_OFFSET] = subnetSuffix;
            // The password goes out most significant byte first regardless of the host's byte
            // order.
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder(password)).CopyTo(datagram, PASSWORD_OFFSET);
            deviceName.CopyTo(datagram, DEVICENAME_OFFSET);
            // Locations longer than 31 bytes are dropped silently and the field stays all zeros;
            // 31 keeps a zero terminator in the 32-byte field.
            if (locationTextBytes.Length <= 31)
                locationTextBytes.CopyTo(datagram, LOCATION_OFFSET);

            return datagram;
        }

        private Byte[] getDeviceNameArray()
        {
            string name = "IP Scanner V3.1 ";
            Byte[] deviceNameBytes = Encoding.ASCII.GetBytes(name);
            // A name over 31 bytes would not leave a terminating zero inside the 32-byte name
            // field.
            if (deviceNameBytes.Length > 31)
                throw new Exception();
            return deviceNameBytes;
        }

        private Byte[] getLocationArray()
        {
            string locationStr = "ALT PORT";
            var locationStrBytes = Encoding.ASCII.GetBytes(locationStr);
            var locationArray = new Byte[32];
            // The limit of 29 leaves room for the 2 port bytes and at least one zero byte in the
            // 32-byte field.
            if (locationStrBytes.Length > 29)
                throw new Exception();
            
            locationStrBytes.CopyTo(locationArray, 0);
            // get BigEndian order bytes and copy last two, as the udpClient.LocalEndPoint port is 4 bytes in BigEndian order
            BitConverter.GetBytes(IPAddress.HostToNetworkOrder((_udpClient.Client.LocalEndPoint as IPEndPoint).Port))
                .Skip(2).ToArray().CopyTo(locationArray, locationStrBytes.Length);
            return locationArray;
        }

        private void startScan()
        {
            // create search-packat
            var message = createInfoRequestDatagram();

            // Broadcsta packat!
            _udpClient.SendAsync(message, message.Length, new IPEndPoint(TargetAddress, TARGET_PORT));
        }

        private void receiveLoop()
        {
            Task.Run(async () =>
                {
                    // The loop exits only when Dispose sets the client to null; a receive pending
                    // at that point faults the background task rather than returning. Any other
                    // socket error ends only that receive, so later scans still get replies.
                    while(_udpClient != null)
                    {
                        try
                        {
                            handleResponse(await _udpClient.ReceiveAsync());
                        }
                        catch (SocketException e) when (e.SocketErrorCode != SocketError.OperationAborted)
                        {
                        }
                    }
                    
                });
        }

        private void handleResponse(UdpReceiveResult receiveResult)
        {
            // Packets too short to carry a service byte are ignored, as are all services other
            // than the info response.
            if (receiveResult.Buffer == null || receiveResult.Buffer.Length <= SERVICE_OFFSET)
                return;

            byte service = receiveResult.Buffer[SERVICE_OFFSET];

            // Response from info request
            if (service == RESPONSE_INFO_SERVICE && receiveResult.Buffer.Length > SUBINFO_OFFSET)
            {
                var foundDevice = RemoteDevice.FromBuffer(receiveResult.Buffer);

                // Check that device isn't already found; ListDevices clears and copies the list
                // on another thread
                lock (_foundDevicesLock)
                {
                    if(!_foundDevices.Any(rd => rd.MacAddress.Equals(foundDevice.MacAddress)))
                        _foundDevices.Add(foundDevice);
                }
            }
        }

        public async Task<IList<RemoteDevice>> ListDevices()
        {
            // Clearing first means each call returns only devices that answered this scan's
            // broadcast.
            lock (_foundDevicesLock)
            {
                _foundDevices.Clear();
            }

            startScan();

            // Replies are gathered by the receive loop on another thread while this delay runs;
            // devices answering after 330 ms are missed.
            await Task.Delay(MAX_SCAN_DURATION);

            // Returns a copy so the caller's list is not altered by later replies or scans.
            lock (_foundDevicesLock)
            {
                return _foundDevices.ToList();
            }
        }

        public void WinkDevice(RemoteDevice device)
        {
            var buffer = createWinkDatagram(device);

            _udpClient.SendAsync(buffer, buffer.Length, new IPEndPoint(TargetAddress, TARGET_PORT));
        }

        public void SetIpForDevice(RemoteDevice device, IPAddress newIpAddress, byte subnetSuffix, string newLocation, short password)
        {
            var buffer = createSetIp2Datagram(device, newIpAddress, subnetSuffix, newLocation, password);

            _udpClient.SendAsync(buffer, buffer.Length, new IPEndPoint(TargetAddress, TARGET_PORT));
        }

        private void Dispose(bool itIsSafeToAlsoFreeManagedObjects)
        {
            if(_udpClient != null)
            {
                _udpClient.Dispose();
                _udpClient = null;
            }

            // The finalizer passes false, so only the socket is released there and the list is
            // left to the garbage collector.
            if (itIsSafeToAlsoFreeManagedObjects)
            {
                _foundDevices = null;
            }        
        }

        public void Dispose()
        {
            // Instruct the garbage collector that the object has been already disposed so that
            // the garbage collector does not dispose it a second time when the garbage
            // collector will need to reclaim the memory.
            Dispose(itIsSafeToAlsoFreeManagedObjects: true);
            GC.SuppressFinalize(this);
        }
    }

    public interface IRemoteDevice
    {
        /// <summary>
        /// Ip address of remote device
        /// </summary>
        IPAddress IpAddress { get; }

        /// <summary>
        /// Mac address of device that supplied the service
        /// </summary>
        PhysicalAddress MacAddress { get; }

        /// <summary>
        /// Set to PDS6121(M/S/G)
        /// </summary>
        string DeviceName { get; }

        /// <summary>
        /// Deliberatly set location of device by user
        /// </summary>
        string Location { get; }
    }
}
