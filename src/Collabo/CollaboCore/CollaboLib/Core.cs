/*
 * Runs the relay. A listen thread accepts TCP connections and wraps each in a Client. Each
 * client's read thread calls ReceivedPacket, which forwards the packet to the other live clients
 * and appends non-disposable packets to a FileBuffer while counting them in m_packetCount. A
 * client that joins after packets were cached gets a DataSyncThread that replays the file until
 * the client's own count equals m_packetCount; from then on WriteToClients includes it in live
 * relaying. m_objectLock guards the client list, the packet count and file access, and a
 * new-session System packet resets all of them.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;

namespace Collabo
{
    public class Core
    {
        private List<Client> m_clients = new List<Client>();
        private uint m_currentClientId = 0;
        private TcpListener m_tcpListener = null;
        private Thread m_listenThread = null;
        /// <summary>
        /// Counts the non-disposable packets cached since Start or the last new session; a client
        /// whose own count equals it is in sync.
        /// </summary>
        private long m_packetCount = 0;
        private readonly object m_objectLock = new object();
        /// <summary>
        /// Catch-up threads, added under m_objectLock and joined by StopCatchupThreads.
        /// </summary>
        private readonly List<Thread> m_threadCatchup = new List<Thread>();
        private readonly object m_threadCatchupLock = new object();
        private FileBuffer m_fileBuffer = null;
        /// <summary>
        /// Checked by catch-up threads on every iteration; StopCatchupThreads sets it to make them
        /// exit.
        /// </summary>
        private volatile bool m_stopCatching = false;
        private UDPPinger m_udpPinger = null;
        /// <summary>
        /// Console row where the last stats block started.
        /// </summary>
        private int m_consoleStatsLine = 0;

        private System.Timers.Timer m_statsTimer = null;

        public int ClientCount { get {

                // Counting also prunes clients whose connection has dropped.
                m_clients.RemoveAll(item => !item.Connected);

                return m_clients.Count; } }
        public string ClientName { get; set; }
        public int? ClientLimit { get; set; }


        private void TcpListenThread()
        {
            while (true)
            {
                TcpClient c;
                try
                {
                    // Stop closes the listener, which makes this call throw and ends the loop.
                    c = m_tcpListener.AcceptTcpClient();
                    c.Client.NoDelay = true; //Reduces lag by sending packets right away
                }
                catch (Exception)
                {
                    //Exception is fired because we close the socket to end the loop
                    break;
                }
                lock (m_objectLock)
                {
                    // When ClientLimit is null the lifted comparison is false, so there is no
                    // limit; a rejected connection does not use up an ID.
                    if (ClientCount >= ClientLimit)
                    {
                        c.Close();
                        continue;
                    }

                    // The constructor reads the ClientType packet before returning, so Type is set
                    // for the log line and the Hook check below.
                    Client client = new Client(this, c, m_currentClientId);
                    m_clients.Add(client);

                    Console.WriteLine(String.Format("Client {0} ({1}) connected from {2}",client.ID, client.Type, c.Client?.RemoteEndPoint));
                    Console.WriteLine(String.Format("Total clients connected: {0}", ClientCount));

                    // WriteToClients never sends relayed data to hooks, so they get no catch-up
                    // either.
                    if (m_packetCount > 0 && client.Type != ClientType.Hook)
                    {
                        StartCatchup(client);
                    }
                    
                    m_currentClientId++;
                }
            }
        }

        /// <summary>
        /// Both callers hold m_objectLock here, which StopCatchupThreads also takes to copy the
        /// thread list.
        /// </summary>
        private void StartCatchup(Client client)
        {
            Thread catchupThread = new Thread(() => DataSyncThread(client));
            m_threadCatchup.Add(catchupThread);
            catchupThread.Name = "Data sync thread for client:" + client.ID.ToString();
            catchupThread.Start();
            Console.WriteLine("Late client detected, catching up from disk cache.");
        }

        private void DataSyncThread(Client c)
        {
            // Sized for the largest packet, so any cached packet can be read whole.
            byte[] data = new byte[PacketHeader.MaxTotalSize]; //Keep it pre-allocated since we don't need to retain it

            // Each thread opens its own reader at the start of the file, so several late clients
            // replay independently.
            using (var reader = m_fileBuffer.GetReader())
            {
                while (!m_stopCatching)
                {
                    int payloadLength;
                    // Reading under the lock means a packet that ReceivedPacket is writing is
                    // either wholly on disk or not yet started. Reaching the end of the file, for
                    // example after a Reset, ends the replay.
                    lock (m_objectLock)
                    {
                        int read = reader.Read(data, 0, PacketHeader.Size);
                        if (read < PacketHeader.Size)
                            break;

                        payloadLength = PacketHeader.GetPayloadSize(data);
                        read = reader.Read(data, PacketHeader.Size, payloadLength);
                        if (read < payloadLength)
                            break;
                    }

                    // Sent outside the lock so that a slow client does not stall relaying to the
                    // others.
                    try
                    {
                        c.WriteSync(data, payloadLength + PacketHeader.Size);
                    }
                    catch(Exception)
                    {
                        break;
                    }

                    //Check core packet count, when match we are on the same page
                    lock (m_objectLock)
                    {
                        c.m_netStatsSend.AddBytes(PacketHeader.Size + payloadLength);
                        // Example: with 5 cached packets and a client count of 0, after 5
                        // WriteSync calls both are 5 and the loop ends. Packets that arrive
                        // meanwhile are appended and raise m_packetCount, so the loop keeps
                        // reading them from the file.
                        if (c.GetCorePacketCount() == m_packetCount)
                            break;
                    }
                }

                reader.Dispose();
            }
            
            if (m_stopCatching)
            {
                Console.WriteLine("Client {0} disk catchup cancelled.", c.ID);
                return;
            }
            Console.WriteLine("Client {0} finished catching up.", c.ID);
        }

        public void Start(int port = 22029, bool udpPinger = true, string sessionPath = null)
        {
            // Elapsed fires on a thread-pool thread every 2 s and redraws the stats.
            m_statsTimer = new System.Timers.Timer(2000);
            // Hook up the Elapsed event for the timer. 
            m_statsTimer.Elapsed += OnTimedEvent;
            m_statsTimer.AutoReset = true;
            m_statsTimer.Enabled = true;
            m_consoleStatsLine = Console.CursorTop; //Stats are drawn below what is printed so far

            if (udpPinger)
            {
                m_udpPinger = new UDPPinger(port);
                m_udpPinger.Start();
            }

            // Without a session path, the cache file goes to a default path built from the port
            // and ClientName.
            if (string.IsNullOrWhiteSpace(sessionPath))
            {
                m_fileBuffer = new FileBuffer(port, ClientName);
            }
            else
            {
                m_fileBuffer = new FileBuffer(sessionPath);
            }
            m_tcpListener = new TcpListener(IPAddress.IPv6Any, port);
            m_tcpListener.Server.DualMode = true; //Allows IPv4 clients to connect
            m_tcpListener.Start();
            m_listenThread = new Thread(TcpListenThread);
            m_listenThread.Name = "TCP listen thread";
            m_listenThread.Start();
        }

        private void OnTimedEvent(Object sender, ElapsedEventArgs e)
        {
            PrintStats();
        }

        //Connect to another Collabo core
        //Address: IPv4/IPv6 address of remote Collabo core
        //Port: TCP port number of remote Collabo core
        public bool ConnectToRouter(string address, int port)
        {
            // An IPv6 socket in dual mode, so an IPv4 address connects too.
            TcpClient c = new TcpClient(AddressFamily.InterNetworkV6);
            c.Client.DualMode = true;
            try
            {
                // Parse throws on malformed text, and the catch turns that into false.
                IPAddress IP = IPAddress.Parse(address);
                c.Connect(IP, port);
            }
            catch (Exception)
            {
                return false;
            }

            if (c.Connected)
            {
                lock (m_objectLock)
                {
                    if (ClientCount >= ClientLimit)
                    {
                        c.Close();
                        Console.WriteLine("License doesn't allow any more clients");
                        return false;
                    }

                    // Created as Router, so the constructor does not wait for a handshake packet
                    // from the remote core.
                    Client client = new Client(this, c, m_currentClientId, ClientType.Router);
                    ++m_currentClientId;
                    m_clients.Add(client);
                    // Advertise ourselves as a Router
                    client.SendClientType(ClientType.Router, "Router");

                    //The other core catches up on our cached packets as any late client
                    if (m_packetCount > 0)
                    {
                        StartCatchup(client);
                    }
                }
                return true;

            }
            return false;
        }

        private void StopCatchupThreads()
        {
            // The outer lock keeps a second caller (Stop and a new-session packet can both get
            // here) from clearing m_stopCatching while the first is still joining.
            lock (m_threadCatchupLock)
            {
                m_stopCatching = true;
                List<Thread> threads;
                lock (m_objectLock) //StartCatchup adds threads under this lock; don't hold it while joining them
                {
                    // Joining under m_objectLock would deadlock, since DataSyncThread takes that
                    // lock for every packet.
                    threads = new List<Thread>(m_threadCatchup);
                    m_threadCatchup.Clear();
                }
                foreach (var t in threads)
                {
                    try
                    {
                        t.Join();
                    }
                    catch (Exception) { } //Ignore threads that are already closed
                }
                // Cleared so that later StartCatchup calls run normally.
                m_stopCatching = false;
            }
        }

        public void Stop()
        {
            //Close UDP pinger
            m_udpPinger?.Stop();
            m_udpPinger = null;

            //Close TCP listener
            m_tcpListener?.Stop();
            m_tcpListener = null;
            // The listener is stopped first, so no new client is added while the list is cleared.
            m_listenThread?.Join();

            // Catch-up threads read the file buffer, so they are joined before it is disposed
            // below; Dispose also deletes the cache file.
            StopCatchupThreads();

            //Close and clear all client connections
            lock (m_objectLock)
            {
                foreach (var c in m_clients)
                {
                    c.CloseStreams();
                }
                m_clients.Clear();
            }

            //Client index
            m_currentClientId = 0;

            //Frame count
            m_packetCount = 0;

            //Remove file buffer
            m_fileBuffer?.Dispose();
            m_fileBuffer = null;

            //Remove stats
            m_statsTimer?.Stop();
            m_statsTimer?.Dispose();
            m_statsTimer = null;
        }

        /// <summary>
        /// Records the type and name the peer announced; the handshake is not relayed or cached.
        /// </summary>
        private static void ProcessTypePacket(byte[] data, int length, Client caller)
        {
            caller.Type = ClientTypePacket.GetClientType(data);
            caller.Name = ClientTypePacket.GetClientName(data);

        }

        private void ProcessSystemPacket(byte[] data, int length, Client caller)
        {
            //Close and clean old hook clients if needed
            var newSession = SystemPacketHeader.GetNewSession(data);
            lock(m_objectLock)
            {
                // Any System packet closes every other Hook connection, whether or not it starts a
                // new session.
                foreach (var c in m_clients)
                {
                    if (c != caller && c.Type == ClientType.Hook)
                    {
                        c.CloseStreams();
                    }
                }
            }
            // Only a new-session packet is relayed. Before relaying, every client's count is
            // reset, the cache is truncated and m_packetCount is zeroed, so no late client replays
            // the old session.
            if(newSession)
            {
                //Stop sending frames from before this packet
                StopCatchupThreads();

                //Clear file and packet buffer
                lock (m_objectLock)
                {
                    foreach (var c in m_clients)
                    {
                        c.Reset();
                    }
                    m_fileBuffer.Reset();
                    m_packetCount = 0;

                    //Send packet to all clients as it applies
                    WriteToClients(data, length, caller.ID);
                }

            }

        }

        /// <summary>
        /// Runs on the caller's read thread; ClientType and System packets are handled above and
        /// are left out of the byte stats.
        /// </summary>
        public void ReceivedPacket(byte[] data, int length, Client caller)
        {
            PacketType packetType = PacketHeader.GetPacketType(data);
            switch (packetType)
            {
                case PacketType.ClientType:
                    ProcessTypePacket(data, length, caller);
                    return;
                case PacketType.System:
                    ProcessSystemPacket(data, length, caller);
                    return;
                default:
                    break;
            }

            // One lock covers stats, relay and caching, which keeps m_packetCount and every client
            // count consistent with the file contents.
            lock (m_objectLock)
            {
                caller.m_netStatsReceive.AddBytes(length);
                foreach (var c in m_clients)
                {
                    if (c.ID != caller.ID)
                    {
                        c.m_netStatsSend.AddBytes(length);
                    }
                }

                //Send packet to all clients as it applies
                WriteToClients(data, length, caller.ID);

                // This must come after WriteToClients. An in-sync client at N is written to (Write
                // makes it N+1), then the global count becomes N+1 and they match again; in the
                // other order every client would be at N against N+1 and be skipped as catching
                // up. The source's own count is raised as well, since it already has the packet.
                if (!PacketHeader.GetDisposible(data))
                {

                    //Write to file 
                    m_fileBuffer.Write(data, length);

                    //Increment global frame count
                    m_packetCount++;

                    //Increment packet count for same source
                    caller.AddPacket(data);
                }

            }
        }

        /// <summary>
        /// Called with m_objectLock held. It waits for every write, so the caller's buffer can be
        /// reused once it returns.
        /// </summary>
        private void WriteToClients(byte[] data, int length, uint sourceID)
        {
            List<Client> clients = new List<Client>();
            m_clients.RemoveAll(item => !item.Connected);
            foreach (var c in m_clients)
            {
                //Skip clients that will trigger a disk read as they are already catching up
                //Skip clients that already know about this packet (important for data sync)
                if (c.ID != sourceID && c.Type != ClientType.Hook && c.GetCorePacketCount() == m_packetCount)
                    clients.Add(c);
            }

            //Start writing to clients in parallel
            var tasks = new List<Task>();
            foreach (var c in clients)
            {
                tasks.Add(c.Write(data, length));
            }

            //Catch exceptions that are related to networking errors
            foreach (var t in tasks)
            {
                try
                {
                    t.Wait();
                }
                catch (Exception)
                {
                    //Socket errors should be handled by reading thread instead
                    Console.WriteLine("Write error.");
                }
            }
        }
        private void PrintStats()
        {
            List<Stats> stats = ReturnClientStatsList();
            //The cursor can only be read and moved in a terminal
            bool inPlace = !Console.IsOutputRedirected && !Console.IsInputRedirected;

            //Redraw over the last block unless other messages were printed since
            if (inPlace && Console.CursorTop == m_consoleStatsLine + stats.Count)
                Console.SetCursorPosition(0, m_consoleStatsLine);

            foreach (var s in stats)
            {
                if (inPlace)
                    ClearCurrentConsoleLine();
                Console.WriteLine(String.Format("Client {0} {1} ({2}): send {3}, receive {4}, total {5} bytes",
                    s.Id, s.ClientName, s.Type, NetStats.GetRate(s.BandWidthSend), NetStats.GetRate(s.BandWidthReceived), s.TotalBytesTransfered));
            }

            // Example: if the block started at row 10 with 3 clients, the cursor ends at 13 and
            // the next tick rewinds to 10. If the client count or other output has moved the
            // cursor, a fresh block is printed below instead.
            if (inPlace)
                m_consoleStatsLine = Console.CursorTop - stats.Count;
        }

        public List<Stats> ReturnClientStatsList()
        {
            List<Stats> tmpStats = new List<Stats>();
            lock(m_objectLock)
            {
                m_clients.RemoveAll(item => !item.Connected);
                foreach (var item in m_clients)
                {
                    Stats tmpStat = default;
                    tmpStat.ClientName = item.Name;
                    tmpStat.Type = item.Type;
                    tmpStat.Id = item.ID;
                    // GetBytesPerSecond restarts its window once more than a second has passed, so
                    // each call here also advances the rate measurement.
                    tmpStat.BandWidthReceived = item.m_netStatsReceive.GetBytesPerSecond();
                    tmpStat.BandWidthSend = item.m_netStatsSend.GetBytesPerSecond();
                    tmpStat.TotalBytesTransfered = item.m_netStatsReceive.TotalBytesTransfered + item.m_netStatsSend.TotalBytesTransfered;
                    tmpStats.Add(tmpStat);
                }
            }

            return tmpStats;
        }

        public bool BroadcastAddresses()
        {
            // False when the pinger is disabled or stopped.
            return (m_udpPinger != null && m_udpPinger.BroadcastAddresses());
        }

        public static void ClearCurrentConsoleLine()
        {
            int currentLine = Console.CursorTop;
            Console.SetCursorPosition(0, Console.CursorTop);
            // Overwrites the row with spaces, then returns the cursor to the start of the row so
            // the next write reuses it.
            Console.Write(new string(' ', Console.WindowWidth));
            Console.SetCursorPosition(0, currentLine);
        }
    }
}
