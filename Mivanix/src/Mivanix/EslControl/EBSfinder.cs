#region Using Directives

using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Net.Sockets;
#endregion

namespace Mivanix.EslControl
{
    #region EBSfinder Class

    public class EBSfinder
    {
        /// <summary>
        /// Stations answer on port 23 or on 8723, so discovery tries both port pairs.
        /// </summary>
        private const int DefaultSrcPort = 23;
        private const int DefaultDstPort = 23;
        private const int LinuxSrcPort = 8723;
        private const int LinuxDstPort = 8723;

        /// <summary>
        /// Static and volatile so CancelDiscover on another thread can stop a running Discover or
        /// Scan; all instances share one scan state.
        /// </summary>
        private static volatile bool IsRunning = false;
        /// <summary>
        /// Held in a field only so CancelDiscover can close the socket and unblock a pending
        /// ReceiveFrom.
        /// </summary>
        private static System.Net.Sockets.Socket sendSocket;

        #region Constructor

        public EBSfinder()
        { }

        #endregion

        #region GetBroadcastAddress method

        /// <summary>
        /// Computes the Broadcast address given an IP address and the 
        /// computer's subnet mask.
        /// </summary>
        /// <param name="address">IP address</param>
        /// <param name="subnetMask">Subnet mask</param>
        /// <returns></returns>
        private static IPAddress GetBroadcastAddress ( IPAddress address, IPAddress subnetMask )
        {
            // Works byte by byte, so IPv4 and IPv6 pairs of equal length both work; a mixed pair
            // throws.
            byte[] ipAdressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if ( ipAdressBytes.Length != subnetMaskBytes.Length )
                throw new ArgumentException ( "Lengths of IP address and subnet mask do not match." );

            byte[] broadcastAddress = new byte [ipAdressBytes.Length];
            for ( int i = 0; i < broadcastAddress.Length; i++ )
            {
                broadcastAddress[i] = (byte)( ipAdressBytes[i] | ( subnetMaskBytes[i] ^ 255 ) );
            }
            return new IPAddress ( broadcastAddress );
        }

        #endregion

        #region Discover and Scan methods

        /// <summary>
        /// Discover a list of EB Stations on the network by sending out a broadcast packet from
        /// all available ipv4 NICs, using a specified source and destination ports.
        /// </summary>
        /// <returns>List of epub EBSboardInfo info</returns>
        public static List<EBSboardInfo> Discover()
        {
            List<EBSboardInfo> lBoardInfo = new List<EBSboardInfo>();
            Discover ( ref lBoardInfo );
            return lBoardInfo;
        }

        /// <summary>
        /// Each local IPv4 address gets four probes: limited broadcast and subnet broadcast, each
        /// on both port pairs. Results merge into the given list, which keeps earlier entries.
        /// </summary>
        public static void Discover ( ref List<EBSboardInfo> lBoardInfo )
        {
            IsRunning = true;
            List<IPAddress[]> addressList = LocalAddressList();
            foreach ( IPAddress[] ips in addressList )
            {
                // using Broadcast address, Windows and Linux
                SendNReceiveDiscoverMessage ( ips[0], IPAddress.Broadcast, ref lBoardInfo, DefaultSrcPort, DefaultDstPort );
                
                // using subnet address, Windows and Linux
                SendNReceiveDiscoverMessage ( ips[0], ips[1], ref lBoardInfo, DefaultSrcPort, DefaultDstPort );

                // using Broadcast address, Windows and Linux Alt-ports
                SendNReceiveDiscoverMessage ( ips[0], IPAddress.Broadcast, ref lBoardInfo, LinuxSrcPort, LinuxDstPort );
                
                // using subnet address, Windows and Linux Alt-ports
                SendNReceiveDiscoverMessage ( ips[0], ips[1], ref lBoardInfo, LinuxSrcPort, LinuxDstPort );
                if ( !IsRunning ) break;
            }
            // Sorted by Name; stations whose reply had no name field keep the empty default and
            // sort first.
            if (lBoardInfo != null) 
                lBoardInfo.Sort ( (x, y) => x.Name.CompareTo ( y.Name ) );
        }

