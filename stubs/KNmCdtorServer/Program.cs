// A plain stand-in for the Kactus application server: `dotnet run -- PORT` serves on 127.0.0.1:PORT.
using System;
using System.Threading;

namespace KNmCdtorServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var server = new Server(int.Parse(args[0]), Console.Out);
            server.Start();
            Console.WriteLine("Stand-in Kactus server listening on net.tcp://127.0.0.1:" + server.Port + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
