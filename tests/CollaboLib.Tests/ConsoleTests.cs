/*
 * Tests the console program and the core's printed log by swapping Console.Out for a StringWriter
 * and feeding Program.Main its commands through Console.In. A second core runs on a free port with
 * its own temp session file, and it is the far end for connect commands and the target for peers.
 * Dispose stops that core and restores both streams.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace Collabo.Tests
{
    //Runs with the Console replaced, so that what the core and the program print can be read
    public sealed class ConsoleTests : IDisposable
    {
        private readonly TextWriter m_oldOut = Console.Out;
        private readonly TextReader m_oldIn = Console.In;
        private readonly StringWriter m_output = new StringWriter();
        private readonly Core m_other = new Core();
        private readonly int m_otherPort = Peer.FreePort();

        public ConsoleTests()
        {
            Console.SetOut(m_output);
            m_other.Start(m_otherPort, false, Path.Combine(Path.GetTempPath(), "collabo-tests-" + Guid.NewGuid() + ".bin"));
        }

        private string Output()
        {
            lock (Console.Out) //The synchronized writer that Console.SetOut installed
                return m_output.ToString();
        }

        public void Dispose()
        {
            m_other.Stop();
            Console.SetOut(m_oldOut);
            Console.SetIn(m_oldIn);
        }

        [Fact]
        public void ProgramLinksToAnotherCoreReportsUnreachableAndQuits()
        {
            int unreachable = Peer.FreePort();
            Console.SetIn(new StringReader($"connect 127.0.0.1 {m_otherPort}\nconnect 127.0.0.1 {unreachable}\nquit\n"));

            // Main returns only after reading quit, so both connect lines have already printed
            // when the asserts run. Only the other core's log of the incoming router is printed
            // asynchronously and needs waiting for.
            Program.Main(new[] { Peer.FreePort().ToString() });

            Peer.WaitFor(() => Output().Contains("Client 0 (Router) connected from"));
            Assert.Contains($"Connected to 127.0.0.1:{m_otherPort}", Output());
            Assert.Contains($"Could not connect to 127.0.0.1:{unreachable}", Output());
        }

        [Fact]
        public void StatsTimerPrintsEachClientWithNameAndRates()
        {
            using var viewer = new Peer(m_otherPort, ClientType.MoreViz, "stats viewer");
            using var hook = new Peer(m_otherPort, ClientType.Hook, "hook");
            // The hook's packet gives the stats timer some traffic to report. The regex checks
            // only the line's shape and units, not the rate values.
            hook.Send(Peer.Packet((PacketType)1, true, 1000));

            var line = new Regex(@"Client 0 stats viewer \(MoreViz\): send [\d.]+ \w+/s, receive [\d.]+ \w+/s, total \d+ bytes");
            Peer.WaitFor(() => line.IsMatch(Output()));
        }
    }
}
