/*
 * Stand-in for the Storyblocks web API: runs the loopback server until Enter is pressed.
 * Usage: StoryblocksServer [--port 5180] [--public-key KEY] [--private-key KEY]
 */
using System;

namespace StoryblocksServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5180;
            string publicKey = "public-key", privateKey = "private-key";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--public-key": publicKey = args[i + 1]; break;
                    case "--private-key": privateKey = args[i + 1]; break;
                }
            }

            using (var server = new Server(port, publicKey, privateKey))
            {
                server.Start();
                Console.WriteLine($"Storyblocks stand-in listening on {server.BaseUrl}; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
