/*
 * Finds devices on the local network over UDP, then reads or writes their IP settings.
 * Search.FindDevices broadcasts a 4-byte query to port 30718. It then turns each reply into a
 * DeviceInfo until the socket stays quiet for the timeout, looking up the two-character ID at
 * offset 8 in a Products table and copying the MAC from offsets 24–29. Network.GetConfig and
 * Network.SetConfig exchange a 22-byte record: a command, code and length header, then the last
 * two MAC bytes, then IP, mask and gateway at offsets 10, 14 and 18. A static Mutex makes searches
 * run one at a time, and a second one does the same for config calls, so a search and a config
 * call can still overlap.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Collections;

namespace Lormerio.Device
{
    #region Products
    /// <summary>
    /// Maps the two-character device ID found in a config answer to a display name; several IDs
    /// share one name.
    /// </summary>
    public class Products
    {
        /// <summary>
        /// Keys are compared as ordinal, case-sensitive strings, so "rA" and "RA" below are
        /// separate entries with different names.
        /// </summary>
        private System.Collections.Hashtable products = new System.Collections.Hashtable();

        public Products()
        {
            products = new System.Collections.Hashtable();

            // Hashtable.Add throws ArgumentException on a duplicate key, so a new ID added to this
            // list must not already be present or every construction of Products fails.
            products.Add("2B", "Unitest");
            products.Add("3Q", "UDS-10/Cobox 4.X");
            products.Add("3L", "UDS-10/Cobox 5.X");
            products.Add("3D", "UDS100/XPress DR");
            products.Add("X1", "XPort-01");
            products.Add("X2", "XPort-03");
            products.Add("X3", "XPort485");
            products.Add("X4", "XPort-01");
            products.Add("X5", "XPort-03");
            products.Add("X7", "XPort Direct");
            products.Add("3M", "Micro-100");
            products.Add("4M", "Micro-100");
            products.Add("D1", "SDS1100");
            products.Add("D2", "SDS2100");
            products.Add("D3", "SDS1101");
            products.Add("D4", "SDS2101");
            products.Add("W1", "WiPort");
            products.Add("W2", "WiBox");
            products.Add("W3", "WiPort 485");
            products.Add("W4", "WiPort");
            products.Add("W5", "WiBox");
            products.Add("W6", "WiPort BG");
            products.Add("W7", "WiBox G");
            products.Add("V1", "VDS100");
            products.Add("V2", "EVLETIX110");
            products.Add("R1", "DRIG");
            products.Add("U2", "UDS200");
            products.Add("U3", "UDS1100");
            products.Add("U4", "UDS2100");
            products.Add("FX", "WiPort NR");
            products.Add("X#", "XPort.NET");
            products.Add("T#", "XPress.NET");
            products.Add("KR", "Keri Systems LAN-520");

            /* IAP */
            products.Add("AD", "UDS-10/Cobox-FL IAP DF1 Multi-Master");
            products.Add("AM", "UDS-10/Cobox-FL IAP Modbus Bridge");
            products.Add("AQ", "UDS-10/Cobox-FL IAP Standard Tunnel");
            products.Add("DA", "UDS100/XPress DR IAP");

            /* iMagic */
            products.Add("4D", "Modbus");
            products.Add("4E", "Modbus");
            products.Add("CV", "Modbus");
            products.Add("CD", "Modbus");
            products.Add("AF", "Modbus-to-DF1");
            products.Add("G1", "SNP");
            products.Add("G3", "SNP");
            products.Add("G2", "EGD");
            products.Add("G4", "EGD");
            products.Add("RA", "DF1");
            products.Add("RX", "DF1");

            products.Add("UA", "UDS1100");
            products.Add("rA", "XPress DR+");
            products.Add("IA", "XPress DR+ Wireless");
            products.Add("WA", "WiPort IAP");
            products.Add("GA", "WiPortG");
            products.Add("XA", "XPort IAP");

            products.Add("1Z", "Kaba Benzing");
            products.Add("L1", "LifeScan");
            products.Add("L2", "LifeScan");
            products.Add("N0", "Mitsubishi Projector");
            products.Add("N1", "Mitsubishi Projector");

            products.Add("A1", "XPort AR");
            products.Add("A2", "EDS4100");
            products.Add("A3", "EDS32PR");
            products.Add("A4", "EDS16PR");
            products.Add("A5", "XPress I/O");
            products.Add("A6", "Evolution SDK");

            //Secure Console Server
            products.Add("SC", "SecureLinx Console Manager");
            // Incoming Session Concentrator
            products.Add("S1", "SLC1");
            products.Add("S2", "SLC2");
            products.Add("S3", "SLC4");
            products.Add("S4", "SLC8");
            products.Add("S5", "SLC16");
            products.Add("S6", "SLC32");
            products.Add("S7", "SLC48");
            // Outgoing Console Master 
            products.Add("M1", "SLM");
            products.Add("M2", "SLM");
            // Blade
            products.Add("B1", "SLB0884");
            products.Add("B2", "SLB1684");
            // Spider
            products.Add("K1", "Spider"); 
        }

        /// <summary>
        /// The Hashtable indexer returns null for a missing key rather than throwing, and
        /// QueryDevices relies on that to label unknown IDs; a null key throws
        /// ArgumentNullException.
        /// </summary>
        public string getProductType(string key)
        {
            return (string)products[key];
        }
    }
    #endregion

    #region Search
    //============================================================================
    //  Search Tools
    //============================================================================
    public sealed class Search
    {
        /// <summary>
        /// Static and unnamed, so it serializes every search within this process; only one
        /// discovery socket is open at a time.
        /// </summary>
        static Mutex m_QueryDevicesMutex = new Mutex();

        /// <summary>
        /// Only static members are used, so the type cannot be instantiated.
        /// </summary>
        private Search()
        {
            // does nothing
        }

        /// <summary>
        /// The address that broadcasts go to: LORMERIO_BROADCAST_ADDRESS where it is set,
        /// otherwise IPAddress.Broadcast.
        /// </summary>
        internal static IPAddress BroadcastAddress()
        {
            // Read on every call, so a change to the variable takes effect on the next search or
            // set; text that is not an address makes Parse throw FormatException, which reaches
            // the caller.
            string setting = Environment.GetEnvironmentVariable("LORMERIO_BROADCAST_ADDRESS");
            return setting == null ? IPAddress.Broadcast : IPAddress.Parse(setting);
        }

        /// <summary>
        /// A null target means the query is broadcast and replies from any address are accepted.
        /// The timeout is an idle gap that restarts after each reply, so a busy network can stretch
        /// the search beyond it.
        /// </summary>
        public static DeviceInfoCollection FindDevices(int timeoutMilli, Products products)
        {
            return QueryDevices(null, timeoutMilli,products);
        }

        /// <summary>
        /// With a non-null ipaddr the query goes only to that address and replies from other
        /// senders are dropped; the result is empty when nothing answers in time.
        /// </summary>
        private static DeviceInfoCollection QueryDevices(IPAddress ipaddr, int timeoutMilli, Products products)
        {
            DeviceInfoCollection retval = new DeviceInfoCollection();

            // WaitOne without a timeout blocks until the mutex is free. Poll works in
            // microseconds, hence the factor of 1000 below (500 ms becomes 500000 µs), so
            // timeoutMilli must stay at or below 2147483 to fit in an int.
            if (m_QueryDevicesMutex.WaitOne())
            {
                // Calculate timeout for select()
                int localTimeout = timeoutMilli * 1000;

                // Create the Socket for sending data
                Socket s = new Socket(AddressFamily.InterNetwork,
                    SocketType.Dgram, ProtocolType.Udp);

                // Everything after socket creation runs inside this try, so the finally block
                // closes the socket and releases the mutex on every exit path, including
                // exceptions.
                try
                {
                    // The whole request is these 4 bytes: three zeros, then the command byte at
                    // offset 3.
                    byte[] baVersionBuffer = new byte[4];

                    // First, determine the version of the device
                    baVersionBuffer[0] = 0x00;
                    baVersionBuffer[1] = 0x00;
                    baVersionBuffer[2] = 0x00;

                    if (s == null)
                    {
                        throw new SocketCreateException();
                    }

                    IPAddress broadcast;

                    // A directed address replaces the broadcast target, so one routine serves both
                    // discovery and a single-device query.
                    if (ipaddr != null)
                        broadcast = ipaddr;
                    else
                        broadcast = Search.BroadcastAddress();

                    if (broadcast == null)
                    {
                        throw new NoValidIpAddressException();
                    }

                    // bind a remote endpoint on any port
                    // the device will respond on that port
                    EndPoint remote_endpoint =
                        new IPEndPoint(broadcast, (int)EvletixService.Port);

                    // Broadcast packets
                    s.SetSocketOption(SocketOptionLevel.Socket,
                        SocketOptionName.Broadcast, 1);

                    // The Broadcast option set just above is what lets SendTo reach a broadcast
                    // address. The first SendTo on this unbound socket binds it to an ephemeral
                    // local port, and Poll and ReceiveFrom later read the replies arriving there.
                    try
                    {
                        // Replies carry their own command byte at the same offset 3, which is what
                        // the switch below inspects.
                        baVersionBuffer[3] = (byte)EvletixCommand.QueryConfig;

                        // Send request to containing subnet broadcast address,
                        // where "containing subnet" is the assumed
                        // subnet from the standpoint of the device using
                        // addressing rules in RFC 922 (currently obsolete) 
                        s.SendTo(baVersionBuffer, remote_endpoint);
                    }
                    catch (SocketException sex)
                    {
                        // A SocketException goes on to the outer handler; any other exception from
                        // the send is discarded and the receive loop still runs.
                        throw sex;
                    }
                    catch
                    {
                    }

                    // passes is 1, so this loop runs a single pass; the break further down ends it
                    // early for a directed query.
                    for (int passes = 1, pass = 0; pass < passes; pass++)
                    {
                        try
                        {
                            // Poll returns true when a datagram is waiting within localTimeout µs,
                            // so the loop ends at the first quiet interval of that length.
                            while (s.Poll(localTimeout, SelectMode.SelectRead))
                            {
                                // Create data buffer
                                byte[] baBuf = new byte[8192];

                                // Identify packets coming from any IP address and port number
                                IPEndPoint local = new IPEndPoint(IPAddress.Any, 0);

                                // ReceiveFrom overwrites endp with the sender's address and port;
                                // the IPAddress.Any seed only fixes the address family.
                                EndPoint endp = local;

                                // Receive data.
                                int bytesRead = s.ReceiveFrom(baBuf, ref endp);

                                // Anything shorter than 4 bytes has no command byte and is
                                // skipped. The buffer is fresh and zero-filled for each datagram,
                                // so an answer shorter than 30 bytes yields zeros for the fields
                                // it lacks rather than an exception.
                                if (bytesRead >= 4)
                                {
                                    // The device's IP is taken from the packet's source address,
                                    // not from the payload.
                                    IPAddress internalIp = ((IPEndPoint)endp).Address;

                                    // Packets from other IP and port numbers ignored
                                    if (ipaddr == null || internalIp.Equals(ipaddr))
                                    {
                                        // The entry is found or added before the command byte is
                                        // checked, so a reply with any other command still appears
                                        // in the result with only its IP set.
                                        DeviceInfo di = NewDeviceInfo(retval, internalIp);

                                        // Only a config answer (0xF7) fills ID, product type and
                                        // MAC; other commands leave the entry as created.
                                        switch (baBuf[3])
                                        {
                                            case (byte)EvletixCommand.AnswerConig:
                                                {
                                                    // Two ASCII characters at offsets 8–9; bytes 0x58
                                                    // 0x31 give "X1", which the table maps to
                                                    // "XPort-01".
                                                    di.ID = System.Text.Encoding.ASCII.GetString(baBuf, 8, 2);
                                                    di.ProductType = products.getProductType(di.ID);

                                                    // An ID missing from the table, say "ZZ", is shown
                                                    // as "ZZ (Unknown)".
                                                    if (di.ProductType == null)
                                                    {
                                                        di.ProductType = di.ID + " (Unknown)";
                                                    }

                                                    // The six MAC bytes come from offsets 24–29 in
                                                    // order, copied into a new array that the DeviceInfo
                                                    // then holds. A second answer from the same IP
                                                    // overwrites ID, type and MAC on the existing entry.
                                                    byte[] baMac = new byte[6];
                                                    baMac[0] = baBuf[24];
                                                    baMac[1] = baBuf[25];
                                                    baMac[2] = baBuf[26];
                                                    baMac[3] = baBuf[27];
                                                    baMac[4] = baBuf[28];
                                                    baMac[5] = baBuf[29];
                                                    di.MacAddress = baMac;
                                                }
                                                break;
                                        }
                                    }
                                }
                            }
                        }
                        catch (SocketException sex)
                        {
                            throw sex;
                        }
                        catch
                        {
                        }

                        // A directed query has its one answer after a pass, so it stops here.
                        if (ipaddr != null)
                        {
                            // Done, no need to query with quick variants
                            break;
                        }
                    }
                }
                catch (SocketException sex)
                {
                    // Ignore
                    if (sex.SocketErrorCode != SocketError.ConnectionReset)
                    {
                        // Only ConnectionReset is swallowed, in which case the devices gathered so
                        // far are returned; every other socket error propagates after the finally
                        // block runs.
                        throw sex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // The socket is closed before the mutex is released, so the next search opens
                    // its socket only after this one is gone.
                    s.Close();
                    m_QueryDevicesMutex.ReleaseMutex();
                }
            }
            // Empty when no config answer arrived before the first quiet interval.
            return retval;
        }

        // New DeviceInfo
        private static DeviceInfo NewDeviceInfo(DeviceInfoCollection dic, IPAddress ipAddr)
        {
            // Looks up the entry by IP and adds one if missing, so several replies from one device
            // merge into a single DeviceInfo; the scan is linear in the number of devices found.
            DeviceInfo di;

            foreach (DeviceInfo d in dic)
            {
                // Compares the numeric IPv4 values, so two distinct IPAddress objects for the same
                // address match.
                if (d.IpAddress.Address == ipAddr.Address)
                {
                    return d;
                }
            }

            di = new DeviceInfo();
            di.IpAddress = ipAddr;
            dic.Add(di);
            return di;
        }
        /// <summary>
        /// Get DeviceInfo from collection using MAC address string
        /// </summary>
        /// <param name="dic">DeviceInfoCollection to search in</param>
        /// <param name="macAddress">MAC address in dashed or dotted string formatto look for</param>
        /// <returns>DeviceInfo object matching MAC string argument, otherwise null</returns>
        public static DeviceInfo GetDeviceInfo(DeviceInfoCollection dic, string macAddress)
        {
            // Exact, case-sensitive string comparison with MacAddressString, so the argument must
            // use uppercase hex and the entry's current separator: "0A:1B:2C:3D:4E:5F" matches the
            // default ':', while a dashed form matches only entries whose MacSeparator is '-'.
            foreach (DeviceInfo di in dic)
            {
                if (di.MacAddressString.Equals(macAddress))
                {
                    return di;
                }
            }
            // Returned when no entry matches, which includes an empty collection.
            return null;
        }

        private static byte[] IPString2Bytes(string dottedIP)
        {
            int i;
            string[] addrbytes;
            byte[] bytes = new byte[4];

            if (dottedIP != "")
            {
                addrbytes = dottedIP.Split(new Char[] { '.' });
                for (i = (addrbytes.Length - 1); i >= 0; i--)
                {
                    bytes[i] = System.Byte.Parse(addrbytes[i]);
                }
            }
            return bytes;
        }

        private static IPAddress GetDefaultSubnetMask(IPAddress ipAddress)
        {
            byte[] bytes = IPString2Bytes(ipAddress.ToString());

            if ((bytes[0] & 0xC0) == 0xC0)
            {
                return (IPAddress.Parse("255.255.255.0"));
            }

            if ((bytes[0] & 0x80) == 0x80)
            {
                return (IPAddress.Parse("255.255.0.0"));
            }

            return (IPAddress.Parse("255.0.0.0"));
        }
    }
    #endregion

    #region Network
    /// <summary>
    /// Static operations that query or set the IP, mask and gateway of a single device identified
    /// by its MAC.
    /// </summary>
    public class Network
    {
        /// <summary>
        /// Shared by SetConfig and GetConfig, so only one config exchange runs at a time; it is
        /// separate from the search mutex.
        /// </summary>
        private static Mutex m_ConfigMutex = new Mutex();

        /// <summary>
        /// 8 header bytes plus a 14-byte body: 2 MAC bytes plus three 4-byte addresses (IP, mask,
        /// gateway) give 14, for 22 in total.
        /// </summary>
        private const int NetworkRecordLength = 22;
        private const int NetworkRecordHeaderLength = 8;
        private const int NetworkRecordBodyLength = 14;

        private Network()
        {
            // does nothing
        }

        //-------------------------------------
        // Toolbox functions to be imported...
        //-------------------------------------

        private static byte[] IPString2Bytes(string dottedIP)
        {
            // Fed from DeviceInfo's string properties, which come from IPAddress.ToString, so IPv4
            // values arrive as four decimal parts.
            int i;
            string[] addrbytes;
            byte[] bytes = new byte[4];

            if (dottedIP != "")
            {
                addrbytes = dottedIP.Split(new Char[] { '.' });
                for (i = (addrbytes.Length - 1); i >= 0; i--)
                {
                    bytes[i] = System.Byte.Parse(addrbytes[i]);
                }
            }
            return bytes;
        }

        private static string IPBytes2String(byte[] byteIP, int index, int len)
        {
            int i;
            string ips = "";
            for (i = index; i < index + len; i++)
            {
                int byteElement = byteIP[i];
                string el = byteElement.ToString();
                if (ips.Length > 0)
                    ips += ".";
                ips += el;
            }
            return ips;
        }

        /// <summary>
        /// Splits only on ':' and parses each part as hex: "0A:1B:2C:3D:4E:5F" gives
        /// {0x0A,0x1B,0x2C,0x3D,0x4E,0x5F}. With any other separator the whole string reaches
        /// Byte.Parse as one part and FormatException follows, so callers need MacSeparator to be
        /// ':'.
        /// </summary>
        private static byte[] MacString2Bytes(string dottedMac)
        {
            int i;
            string[] macaddrbytes;
            byte[] bytes = new byte[6];

            if (dottedMac != "")
            {
                macaddrbytes = dottedMac.Split(new Char[] { ':' });
                // A number may contain hex digits a,b,c,and e or A,B,C and D
                // on the device side they are pararse via a hex parser so supply the NumberStyle for
                // hex here, or listen to an Fx exception
                for (i = (macaddrbytes.Length - 1); i >= 0; i--)
                {
                    bytes[i] = System.Byte.Parse(macaddrbytes[i], System.Globalization.NumberStyles.HexNumber);
                }
            }
            return bytes;
        }

        //-------------------------------------
        // Set up command buffer
        //-------------------------------------
        private static void setCommand(byte[] buffer, byte command)
        {
            // Same layout as the search request: three zero bytes, then the command at offset 3.
            buffer[0] = 0x00;
            buffer[1] = 0x00;
            buffer[2] = 0x00;
            buffer[3] = command;
        }

        //-------------------------------------
        // Set Code Option
        //-------------------------------------
        private static void setCode(byte[] buffer)
        {
            // Offsets are relative to the header length, so with 8 these writes land at bytes 4
            // (0x80) and 5 (0x01).
            buffer[NetworkRecordHeaderLength - 4] =
                1 << 7; // 0x80
            buffer[NetworkRecordHeaderLength - 3] =
                1;
        }

        //-------------------------------------
        // Set Record Length
        //-------------------------------------
        private static void setRecordLength(byte[] buffer)
        {
            // Bytes 6 and 7 hold 0 and 14, the body length, high byte first.
            buffer[NetworkRecordHeaderLength - 2] = 0;
            buffer[NetworkRecordHeaderLength - 1] =
                NetworkRecordBodyLength;
        }

        //-------------------------------------
        // Set IP Address
        //-------------------------------------
        public static int SetConfig(DeviceInfo di)
        {
            // Sends one SetNetwork record and does not wait for a reply. It always goes to the
            // broadcast address, never to di.IpAddress, and the target is named in the payload
            // only by the last two MAC bytes at offsets 8–9. Returns the number of bytes sent: 22,
            // or 0 when the send failed with a non-socket exception or a ConnectionReset.
            int bytesSent = 0;

            if (m_ConfigMutex.WaitOne())
            {
                // Create the Socket for sending data
                Socket s = new Socket(AddressFamily.InterNetwork,
                    SocketType.Dgram, ProtocolType.Udp);

                try
                {
                    if (s == null)
                    {
                        throw new SocketCreateException();
                    }

                    IPAddress broadcast;

                    broadcast = Search.BroadcastAddress();

                    if (broadcast == null)
                    {
                        throw new NoValidIpAddressException();
                    }

                    // bind a remote endpoint on any port
                    // the device will respond on that port
                    EndPoint remote_endpoint =
                        new IPEndPoint(broadcast, (int)EvletixService.Port);

                    // Broadcast packets
                    s.SetSocketOption(SocketOptionLevel.Socket,
                        SocketOptionName.Broadcast, 1);

                    // Create data buffer
                    byte[] baBuf = new byte[NetworkRecordLength];

                    byte[] baMac = new byte[6];

                    // Set up the command buffer
                    setCommand(baBuf, (byte)EvletixCommand.SetNetwork);
                    setCode(baBuf);
                    setRecordLength(baBuf);

                    // Needs a ':' separated MAC string; only bytes 4 and 5 are sent, so "…:4E:5F"
                    // puts 0x4E at offset 8 and 0x5F at offset 9.
                    baMac = MacString2Bytes(di.MacAddressString);
                    baBuf[8] = baMac[4];
                    baBuf[9] = baMac[5];

                    // Setup options for set IP
                    byte[] ipAddr;
                    ipAddr = IPString2Bytes(di.IpAddressString);
                    // Copy the device IP address into the buffer
                    Array.Copy(ipAddr, 0, baBuf, 10, 4);

                    byte[] snAddr;
                    snAddr = IPString2Bytes(di.SubnetMaskString);
                    Array.Copy(snAddr, 0, baBuf, 14, 4);

                    byte[] routeAddr;
                    routeAddr = IPString2Bytes(di.DefaultGatewayString);
                    Array.Copy(routeAddr, 0, baBuf, 18, 4);

                    try
                    {
                        // Send request to containing subnet broadcast address,
                        // where "containing subnet" is the assumed
                        // subnet from the standpoint of the device using
                        // addressing rules in RFC 922 (currently obsolete) 
                        bytesSent = s.SendTo(baBuf, remote_endpoint);
                        // Writes to the console on every send.
                        Console.WriteLine("Bytes to sent = " + bytesSent);
                    }
                    catch (SocketException sex)
                    {
                        throw sex;
                    }
                    catch
                    {
                    }
                }
                catch (SocketException sex)
                {
                    // Ignore
                    if (sex.SocketErrorCode != SocketError.ConnectionReset)
                    {
                        // ConnectionReset yields a return of 0 rather than an exception; other
                        // socket errors propagate after cleanup.
                        throw sex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    // Closed before the mutex is released, as in the search.
                    s.Close();
                    m_ConfigMutex.ReleaseMutex();
                }
            }

            // The value is 0 whenever the send did not complete.
            return bytesSent;
        }


        //-------------------------------------
        // Get Configuration From Evletix Device
        //-------------------------------------
        public static int GetConfig(DeviceInfo di, int timeoutMilli)
        {
            int bytesSent = 0;

            if (m_ConfigMutex.WaitOne())
            {
                // Calculate timeout for select()
                int localTimeout = timeoutMilli * 1000;

                // Create the Socket for sending data
                Socket s = new Socket(AddressFamily.InterNetwork,
                    SocketType.Dgram, ProtocolType.Udp);

                try
                {
                    if (s == null)
                    {
                        throw new SocketCreateException();
                    }

                    IPAddress broadcast;

                    // A known address is queried directly; otherwise the configured broadcast
                    // address is used.
                    if (di.IpAddress != null)
                        broadcast = di.IpAddress;
                    else
                        broadcast = Search.BroadcastAddress();

                    if (broadcast == null)
                    {
                        throw new NoValidIpAddressException();
                    }

                    // bind a remote endpoint on any port
                    // the device will respond on that port
                    EndPoint remote_endpoint =
                        new IPEndPoint(broadcast, (int)EvletixService.Port);

                    // Create data buffer
                    byte[] baBuf = new byte[NetworkRecordLength];

                    byte[] baMac = new byte[6];

                    // Set up the command buffer
                    setCommand(baBuf, (byte)EvletixCommand.QueryNetwork);
                    setCode(baBuf);
                    setRecordLength(baBuf);

                    // The same two MAC bytes as SetConfig go to offsets 8–9 so the device can tell
                    // which unit is meant; the address fields stay zero in a query.
                    baMac = MacString2Bytes(di.MacAddressString);
                    baBuf[8] = baMac[4];
                    baBuf[9] = baMac[5];

                    try
                    {
                        // Send request to containing subnet broadcast address,
                        // where "containing subnet" is the assumed
                        // subnet from the standpoint of the device using
                        // addressing rules in RFC 922 (currently obsolete) 
                        bytesSent = s.SendTo(baBuf, remote_endpoint);
                        Console.WriteLine("Bytes to sent = " + bytesSent);
                    }
                    catch (SocketException sex)
                    {
                        throw sex;
                    }
                    catch
                    {
                    }

                    // Reset so the method returns the size of the last datagram received, or 0
                    // when nothing arrived; the send count is dropped.
                    bytesSent = 0;
                    for (int passes = 1, pass = 0; pass < passes; pass++)
                    {
                        try
                        {
                            // Same idle-timeout loop as in the search: each datagram restarts the
                            // wait.
                            while (s.Poll(localTimeout, SelectMode.SelectRead))
                            {
                                // A fresh zeroed buffer of exactly one network record per
                                // datagram, so a short answer decodes its missing fields as zeros.
                                baBuf = new byte[NetworkRecordLength];

                                // Identify packets coming from any IP address and port number
                                IPEndPoint local = new IPEndPoint(IPAddress.Any, 0);

                                EndPoint endp = local;

                                // Receive data.
                                bytesSent = s.ReceiveFrom(baBuf, ref endp);

                                if (bytesSent >= 4)
                                {
                                    // Replies are not filtered by sender, so when several devices
                                    // answer, the last AnswerNetwork processed decides di's
                                    // values.
                                    switch (baBuf[3])
                                    {
                                        case (byte)EvletixCommand.AnswerNetwork:
                                            {
                                                // Get the IP Address		
                                                di.IpAddress =
                                                    IPAddress.Parse(IPBytes2String(baBuf, 10, 4));

                                                // Get Subnet mask
                                                di.SubnetMask =
                                                    IPAddress.Parse(IPBytes2String(baBuf, 14, 4));

                                                // Get Default Gateway
                                                di.DefaultGateway =
                                                    IPAddress.Parse(IPBytes2String(baBuf, 18, 4));

                                            }
                                            break;
                                    }
                                }
                            }
                        }
                        catch (SocketException sex)
                        {
                            throw sex;
                        }
                        catch (Exception ex)
                        {
                            // A non-socket exception is printed and ends the receive loop; values
                            // already stored in di stay.
                            Console.WriteLine(String.Format("  In Evletix Loop: Exception {0}", ex));
                        }

                        if (di.IpAddress != null)
                        {
                            // Done, no need to query with quick variants
                            break;
                        }
                    }
                }
                catch (SocketException sex)
                {
                    // Ignore
                    if (sex.SocketErrorCode != SocketError.ConnectionReset)
                    {
                        throw sex;
                    }
                }
                catch (Exception ex)
                {
                    throw ex;
                }
                finally
                {
                    s.Close();
                    m_ConfigMutex.ReleaseMutex();
                }
            }
            return bytesSent;
        }
    }
    #endregion

    #region DeviceInfo
    // ============================================================================
    //  Device Info
    // ============================================================================

    public class DeviceInfo
    {
        /// <summary>
        /// Holds one device's identity and IP settings: QueryDevices fills ID, type, MAC and IP,
        /// GetConfig fills the addresses, and SetConfig reads them back through the string
        /// properties.
        /// </summary>
        private string m_id;
        private string m_productType;

        private IPAddress m_ipAddr;
        private IPAddress m_subnetMask;
        private IPAddress m_defaultGateway;

        private byte[] m_macAddr;
        private char m_macSep;

        public DeviceInfo()
        {
            m_id = "";
            m_productType = "";
            m_ipAddr = new IPAddress(0);
            m_subnetMask = new IPAddress(0);
            m_defaultGateway = new IPAddress(0);
            m_macAddr = new byte[6];
            m_macSep = ':';
        }

        public string ID
        {
            get
            {
                return m_id;
            }
            set
            {
                m_id = value;
            }
        }

        public string ProductType
        {
            get
            {

                return m_productType;
            }
            set
            {
                m_productType = value;
            }
        }

        public IPAddress IpAddress
        {
            get
            {
                return m_ipAddr;
            }
            set
            {
                m_ipAddr = value;
            }
        }

        /// <summary>
        /// The setter throws FormatException for text that is not an address and
        /// ArgumentNullException for null.
        /// </summary>
        public string IpAddressString
        {
            get
            {
                return m_ipAddr.ToString();
            }
            set
            {
                m_ipAddr = IPAddress.Parse(value);
            }
        }


        public byte[] IpAddressArray
        {
            get
            {
                byte[] bytes4 = new byte[4];
                long partValue = m_ipAddr.Address;

                // Big endian
                bytes4[0] = (byte)(partValue >> 24);
                bytes4[1] = (byte)(partValue >> 16);
                bytes4[2] = (byte)(partValue >> 8);
                bytes4[3] = (byte)(partValue);
                return bytes4;
            }
        }

        public IPAddress SubnetMask
        {
            get
            {
                return m_subnetMask;
            }
            set
            {
                m_subnetMask = value;
            }
        }

        public string SubnetMaskString
        {
            get
            {
                return m_subnetMask.ToString();
            }
            set
            {
                m_subnetMask = IPAddress.Parse(value);
            }
        }

        public byte[] SubnetMaskArray
        {
            get
            {
                byte[] bytes4 = new byte[4];
                long partValue = m_subnetMask.Address;

                // Big endian
                bytes4[0] = (byte)(partValue >> 24);
                bytes4[1] = (byte)(partValue >> 16);
                bytes4[2] = (byte)(partValue >> 8);
                bytes4[3] = (byte)(partValue);
                return bytes4;
            }
        }

        public IPAddress DefaultGateway
        {
            get
            {
                return m_defaultGateway;
            }
            set
            {
                m_defaultGateway = value;
            }
        }

        public string DefaultGatewayString
        {
            get
            {
                return m_defaultGateway.ToString();
            }
            set
            {
                m_defaultGateway = IPAddress.Parse(value);
            }
        }

        public byte[] DefaultGatewayArray
        {
            get
            {
                byte[] bytes4 = new byte[4];
                long partValue = m_defaultGateway.Address;

                // Big endian
                bytes4[0] = (byte)(partValue >> 24);
                bytes4[1] = (byte)(partValue >> 16);
                bytes4[2] = (byte)(partValue >> 8);
                bytes4[3] = (byte)(partValue);
                return bytes4;
            }
        }

        /// <summary>
        /// Hands out and keeps the array reference itself, so changing its bytes changes this
        /// device's MAC. An array shorter than 6 makes MacAddressString throw
        /// IndexOutOfRangeException.
        /// </summary>
        public byte[] MacAddress
        {
            get
            {
                return m_macAddr;
            }
            set
            {
                m_macAddr = value;
            }
        }

        /// <summary>
        /// Affects only MacAddressString; GetDeviceInfo compares against the current separator, and
        /// SetConfig or GetConfig throw unless it is ':'.
        /// </summary>
        public char MacSeparator
        {
            get
            {
                return m_macSep;
            }
            set
            {
                m_macSep = value;
            }
        }

        public string MacAddressString
        {
            get
            {

                // Two uppercase hex digits per byte with the separator between them:
                // {0x0A,0x1B,0x2C,0x3D,0x4E,0x5F} with ':' gives "0A:1B:2C:3D:4E:5F".
                return String.Format("{0:X2}{1}{2:X2}{3}{4:X2}{5}{6:X2}{7}{8:X2}{9}{10:X2}",
                    m_macAddr[0],
                    m_macSep,
                    m_macAddr[1],
                    m_macSep,
                    m_macAddr[2],
                    m_macSep,
                    m_macAddr[3],
                    m_macSep,
                    m_macAddr[4],
                    m_macSep,
                    m_macAddr[5]);
            }
        }

        public override string ToString()
        {
            return String.Format("'{0}' '{1}' {2} {3} {4} {5}",
                m_id,
                m_productType,
                MacAddressString,
                IpAddressString,
                SubnetMaskString,
                DefaultGatewayString
                );
        }
    }
    #endregion

    #region Exceptions

    /// <summary>
    /// The message is fixed text whatever the exception was built with; it is thrown when the
    /// socket reference is null after creation.
    /// </summary>
    public class SocketCreateException : System.Exception
    {
        public override string Message
        {
            get
            {
                return ("Unable to create a socket");
            }
        }
    }

    /// <summary>
    /// Thrown when the resolved target address is null, before anything is sent.
    /// </summary>
    public class NoValidIpAddressException : System.Exception
    {
        public override string Message
        {
            get
            {
                return ("No Valid IP Address");
            }
        }
    }

    #endregion


    #region DeviceInfoCollection
    // ============================================================================
    //  DeviceInfoCollection
    // ============================================================================

    public class DeviceInfoCollection : System.Collections.CollectionBase
    {
        /// <summary>
        /// Read-only typed indexer over the CollectionBase list; an index outside 0..Count-1 throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public DeviceInfo this[int index]
        {
            get
            {
                return((DeviceInfo)InnerList[index]);
            }
        }

        /// <summary>
        /// Returns the new index. Writing InnerList directly skips CollectionBase's OnInsert hooks;
        /// duplicate IPs are kept out by NewDeviceInfo, not here.
        /// </summary>
        public int Add(DeviceInfo deviceInfo)
        {
            return InnerList.Add(deviceInfo);
        }

        public void Insert(int ndx, DeviceInfo deviceInfo)
        {
            InnerList.Insert(ndx, deviceInfo);
        }

        /// <summary>
        /// DeviceInfo does not override Equals, so this removes the same instance only; an instance
        /// not in the list is ignored.
        /// </summary>
        public void Remove(DeviceInfo deviceInfo)
        {
            InnerList.Remove(deviceInfo);
        }
    }

    #endregion

    #region Enums

    //============================================================================
    //  Enums
    //============================================================================

    //----------------------------------------------------------------------------
    //  EvletixCommand
    //
    public enum EvletixCommand : byte
    {
        /// <summary>
        /// Written to offset 3 of each request; an answer uses the request's value plus one (0xF6
        /// to 0xF7, 0x12 to 0x13). SetNetwork is sent without waiting for any answer.
        /// </summary>
        QueryConfig = 0xF6,
        AnswerConig = 0xF7,
        SetIPAddress = 0xFC,
        QueryNetwork = 0x12, // query IP address
        AnswerNetwork = 0x13,
        SetNetwork = 0x14	// Set IP Address
    }


    public enum EvletixService
    {
        /// <summary>
        /// Every request goes to this device-side UDP port; replies come back to the ephemeral
        /// local port the first SendTo bound.
        /// </summary>
        Port					= 30718,
    }

    public enum EvletixStatus
    {
        OK						= 0,
        InvalidArgument			= -1,
        UnknownException		= -2,
        InsufficientResources	= -3,
        NoAdaptersFound			= -4,
        NoDevicesFound			= -5,
        NoDriverFound			= -6,
        PortNotFound			= -7,
        PortKeyNotFound			= -8,
        NoDeviceParametersFound = 9,
        PortNameNotFound		= -10,
        ExtPortInfoNotFound		= -11,
        RegistrySaveError		= -12,
        DriverOpenFailed		= -13,
        DriverCommFailed		= -14,
        DriverCloseFailed		= -15,
        NoEventLog				= -16,
        BufferTooSmall			= -17,
    }
    #endregion
}
