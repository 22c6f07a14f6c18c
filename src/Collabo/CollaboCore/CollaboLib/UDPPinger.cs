/*
 * Makes this core discoverable on the local network. Start binds a UDP socket to the fixed Port
 * with address reuse and broadcast enabled, then starts a thread that answers each datagram whose
 * ASCII text equals the ping constant. The answer is the text "ip:tcpPort", broadcast on every
 * local IPv4 interface in the sender's subnet; BroadcastAddresses sends the same text on all
 * interfaces without being asked. The interface list is built once in the constructor. Stop
 * disposes the socket, which makes the blocked Receive throw so the thread can be joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Collabo
{
    //Finds TCP cores and sends them to ports searching for ours
    //Only running when we are currently a core
    public class UDPPinger
    {
        //Well-known port
        public const int Port = 22029;

        /// <summary>
        /// A datagram must match this text exactly, with no extra bytes, to get a reply.
        /// </summary>
        public const string talsalioCollaboPing = "talsalioCollaboPing";
        private Thread m_receiveThread = null;
        private UdpClient m_udpClient = null;
        /// <summary>
        /// Up, non-loopback IPv4 interfaces as seen at construction; interfaces that change later
        /// are not picked up.
        /// </summary>
        private readonly List<NiAddress> m_niList = null;
        private readonly int m_tcpPort;

        private void ReceiveThread()
        {
            while (true)
            {
                // Receive fills ep with the sender's address.
                IPEndPoint ep = new IPEndPoint(IPAddress.Any, Port);
                try
                {
                    byte[] data = m_udpClient.Receive(ref ep);
                    try
                    {
                        string receivedText = Encoding.ASCII.GetString(data);
                        if (receivedText == talsalioCollaboPing)
                        {
                            SendReply(ep);
                        }
                    }
                    catch (Exception)
                    {
                        //Ignore network errors. It will throw exceptions when it can't allocate the buffer size,
                        //this happens when its not from another talsalioCollabo Core
                        continue;
                    }



                }
                catch (Exception)
                {
                    // Reached when Stop disposes the socket, which ends the thread.
                    break;
                }
            }
        }

        public void SendReply(IPEndPoint ep)
        {
            foreach (var ni in m_niList)
            {
                // Only interfaces on the sender's subnet answer, so the advertised IP is one the
                // sender can reach.
                if (ni.SameSubnet(ep.Address))
                {
                    string reply = ni.IP.ToString() + ":" + m_tcpPort.ToString();
                    //Send reply back to originator on all network interfaces
                    //When there are multiple cores on one computer, the behavior is machine-specific
                    Byte[] sendBytes = Encoding.ASCII.GetBytes(reply);
                            
                    try
                    {
                        // The reply goes to the subnet's broadcast address at Port rather than
                        // straight back to ep, so it reaches anyone listening on that port there.
                        m_udpClient.Send(sendBytes, sendBytes.Length, new IPEndPoint(ni.BroadcastAddress, Port));
                    }
                    catch (SocketException)
                    {
                        //Should be firewall "Permission denied"
                    }
                }
            }
        }


        public UDPPinger(int tcpPort)
        {
            m_tcpPort = tcpPort;

            m_niList = NetworkList();

        }

        public void Start()
        {
            IPEndPoint ep = new IPEndPoint(IPAddress.Any, Port);
            m_udpClient = new UdpClient();
            // ReuseAddress lets more than one socket bind Port on the same machine.
            m_udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            m_udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Broadcast, true);
            m_udpClient.Client.Bind(ep);
            m_receiveThread = new Thread(ReceiveThread);
            m_receiveThread.Name = "UDP receive thread";
            m_receiveThread.Start();
        }

        public void Stop()
        {
            if (m_udpClient != null)
            {
                m_udpClient.Dispose();
                m_udpClient = null;
            }
            // Join returns once Receive has thrown on the disposed socket.
            m_receiveThread.Join();
        }

        private static List<NiAddress> NetworkList()
        {
            List<NiAddress> niAddresses = new List<NiAddress>();

            NetworkInterface[] networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var x in networkInterfaces)
            {
                // Collabo is not likely to run over Loopback interfaces,
                // as it would require running two instances of a 3D program on the same machine
                // and syncing it via localhost
                if(x.NetworkInterfaceType == NetworkInterfaceType.Loopback || x.OperationalStatus == OperationalStatus.Down)
                {
                    continue;
                }

                UnicastIPAddressInformationCollection unicastAddresses = x.GetIPProperties().UnicastAddresses;
                foreach (var u in unicastAddresses)
                {
                    // Keeps IPv4 addresses other than 0.0.0.0.
                    if (u.Address.AddressFamily == AddressFamily.InterNetwork && !u.Address.Equals(new IPAddress(0)))
                    {
                        niAddresses.Add(new NiAddress(u.Address, u.IPv4Mask));
                    }
                }
            }

            return niAddresses;
        }

        public bool BroadcastAddresses()
        {
            // False before Start or after Stop.
            if (m_udpClient == null)
                return false;

            // Unlike SendReply, this announces every interface, with no subnet check.
            foreach (var ni in m_niList)
            {
                string reply = ni.IP.ToString() + ":" + m_tcpPort.ToString();
                //Send reply back to originator on all network interfaces
                //When there are multiple cores on one computer, the behavior is machine-specific
                Byte[] sendBytes = Encoding.ASCII.GetBytes(reply);

                try
                {
                    m_udpClient.Send(sendBytes, sendBytes.Length, new IPEndPoint(ni.BroadcastAddress, Port));
                }
                catch (SocketException)
                {
                    //Should be firewall "Permission denied"
                }
            }

            return true;
        }
    }

    public class NiAddress
    {
        public IPAddress IP { get; }
        public IPAddress Mask { get; }
        public IPAddress BroadcastAddress { get; }

        public NiAddress(IPAddress ip, IPAddress mask)
        {

            IP = ip;
            Mask = mask;
            // The broadcast address is the IP with all host bits set: with mask bytes
            // 255,255,255,0 and IP bytes a,b,c,d, it is a,b,c,255.
            byte[] ipAddressBytes = ip.GetAddressBytes();
            byte[] subnetMaskBytes = mask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
                throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] broadcastAddress = new byte[ipAddressBytes.Length];
            for (int i = 0; i < broadcastAddress.Length; i++)
            {
                broadcastAddress[i] = (byte)(ipAddressBytes[i] | (~subnetMaskBytes[i]));
            }
            BroadcastAddress = new IPAddress(broadcastAddress);
        }

        /// <summary>
        /// Clears the host bits: with the same mask, a,b,c,d gives a,b,c,0.
        /// </summary>
        public static IPAddress GetNetworkAddress(IPAddress address, IPAddress subnetMask)
        {
            byte[] ipAddressBytes = address.GetAddressBytes();
            byte[] subnetMaskBytes = subnetMask.GetAddressBytes();

            if (ipAddressBytes.Length != subnetMaskBytes.Length)
                throw new System.ArgumentException("Lengths of IP address and subnet mask do not match.");

            byte[] networkAddress = new byte[ipAddressBytes.Length];
            for (int i = 0; i < networkAddress.Length; i++)
            {
                networkAddress[i] = (byte)(ipAddressBytes[i] & (subnetMaskBytes[i]));
            }
            return new IPAddress(networkAddress);
        }

        /// <summary>
        /// Applies this interface's mask to both addresses, so a sender counts as local when its
        /// network part equals this interface's.
        /// </summary>
        public bool SameSubnet(IPAddress ip)
        {
            IPAddress network1 = GetNetworkAddress(IP, Mask);
            IPAddress network2 = GetNetworkAddress(ip, Mask);

            return network1.Equals(network2);
        }
    }
}
