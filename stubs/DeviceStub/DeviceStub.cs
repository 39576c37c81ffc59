// Stand-in for the device servers, which these machines lack. It plays devices on loopback
// addresses and answers the UDP records that Lormerio.Device builds, on port 30718:
// QueryConfig (0xF6), QueryNetwork (0x12) and SetNetwork (0x14). Every answer is made from the
// device's current state.
//
// Usage: mono DeviceStub.exe IP,CODE,MAC,MASK,GATEWAY [...]
//   e.g. mono DeviceStub.exe 127.0.0.2,3Q,00:20:4A:12:34:56,255.0.0.0,127.0.0.1
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace DeviceStub
{
    public class DeviceStub : IDisposable
    {
        const int Port = 30718;

        class Device
        {
            public IPAddress Ip, Mask, Gateway;
            public string Code;
            public byte[] Mac;
            public Socket Socket;
        }

        readonly List<Device> devices = new List<Device>();
        readonly Socket broadcastSocket;

        /// <summary>
        /// Starts one device for each "IP,CODE,MAC,MASK,GATEWAY" and one socket for broadcasts.
        /// </summary>
        public DeviceStub(IPAddress broadcast, params string[] specs)
        {
            foreach (string spec in specs)
            {
                string[] parts = spec.Split(',');
                Device d = new Device();
                d.Ip = IPAddress.Parse(parts[0]);
                d.Code = parts[1];
                d.Mac = Array.ConvertAll(parts[2].Split(':'), b => Byte.Parse(b, NumberStyles.HexNumber));
                d.Mask = IPAddress.Parse(parts[3]);
                d.Gateway = IPAddress.Parse(parts[4]);
                devices.Add(d);
                Listen(d);
            }
            broadcastSocket = Open(broadcast, null);
        }

        void Listen(Device d)
        {
            try
            {
                d.Socket = Open(d.Ip, d);
            }
            catch (SocketException e)
            {
                // An address off this machine cannot be bound: the device stays silent.
                d.Socket = null;
                Console.WriteLine("{0} cannot answer at {1}: {2}", d.Code, d.Ip, e.Message);
            }
        }

        Socket Open(IPAddress address, Device device)
        {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(address, Port));
            Thread t = new Thread(() => Receive(s, device));
            t.IsBackground = true;
            t.Start();
            return s;
        }

        void Receive(Socket s, Device device)
        {
            byte[] buf = new byte[8192];
            try
            {
                while (true)
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    int n = s.ReceiveFrom(buf, ref from);
                    if (n >= 4)
                    {
                        lock (devices)
                        {
                            Answer(buf, n, from, device);
                        }
                    }
                }
            }
            catch (SocketException) { }      // closed
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// A record sent to a device's own address reaches that device; a broadcast reaches all.
        /// </summary>
        void Answer(byte[] buf, int n, EndPoint from, Device to)
        {
            foreach (Device d in to != null ? new List<Device> { to } : devices)
            {
                if (d.Socket == null)
                    continue;
                bool forMe = n >= 10 && buf[8] == d.Mac[4] && buf[9] == d.Mac[5];
                if (buf[3] == 0xF6)
                {
                    byte[] reply = new byte[30];
                    reply[3] = 0xF7;
                    Encoding.ASCII.GetBytes(d.Code, 0, 2, reply, 8);
                    Array.Copy(d.Mac, 0, reply, 24, 6);
                    d.Socket.SendTo(reply, from);
                }
                else if (buf[3] == 0x12 && forMe)
                {
                    byte[] reply = new byte[22];
                    reply[3] = 0x13;
                    Array.Copy(d.Ip.GetAddressBytes(), 0, reply, 10, 4);
                    Array.Copy(d.Mask.GetAddressBytes(), 0, reply, 14, 4);
                    Array.Copy(d.Gateway.GetAddressBytes(), 0, reply, 18, 4);
                    d.Socket.SendTo(reply, from);
                }
                else if (buf[3] == 0x14 && forMe && n >= 22)
                {
                    d.Ip = new IPAddress(new byte[] { buf[10], buf[11], buf[12], buf[13] });
                    d.Mask = new IPAddress(new byte[] { buf[14], buf[15], buf[16], buf[17] });
                    d.Gateway = new IPAddress(new byte[] { buf[18], buf[19], buf[20], buf[21] });
                    d.Socket.Close();
                    Listen(d);
                    Console.WriteLine("{0} now answers at {1}", d.Code, d.Ip);
                }
            }
        }

        public void Dispose()
        {
            lock (devices)
            {
                broadcastSocket.Close();
                foreach (Device d in devices)
                    if (d.Socket != null)
                        d.Socket.Close();
            }
        }

        static void Main(string[] args)
        {
            using (new DeviceStub(IPAddress.Parse("127.255.255.255"), args))
            {
                Console.WriteLine("{0} devices answer on port {1}", args.Length, Port);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
