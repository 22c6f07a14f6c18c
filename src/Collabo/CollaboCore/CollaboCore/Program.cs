/*
 * Runs a core as a console program. It starts listening on the port given as the first argument,
 * or on UDPPinger.Port if none is given. It then reads commands from standard input until input
 * ends or a quit line arrives, and stops the core on the way out.
 */
using System;

namespace Collabo
{
    public static class Program
    {
        private const string Commands = "Commands: connect ADDRESS PORT, broadcast, quit";

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : UDPPinger.Port;

            Core core = new Core();
            core.ClientName = "CollaboCore";
            core.Start(port);
            Console.WriteLine("Collabo core listening on port {0}", port);
            Console.WriteLine(Commands);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A port word that isn't a number makes TryParse fail, so the line falls through
                // to the help text instead of reaching ConnectToRouter.
                if (words.Length == 3 && words[0] == "connect" && int.TryParse(words[2], out int routerPort))
                {
                    bool connected = core.ConnectToRouter(words[1], routerPort);
                    Console.WriteLine(connected ? "Connected to {0}:{1}" : "Could not connect to {0}:{1}", words[1], routerPort);
                }
                else if (words.Length == 1 && words[0] == "broadcast")
                {
                    Console.WriteLine(core.BroadcastAddresses() ? "Broadcast sent" : "Broadcast not sent");
                }
                else
                {
                    Console.WriteLine(Commands);
                }
            }

            core.Stop();
        }
    }
}
