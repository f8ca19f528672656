// Starts the stand-in Shopify Admin API server (see ShopServer.cs) until the process is stopped.
//   mono FakeShop.exe [--port 8081] [--seed shop.json] [--page-size 250]
using System;
using System.IO;
using System.Threading;

namespace FakeShop
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 8081, pageSize = 250;
            string seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "shop.json");
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--seed") seed = args[i + 1];
                else if (args[i] == "--page-size") pageSize = int.Parse(args[i + 1]);
                else throw new ArgumentException("Unknown option " + args[i]);
            }

            using (var server = new ShopServer(seed, port, pageSize))
            {
                server.Start();
                Console.WriteLine("Stand-in shop listening on " + server.Url + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
