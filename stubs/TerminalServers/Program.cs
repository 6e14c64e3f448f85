// Stand-in launcher for the outside servers the plug-in talks to (PrivatBank terminal, banknote acceptor, update server); not their software.
using System;
using System.Threading;

namespace TerminalServers
{
    public static class Program
    {
        private static volatile bool logging;

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 2 || !int.TryParse(args[1], out port) || port <= 0 || port > 65535
                || args[0] != "privat" && args.Length < 3)
            {
                return Usage();
            }

            IDisposable server;
            try
            {
                switch (args[0])
                {
                    case "privat":
                        server = PrivatTerminalServer.Start(port, args.Length > 2 ? args[2] : PrivatTerminalServer.DefaultSerialNumber);
                        break;
                    case "cashacceptor":
                        server = CashAcceptorServer.Start(port, args[2]);
                        break;
                    case "update":
                        server = UpdateServer.Start(port, args[2]);
                        break;
                    default:
                        return Usage();
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("cannot listen on 127.0.0.1:" + port + ": " + ex.Message);
                return 1;
            }

            logging = true;
            Console.WriteLine("listening on 127.0.0.1:" + port);
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                if (line.Trim() == "quit")
                {
                    server.Dispose();
                    return 0;
                }
            }

            // No stdin (or it closed): keep serving until killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Writes one line to the console when run as a program; silent when used in-process.
        /// </summary>
        internal static void Log(string text)
        {
            if (logging)
            {
                Console.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " " + text);
            }
        }

        private static int Usage()
        {
            Console.Error.WriteLine("usage: TerminalServers.exe privat <port> [serial] | cashacceptor <port> <token> | update <port> <folder>");
            return 2;
        }
    }
}
