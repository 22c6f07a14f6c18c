/*
 * Drives the core over real TCP with Peer clients and checks dual-stack listening, the handshake,
 * relay rules, the session cache with catch-up, new sessions, the client limit, linked cores and
 * restart. StartCore and Connect record every core and peer, so Dispose can close them and delete
 * the temp folder even after a failed assert. Connect waits for the core's client count to grow by
 * one, so a test goes on only once the core has recorded the handshake.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Collabo.Tests
{
    public sealed class CoreTests : IDisposable
    {
        private readonly List<Core> m_cores = new List<Core>();
        private readonly List<Peer> m_peers = new List<Peer>();
        /// <summary>
        /// StartCore names its session files inside this per-test folder, and Dispose deletes the
        /// folder with all its contents.
        /// </summary>
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "collabo-tests-" + Guid.NewGuid());

        private Core StartCore(out int port, out string sessionPath)
        {
            port = Peer.FreePort();
            sessionPath = Path.Combine(m_folder, "session_" + port + ".bin");
            var core = new Core();
            core.Start(port, false, sessionPath);
            m_cores.Add(core);
            return core;
        }

        private Peer Connect(Core core, int port, ClientType type, string name, string address = "127.0.0.1")
        {
            // Counting before connecting keeps the wait correct when the core already has clients,
            // provided no other client joins at the same moment.
            int before = core.ReturnClientStatsList().Count;
            var peer = new Peer(port, type, name, address);
            m_peers.Add(peer);
            Peer.WaitFor(() => core.ReturnClientStatsList().Count == before + 1);
            return peer;
        }

        private static byte[] ReadSession(string path)
        {
            // FileShare.ReadWrite lets the file be read while the core may still have it open for
            // writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var ms = new MemoryStream();
            fs.CopyTo(ms);
            return ms.ToArray();
        }

        public void Dispose()
        {
            m_peers.ForEach(p => p.Dispose());
            m_cores.ForEach(c => c.Stop());
            // Deleting the folder relies on every test having started a core through StartCore,
            // because Directory.Delete throws when the folder is missing.
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void StartListensOnIPv4AndIPv6WithSessionFileAtPathOrByClientName()
        {
            StartCore(out int port, out string sessionPath);
            Assert.True(File.Exists(sessionPath));
            var core = m_cores[0];
            Connect(core, port, ClientType.MoreViz, "v4", "127.0.0.1");
            Connect(core, port, ClientType.MoreViz, "v6", "::1");

            var named = new Core { ClientName = "collabo-tests-" + Guid.NewGuid() };
            int namedPort = Peer.FreePort();
            named.Start(namedPort, false);
            m_cores.Add(named);
            // With no path given, the session file is expected at
            // temp/ClientName/session_PORT.bin. A unique ClientName keeps this folder apart from
            // other runs.
            string defaultPath = Path.Combine(Path.GetTempPath(), named.ClientName, "session_" + namedPort + ".bin");
            Assert.True(File.Exists(defaultPath));
            named.Stop();
            // This non-recursive Delete succeeds only because Stop has already removed the session
            // file and left the folder empty.
            Directory.Delete(Path.GetDirectoryName(defaultPath));
        }

        [Fact]
        public void HandshakeRecordsClientsAndRelayReachesOthersButNotSenderOrHook()
        {
            var core = StartCore(out int port, out string sessionPath);
            var sender = Connect(core, port, ClientType.MoreViz, "sender");
            var viewer = Connect(core, port, ClientType.MoreViz, "viewer");
            var hook = Connect(core, port, ClientType.Hook, "hook");

            var stats = core.ReturnClientStatsList();
            Assert.Equal(new[] { ("sender", ClientType.MoreViz), ("viewer", ClientType.MoreViz), ("hook", ClientType.Hook) },
                stats.Select(s => (s.ClientName, s.Type)));

            // The non-disposable packet should end up in the session file. The disposable,
            // header-only packet should be relayed but not cached, as the final ReadSession assert
            // shows.
            byte[] cached = Peer.Packet((PacketType)1, false, 100);
            byte[] empty = Peer.Packet((PacketType)2, true, 0);
            sender.Send(cached);
            sender.Send(empty);

            // The viewer gets both packets back to back in send order, while neither the sender
            // nor the hook receives anything.
            Assert.Equal(cached.Concat(empty), viewer.Receive(cached.Length + empty.Length));
            Assert.True(sender.ReceivesNothing());
            Assert.True(hook.ReceivesNothing());
            Assert.Equal(cached, ReadSession(sessionPath));
        }

        [Fact]
        public async Task PacketWithMaxPayloadIsRelayedIntact()
        {
            var core = StartCore(out int port, out _);
            var sender = Connect(core, port, ClientType.Hook, "sender");
            var viewer = Connect(core, port, ClientType.MoreViz, "viewer");

            byte[] packet = Peer.Packet((PacketType)1, true, PacketHeader.MaxPayload);
            // Sending on another task lets the viewer read at the same time, so writing the
            // largest packet can't stall on full socket buffers while nobody reads.
            Task send = Task.Run(() => sender.Send(packet));

            Assert.True(packet.AsSpan().SequenceEqual(viewer.Receive(packet.Length)));
            await send;
        }

        [Fact]
        public void LateClientCatchesUpOnCachedPacketsInOrderThenLive()
        {
            var core = StartCore(out int port, out _);
            var hook = Connect(core, port, ClientType.Hook, "hook");
            byte[] first = Peer.Packet((PacketType)1, false, 10);
            byte[] disposable = Peer.Packet((PacketType)1, true, 20);
            byte[] second = Peer.Packet((PacketType)1, false, 30);
            hook.Send(first);
            hook.Send(disposable);
            hook.Send(second);
            // Waiting on the hook's byte total ensures the core has read all three packets before
            // the late client joins, so its catch-up can't miss any of them.
            Peer.WaitFor(() => core.ReturnClientStatsList()[0].TotalBytesTransfered == 96);

            var late = Connect(core, port, ClientType.MoreViz, "late");
            // Catch-up delivers only the two non-disposable packets, in send order, and leaves out
            // the disposable one.
            Assert.Equal(first.Concat(second), late.Receive(first.Length + second.Length));

            byte[] live = Peer.Packet((PacketType)1, false, 40);
            hook.Send(live);
            Assert.Equal(live, late.Receive(live.Length));
            // The live packet arrives once, not a second time from the cache.
            Assert.True(late.ReceivesNothing());
        }

        [Fact]
        public void NewSessionClosesOtherHooksForwardsSystemPacketAndClearsCache()
        {
            var core = StartCore(out int port, out string sessionPath);
            var hook = Connect(core, port, ClientType.Hook, "hook");
            var oldHook = Connect(core, port, ClientType.Hook, "old hook");
            var viewer = Connect(core, port, ClientType.MoreViz, "viewer");
            byte[] cached = Peer.Packet((PacketType)1, false, 10);
            hook.Send(cached);
            Assert.Equal(cached, viewer.Receive(cached.Length));

            byte[] system = Peer.Packet(PacketType.System, true, SystemPacketHeader.Size);
            // Marks the System packet as a new session. The core must then close the other hook,
            // forward the packet to the viewer, empty the session file and give later clients
            // nothing to catch up on.
            SystemPacketHeader.SetNewSession(system, 1);
            hook.Send(system);

            Assert.True(oldHook.IsClosedByCore());
            Assert.Equal(system, viewer.Receive(system.Length));
            Assert.Empty(ReadSession(sessionPath));
            var late = Connect(core, port, ClientType.MoreViz, "late");
            Assert.True(late.ReceivesNothing());
        }

        [Fact]
        public void NewSessionWaitsForASlowCatchupAndStillReachesAClientThatConnectsMeanwhile()
        {
            var core = StartCore(out int port, out string sessionPath);
            var hook = Connect(core, port, ClientType.Hook, "hook");
            // A cached packet of the largest payload keeps the slow client's catch-up unfinished
            // while it reads only a header. The file-length wait makes sure the packet is cached
            // before slow connects.
            hook.Send(Peer.Packet((PacketType)1, false, PacketHeader.MaxPayload));
            Peer.WaitFor(() => new FileInfo(sessionPath).Length == PacketHeader.Size + PacketHeader.MaxPayload);
            var slow = Connect(core, port, ClientType.MoreViz, "slow");
            slow.Receive(PacketHeader.Size); //Its catch-up has begun, and blocks as it reads no more

            byte[] system = Peer.Packet(PacketType.System, true, SystemPacketHeader.Size);
            SystemPacketHeader.SetNewSession(system, 1);
            hook.Send(system);
            Thread.Sleep(500); //The new session now waits for the slow catch-up to end
            var late = Connect(core, port, ClientType.MoreViz, "late");
            Thread.Sleep(500); //Its own catch-up starts while the stop is on
            // Closing the slow client ends its catch-up so the new session can proceed, and the
            // late client must still get the System packet.
            slow.Dispose();

            Assert.Equal(system, late.Receive(system.Length));
        }

        [Fact]
        public void ClientLimitClosesConnectionsAndRefusesRoutersPastIt()
        {
            var core = StartCore(out int port, out _);
            // A second core to try linking to: with the limit at one, ConnectToRouter must return
            // false.
            StartCore(out int otherPort, out _);
            core.ClientLimit = 1;
            Connect(core, port, ClientType.MoreViz, "first");

            // The second peer's TCP connect succeeds, but the core then closes it, and the stats
            // list keeps only the first client.
            using var refused = new Peer(port, ClientType.MoreViz, "second");
            Assert.True(refused.IsClosedByCore());
            Assert.False(core.ConnectToRouter("127.0.0.1", otherPort));
            Assert.Single(core.ReturnClientStatsList());
        }

        [Fact]
        public void LinkedCoresCarryPacketsBothWaysIncludingCachedOnes()
        {
            var core = StartCore(out int port, out _);
            var other = StartCore(out int otherPort, out _);
            var here = Connect(core, port, ClientType.MoreViz, "here");
            var there = Connect(other, otherPort, ClientType.MoreViz, "there");
            byte[] cached = Peer.Packet((PacketType)1, false, 10);
            here.Send(cached);
            // Waiting until the byte total equals the packet length ensures it is cached before
            // the link forms, so it can reach there only through catch-up.
            Peer.WaitFor(() => core.ReturnClientStatsList()[0].TotalBytesTransfered == cached.Length);

            Assert.True(core.ConnectToRouter("127.0.0.1", otherPort));
            // On the other core, the link shows up as a client of type Router.
            Peer.WaitFor(() => other.ReturnClientStatsList().Any(s => s.Type == ClientType.Router));
            Assert.Equal(cached, there.Receive(cached.Length));

            byte[] back = Peer.Packet((PacketType)1, false, 20);
            there.Send(back);
            Assert.Equal(back, here.Receive(back.Length));
            byte[] forth = Peer.Packet((PacketType)1, true, 30);
            here.Send(forth);
            Assert.Equal(forth, there.Receive(forth.Length));

            // A free port has no listener, so linking fails and returns false.
            Assert.False(core.ConnectToRouter("127.0.0.1", Peer.FreePort()));
        }

        [Fact]
        public void StopClosesClientsDeletesSessionFileAndCoreStartsAgain()
        {
            var core = StartCore(out int port, out string sessionPath);
            var client = Connect(core, port, ClientType.MoreViz, "client");

            core.Stop();
            Assert.False(File.Exists(sessionPath));
            Assert.True(client.IsClosedByCore());

            // After Stop, the same port and session path must work again with Start.
            core.Start(port, false, sessionPath);
            Connect(core, port, ClientType.MoreViz, "again");
        }
    }
}
