/*
 * Speaks the wire protocol from the test side: a Peer opens a TCP connection and immediately sends
 * a ClientType packet carrying its type and name. Static helpers build packets with seeded random
 * bodies, pick free ports and poll conditions. The read methods set a receive timeout before each
 * read, so a stalled core fails a test instead of hanging it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] //Cores log to the one Console

namespace Collabo.Tests
{
    //A raw TCP client speaking the wire format, as a hook or viewer would
    public sealed class Peer : IDisposable
    {
        private readonly TcpClient m_tcp;

        public Peer(int port, ClientType type, string name, string address = "127.0.0.1")
        {
            // The socket's address family follows the parsed address, so the same class connects
            // over IPv4 or IPv6.
            m_tcp = new TcpClient(IPAddress.Parse(address).AddressFamily);
            m_tcp.Connect(IPAddress.Parse(address), port);
            byte[] packet = Packet(PacketType.ClientType, true, ClientTypePacket.Size);
            ClientTypePacket.SetClientType(packet, type);
            // Clears 32 bytes from offset 16, so the name written there is zero-padded instead of
            // followed by random bytes from Packet.
            Array.Clear(packet, 16, 32);
            Encoding.UTF8.GetBytes(name).CopyTo(packet, 16);
            Send(packet);
        }

        public static byte[] Packet(PacketType type, bool disposable, int payloadSize)
        {
            byte[] packet = new byte[PacketHeader.Size + payloadSize];
            // Seeding Random with the payload size makes packet bodies repeatable per size, and
            // the header setters then overwrite the fields the core reads.
            new Random(payloadSize).NextBytes(packet);
            PacketHeader.SetPacketType(packet, type);
            PacketHeader.SetDisposable(packet, disposable);
            PacketHeader.SetSourceID(packet, 7);
            PacketHeader.SetPayloadSize(packet, payloadSize);
            return packet;
        }

        public void Send(byte[] packet) => m_tcp.GetStream().Write(packet);

        //Reads exactly count bytes, or throws when they don't come in time
        public byte[] Receive(int count)
        {
            m_tcp.ReceiveTimeout = 5000;
            byte[] data = new byte[count];
            m_tcp.GetStream().ReadExactly(data);
            return data;
        }

        //True when nothing arrives within half a second
        public bool ReceivesNothing()
        {
            m_tcp.ReceiveTimeout = 500;
            try
            {
                // If the core closes the connection, ReadByte returns -1 and this returns false.
                // Only a timeout's IOException counts as nothing.
                m_tcp.GetStream().ReadByte();
                return false;
            }
            catch (IOException) { return true; }
        }

        //True when the core closes the connection
        public bool IsClosedByCore()
        {
            m_tcp.ReceiveTimeout = 5000;
            try { return m_tcp.GetStream().ReadByte() == -1; }
            catch (IOException ex) { return ex.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionReset }; }
        }

        public void Dispose() => m_tcp.Dispose();

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Binding to port 0 lets the OS pick a free port. The listener stops before returning,
            // so the port is free at that moment but not reserved.
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition)
        {
            // Polls up to 100 times at 50 ms, about five seconds, then asserts once more so that a
            // condition never met fails the test.
            for (int i = 0; i < 100 && !condition(); ++i)
                Thread.Sleep(50);
            Assert.True(condition());
        }
    }
}
