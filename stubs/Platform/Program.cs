// Stand-in for the online platform, as a program: serves on 127.0.0.1 until killed.
using System;
using System.Threading;

namespace CodingBlock.Platform
{
    static class Program
    {
        static void Main(string[] args)
        {
            int port = 0;
            int i = Array.IndexOf(args, "--port");
            if (i >= 0 && i + 1 < args.Length)
            {
                port = int.Parse(args[i + 1]);
            }
            using (var server = new PlatformServer())
            {
                Console.WriteLine(server.Start(port));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
