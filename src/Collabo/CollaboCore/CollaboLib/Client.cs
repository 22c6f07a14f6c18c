/*
 * Wraps one TCP connection. A dedicated thread reads whole packets into a reused buffer and hands
 * each one to Core.ReceivedPacket: first the 12-byte header, then as many payload bytes as the
 * header names. Write and WriteSync send relayed or cached packets to this peer. Each
 * non-disposable packet sent to or received from the peer bumps a per-client counter, which Core
 * compares with its global packet count to decide whether this client is live or still catching up
 * from disk. A client created with ClientType.Unknown reads its first packet in the constructor,
 * before the read thread starts, so its Type and Name are set when the constructor returns.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;

namespace Collabo
{
    public class Client
    {
        public string Name { get; set; }
        private readonly Core m_core;
        private readonly TcpClient m_tcpClient;
        private readonly NetworkStream m_stream;
        private readonly Thread m_readThread;
        /// <summary>
        /// One buffer of PacketHeader.MaxTotalSize bytes, reused for every packet; Count is how
        /// many bytes of the current packet have been read so far.
        /// </summary>
        private readonly PacketBuffer m_packetBuffer = new PacketBuffer();
        public NetStats m_netStatsSend = new NetStats(); 
        public NetStats m_netStatsReceive = new NetStats();
        /// <summary>
        /// Counts the non-disposable packets this peer already has, whether sent to it or received
        /// from it; Reset zeroes it when a new session starts.
        /// </summary>
        private long m_corePacketCount = 0;
        public bool Connected => m_tcpClient.Connected;
        public ClientType Type { get; set; }
        public void Reset()
        {
            Interlocked.Exchange(ref m_corePacketCount, 0);
        }

        public Client(Core core, TcpClient c, uint id, ClientType type = ClientType.Unknown)
        {
            m_core = core;
            ID = id;
            m_tcpClient = c;
            m_stream = m_tcpClient.GetStream();
            Type = type;
            // With a known type, such as Router from ConnectToRouter, no handshake packet is
            // awaited.
            if(type == ClientType.Unknown)
            {
                //Immediately read the ClientType packet which should tell us what this connection is for
                ReadStream();
            }

            m_readThread = new Thread(ReadThread);
            m_readThread.Name = "TCP read thread for client:" + id.ToString();
            m_readThread.Start();
        }

        ~Client() { Stop(); }
        /// <summary>
        /// Closing first makes the read thread's blocked Read fail or return 0, so ReadStream
        /// returns false and Join can finish.
        /// </summary>
        public void Stop()
        {
            CloseStreams();
            m_readThread?.Join();
        }

        public void CloseStreams()
        {
            if (m_stream.CanRead)
            {
                Console.WriteLine("Connection closed for client {0}.", ID);
                m_stream.Close();
            }

            m_tcpClient?.Close();
        }

        private bool ReadStream()
        {
            if(!Connected)
            {
                Console.WriteLine(string.Format("Client {0} has disconnected.", ID));
                return false;
            }
            try
            {
                //Fill packet buffer with at least 12 bytes of data
                int res;
                // Read may return fewer bytes than asked, so this loops until exactly
                // PacketHeader.Size bytes are in; asking only for the remainder never reads into
                // the payload.
                do
                {
                    res = m_stream.Read(m_packetBuffer.Data, m_packetBuffer.Count, PacketHeader.Size - m_packetBuffer.Count);
                    if (res == 0)
                    {
                        //This happens when Client disconnects/the socket closed normally
                        CloseStreams();
                        return false;
                    }
                    m_packetBuffer.Count += res;
                } while (m_packetBuffer.Count != PacketHeader.Size);

                //Read the payload and get the packet type
                int payloadSize = PacketHeader.GetPayloadSize(m_packetBuffer.Data);

                // The payload is read the same way: for a payload size of 100, the loop runs until
                // Count is 112.
                while (m_packetBuffer.Count != payloadSize + PacketHeader.Size)
                {
                    int resRead = m_stream.Read(m_packetBuffer.Data, m_packetBuffer.Count, payloadSize + PacketHeader.Size - m_packetBuffer.Count);
                    if (resRead == 0)
                    {
                        CloseStreams();
                        return false;
                    }
                    m_packetBuffer.Count += resRead;
                }

                // Runs synchronously on this thread, so Core must be done with Data before it
                // returns, because the next packet overwrites it.
                m_core.ReceivedPacket(m_packetBuffer.Data, m_packetBuffer.Count, this);
                m_packetBuffer.Count = 0; //Keep the buffer for the next read
            }
            catch(Exception)
            {
                // Any read failure, including a stream closed by Stop, is handled as a disconnect.
                CloseStreams();
                return false;
            }
            return true;
        }

        private void ReadThread()
        {
            while (ReadStream());
        }

        /// <summary>
        /// Only non-disposable packets count, matching what Core caches and counts in
        /// m_packetCount.
        /// </summary>
        public void AddPacket(byte[] data) {

            if (!PacketHeader.GetDisposible(data))
                Interlocked.Increment(ref m_corePacketCount);
        }
        public long GetCorePacketCount()
        {
            return Interlocked.Read(ref m_corePacketCount);
        }
        
        public Task Write(byte[] data, int length)
        {
            // Counted before the write starts, so an in-sync client is one ahead of Core until
            // ReceivedPacket increments m_packetCount.
            AddPacket(data);
            return m_stream.WriteAsync(data, 0, length);
        }

        public void WriteSync(byte[] data, int length)
        {
            // Counted only after the write succeeds; if it throws, DataSyncThread stops without
            // this packet being counted.
            m_stream.Write(data, 0, length);
            AddPacket(data);
        }

        public uint ID { get; }

        private void SendPayload(PacketType packetType, byte[] payload, uint? sourceId = null)
        {
            //Header
            byte[] data = new byte[PacketHeader.Size];

            PacketHeader.SetPacketType(data, packetType);
            // Handshake packets are disposable, so they are neither cached nor counted.
            PacketHeader.SetDisposable(data, true);
            PacketHeader.SetSourceID(data, sourceId ?? this.ID);
            PacketHeader.SetPayloadSize(data, payload.Length);
            
            //Write to stream
            try
            {
                if (m_stream.CanWrite)
                {
                    m_stream.Write(data);
                    m_stream.Write(payload);
                }
            }
            catch(System.IO.IOException ex)
            {
                Console.WriteLine("Could not send data: " + ex.Message);
            }
        }
        /// <summary>
        /// The payload is the type as a 4-byte int followed by the UTF-8 name in 32 bytes,
        /// zero-padded or cut to 32. That makes 36 bytes, ClientTypePacket.Size, in the layout
        /// ClientTypePacket reads back.
        /// </summary>
        public void SendClientType(ClientType t, string clientName)
        {

            byte[] typeBytes = BitConverter.GetBytes((int)t);

            // Convert name to UTF8 and pad / clip to size
            byte[] nameBytes = System.Text.Encoding.UTF8.GetBytes(clientName);
            byte[] nameArray = new byte[32];
            for(int i = 0; i < nameBytes.Length && i < 32; ++i)
            {
                nameArray[i] = nameBytes[i];
            }
            byte[] payload = typeBytes.Concat(nameArray).ToArray();

            SendPayload(PacketType.ClientType, payload, this.ID);
        }
    }
}