        /// <summary>
        ///  Sends a specific discover command to a list of specific IPAddress
        /// </summary>
        /// <param name="IPAddressList"></param>
        /// <returns></returns>
        public static List<EBSboardInfo> Scan ( StringCollection IPAddressList )
        {
            List<EBSboardInfo> lBoardInfo = new List<EBSboardInfo>();
            Scan ( IPAddressList, ref lBoardInfo );
            return lBoardInfo;
        }

        /// <summary>
        ///  Sends a specific discover command to a list of specific IPAddress
        /// </summary>
        /// <param name="IPAddressList"></param>
        /// <returns></returns>
        public static void Scan ( StringCollection IPAddressList, ref List<EBSboardInfo> lBoardInfo )
        {
            List<IPAddress> lIPAddr = new List<IPAddress>();
            // Strings that do not parse as an IP address are skipped silently.
            foreach ( string sIPAddr in IPAddressList )
            {
                IPAddress IP ;
                if ( IPAddress.TryParse ( sIPAddr, out IP ) )
                    lIPAddr.Add ( IP );
            }
            Scan ( lIPAddr, ref lBoardInfo );
        }

        /// <summary>
        /// Each target is probed from every local IPv4 address on both port pairs, so one station
        /// may answer several times; duplicates are merged by MAC or IP.
        /// </summary>
        public static void Scan ( List<IPAddress> IPList, ref List<EBSboardInfo> lBoardInfo )
        {
            IsRunning = true;
            List<IPAddress[]> addressList = LocalAddressList();
            foreach ( IPAddress[] ips in addressList )
            {
                foreach ( IPAddress IP in IPList )
                {
                    SendNReceiveDiscoverMessage ( ips[0], IP, ref lBoardInfo, DefaultSrcPort, DefaultDstPort );
                    SendNReceiveDiscoverMessage ( ips[0], IP, ref lBoardInfo, LinuxSrcPort, LinuxDstPort );
                    if ( !IsRunning ) break;
                }
                if ( !IsRunning ) break;
            }
            if (lBoardInfo != null) 
                lBoardInfo.Sort ( (x, y) => x.Name.CompareTo ( y.Name ) );
        }

        /// <summary>Cancels discover mode
        /// 
        /// </summary>
        public static void CancelDiscover()
        {
            try
            {
                // Cleared before closing the socket so the loops stop instead of moving on to the
                // next probe.
                IsRunning = false;
                if ( sendSocket != null )
                    sendSocket.Close();
            }
            catch ( Exception ex ) 
            { 
                Trace.WriteLine ( "CancelDiscover: " + ex.Message );
            }
        }
        #endregion

        #region EBSFinder protocol
        private enum EBSfinderCmds
        {
            TAG = 0xFF,
            TAG_STATUS = 0xFE,
            DISCOVER_TARGET = 0x02
        };

