/*
 * Stand-in for the ElevenLabs web API: runs the loopback server until Enter is pressed.
 * Usage: ElevenLabsServer [--port 5190] [--api-key KEY]
 */
using System;

namespace ElevenLabsServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            int port = 5190;
            string apiKey = "local-api-key";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--api-key": apiKey = args[i + 1]; break;
                }
            }

            using (var server = new Server(port, apiKey))
            {
                server.Start();
                Console.WriteLine($"ElevenLabs stand-in listening on {server.BaseUrl}; press Enter to stop.");
                Console.ReadLine();
            }
        }
    }
}
