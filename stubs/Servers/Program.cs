// Stand-in for the product's relays and version server, written from the plug-in's callers
// (RpcDispatcher, VersionCheckClient, QBRelayFailover and the menus). Listens on 127.0.0.1 only.
using System;
using System.Threading;

namespace StandIn.Servers
{
    public static class Program
    {
        // The five central endpoints of QBRelayFailover, in its order.
        public static readonly int[] CentralPorts = { 16289, 12434, 16585, 16295, 16715 };
        public const int DirectConnectPort = 24805;
        public const int VersionPort = 14930;
        public const string DefaultVersion = "1.0.2-beta.1";

        public static void Main(string[] args)
        {
            string version = DefaultVersion;
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] == "--version")
                {
                    version = args[i + 1];
                }
            }

            foreach (int port in CentralPorts)
            {
                new RelayServer(port, false).Start();
            }
            new RelayServer(DirectConnectPort, true).Start();
            new VersionServer(VersionPort, version).Start();

            // Runs until killed; stdin is not read so it can run in the background.
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