        private static void SendNReceiveDiscoverMessage (
            IPAddress IP4Address, 
            IPAddress TargetAddress,
            ref List<EBSboardInfo> lBoardInfo,
            int SrcPort, int DstPort )
        {
            if ( !IsRunning ) return;
            // Discover packet: tag, total length, command, checksum. The checksum makes the bytes
            // sum to 0 mod 256: 0xFF+4+2+0xFB=0x200, whose low byte is 0.
            byte[] discover_eb = new byte[4] { 0xff, 0x04, 0x02, 0xfb };
            byte[] response = new byte[2048];

            discover_eb [0] = (byte)EBSfinderCmds.TAG;
            discover_eb [1] = 4;
            discover_eb [2] = (byte)EBSfinderCmds.DISCOVER_TARGET;
            discover_eb [3] = (byte)( 256 - ( discover_eb [0] + discover_eb [1] + discover_eb [2] ) );

            using ( sendSocket = new Socket(
                AddressFamily.InterNetwork,
                SocketType.Dgram,
                ProtocolType.Udp ) )
            {
                IPEndPoint localEndPoint = new ( IP4Address, SrcPort );
                IPEndPoint targetEndPoint = new ( TargetAddress, DstPort );

                EndPoint newClientEndPoint = targetEndPoint;

                // DontRoute keeps the broadcast on the local link; Broadcast is needed for SendTo
                // to a broadcast address.
                sendSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.DontRoute, 1 );
                sendSocket.SetSocketOption( SocketOptionLevel.Socket, SocketOptionName.Broadcast, 1 );
    
                try
                {
                    // Binding to the local address picks the interface the broadcast leaves from;
                    // if the port is taken, the SocketException ends this probe silently.
                    sendSocket.Bind ( localEndPoint );
                    // Each receive waits 500 ms; the loop ends at the first timeout, so one probe
                    // takes at least 500 ms.
                    sendSocket.ReceiveTimeout = 500;

                    sendSocket.SendTo ( discover_eb, targetEndPoint );
                    int bytesReceived = -1;
                    do
                    {
                        try
                        {
                            // A timeout throws here and the inner catch ends the loop; packets
                            // that are not station replies are read and ignored.
                            bytesReceived = sendSocket.ReceiveFrom ( response, ref newClientEndPoint );

                            if ( response [0] == (byte)EBSfinderCmds.TAG_STATUS )
                            {// received a board response
                                try
                                {
                                    EBSboardInfo ebi = new EBSboardInfo ( ( (IPEndPoint)newClientEndPoint ).Address, response );
                                    EBSboardInfo dup = null;

                                    //Remove the old entry
                                    if ( ( dup = lBoardInfo.Find ( obj => ( obj.Mac.Int64 == ebi.Mac.Int64 ) || obj.IpAddr.Equals ( ebi.IpAddr ) ) ) != null )
                                    {
                                        lBoardInfo.Remove ( dup );
                                    }

                                    //Add the new entry
                                    lBoardInfo.Add ( ebi );
                                }
                                catch ( Exception ex )
                                {
                                    // A bad reply is logged and skipped, so one bad station cannot
                                    // stop the scan.
                                    Trace.WriteLine ( "EBSboardInfo: " + ex.Message );
                                }
                            }
                        }
                        catch ( Exception )
                        {
                            break;
                        }
                    } while ( bytesReceived > 0 );
                }
                catch ( SocketException )
                {
                }
                finally
                {
                    sendSocket.Close();
                }
            }
        }

        /// <summary>
        /// Returns pairs of local address and its subnet broadcast address; only interfaces that
        /// are up, IPv4 and not 127.0.0.1.
        /// </summary>
        private static List<IPAddress[]> LocalAddressList()
        {
            List<IPAddress[]> localAddresses = new ();

            // Get a list of all network interfaces (usually one per network card, dialup, and VPN connection)
            NetworkInterface[] netInterfaceList = NetworkInterface.GetAllNetworkInterfaces();
            foreach (NetworkInterface netInterface in netInterfaceList)
            {
                if (netInterface.OperationalStatus == OperationalStatus.Up)
                {
                    // Read the IP configuration for each network
                    IPInterfaceProperties properties = netInterface.GetIPProperties();

                    // Each network interface may have multiple IP addresses
                    foreach (UnicastIPAddressInformation addressInfo in properties.UnicastAddresses)
                    {
                        // We're only interested in IPv4 addresses for now
                        if (addressInfo.Address.AddressFamily == AddressFamily.InterNetwork && addressInfo.Address.ToString() != "127.0.0.1")
                        {
                            IPAddress broadcastAddress = GetBroadcastAddress ( addressInfo.Address, addressInfo.IPv4Mask);
                            localAddresses.Add ( new IPAddress[2] { addressInfo.Address, broadcastAddress } );
                        }
                    }
                }
            }
            return localAddresses;
        }

        /// <summary>
        /// Describes the physical EBS Station,
        /// 
        /// Important entries are:
        /// Name, Hostname, IPv4 and MAC address
        /// </summary>
        [DebuggerDisplay ("Name: {Name}, Mac: {Mac.MacString}, IPAddress: {IpAddr.ToString()}")]
        public class EBSboardInfo
        {
            /// <summary>
            /// Reply fields are read only when data[1] (total length, checksum included) covers
            /// them; fields not covered keep their defaults, so Mac, Version and ClientIpAddr can
            /// be null.
            /// </summary>
            public EslBaseStationVariant Variant { get; set; }

