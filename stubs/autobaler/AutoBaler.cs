// Stand-in for the automatic baler's service: an outside program on this machine that the examine
// screens' AutoBalerClient (src/AutoBalerClient.cs) reaches over WebSocket at the port and path of
// the local settings auto_pack_web_post and auto_pack_web_subpath. It prints "LISTENING <port><path>"
// once it listens and one line "BALER <message>" per message the client sends; like the service,
// it answers nothing and drives no machine.
//   mono AutoBaler.exe --port N [--path /P]
using System;
using System.Net;
using System.Text;
using System.Threading;
using WebSocketSharp;
using WebSocketSharp.Server;

namespace AutoBaler
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The messages carry Chinese text; without a UTF-8 locale Mono would print it as '?'.
            Console.OutputEncoding = new UTF8Encoding(false);
            int port = 0;
            string path = "/";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--port") port = int.Parse(args[i + 1]);
                else if (args[i] == "--path") path = args[i + 1];
                else { Console.Error.WriteLine("unknown option " + args[i]); return; }
            }
            var server = new WebSocketServer(IPAddress.Loopback, port, false);
            server.Log.Output = (data, file) => Console.Error.WriteLine(data.Message);
            server.AddWebSocketService<Baler>(path);
            server.Start();
            Print("LISTENING " + port + path);
            Thread.Sleep(Timeout.Infinite);
        }

        internal static void Print(string line)
        {
            lock (typeof(Program))
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }

    class Baler : WebSocketBehavior
    {
        protected override void OnMessage(MessageEventArgs e)
        {
            Program.Print("BALER " + e.Data);
        }
    }
}