            public ushort Port { get; set; } = 0;
            // 16-bits 

            // 32 bytes or less. Display name of EBS
            public string Name { get; set; } = "";

            // x.x_link_type, see EBSfinder.pdf page 8 
            public string Version { get; set; }

            public ushort PanID { get; set; } = 0;
            public ushort LanID { get; set; } = 0;
            public byte Channel { get; set; } = 0;
            

            public byte Id { get; set; }
            public MAC_Address Mac { get; set; }
            public IPAddress IpAddr { get; set; }
            public IPAddress ClientIpAddr { get; set; }

            public ushort NrOfEsls { get; set; } = 0;

            private EBSboardInfo() { }
            
            /// <summary>
            /// Create an EBS info object given a byte[] from an EBS board
            /// </summary>
            /// <param name="data">byte[] of EBS board info</param>
            internal EBSboardInfo(IPAddress address, byte[] data)
            {
                
                if (data == null) throw new ArgumentNullException ( "data" );
                if ( address == null ) throw new ArgumentNullException ( "address" );
                // Reply layout: 0xFE tag, total length of at least 4, command 2 in byte 2.
                if ( (data [0] != (byte)EBSfinderCmds.TAG_STATUS || (data [1] < 4)) ||
                     ( data [2] != (byte)EBSfinderCmds.DISCOVER_TARGET) )
                    throw new ArgumentException ( "data does not contain valid packet" );

                //double-check payload
                int i, iCRC = 0;
                // Every byte of the length, checksum included, must sum to 0 mod 256. A length
                // byte larger than the buffer throws IndexOutOfRange instead of ArgumentException.
                for ( i = 0; i < data [1]; i++ )
                {
                    iCRC -= data [i];
                }
                if ( ( iCRC & 0xff ) != 0 )
                    throw new ArgumentException ( "data does not contain valid crc" );

                IpAddr = address;

                // Each check is a byte past the field's end: the MAC at bytes 9..14 needs a length
                // of at least 16.
                if ( data [1] > 4 )
                {
                    Variant = (EslBaseStationVariant)( data [3] );
                }
                if ( data [1] > 5 )
                {
                    Id = data [4];
                }

                if ( data [1] > 9 )
                {
                    byte[] ip = new byte[4] { data [5], data [6], data [7], data [8] }; 
                    ClientIpAddr = new IPAddress ( ip );
                }

                if ( data [1] > 15 )
                {
                    Mac = new MAC_Address ( data, 9, 6 );
                }

                if ( data [1] > 19 )
                {
                    // Multi-byte numbers are big-endian: bytes 0x1F 0x90 give port 8080.
                    Port = (ushort)( data [15] << 8 | data [16] );
                    PanID = (ushort)( data [17] << 8 | data [18] );
                }

                if ( data [1] > 51 )
                {    //32byte device name (ascii). The data is trimmed before it is assigned to Name
                    Name = Encoding.ASCII.GetString ( data, 19, 32 ).Trim ( new char[1] { '\x00' } );
                }
                if ( data [1] > 57 )
                {    //Firmware version. The data is trimmed before it is assigned to Version
                    // Trim also drops 0x07 and spaces as well as NULs.
                    Version = Encoding.ASCII.GetString ( data, 51, 6 ).Trim ( new char[3] { '\x07', '\x00', ' ' } );
                }
                if ( data [1] > 60 )
                {
                    Channel = data [57];
                    LanID = (ushort)( data [58] << 8 | data [59] );
                }
                if ( data [1] > 68 )
                {    //Firmware version, again. The data is already trimmed to maintain backwards compatibility. 
                    // Link info is added to Version as "version_link" only when it is not empty.
                    string LinkInfo = Encoding.ASCII.GetString ( data, 60, 8 ).Trim ( new char[3] { '\x07', '\x00', ' ' } );
                    if ( !String.IsNullOrEmpty ( LinkInfo ) )
                        Version += "_" + LinkInfo;
                }
            }
        }
        #endregion
    }

    #endregion
}
