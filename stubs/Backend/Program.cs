// Stands in for the vendor's setup API, for running the add-in off Windows: the command line.
using System;
using System.Threading;

namespace ElroRia.Backend
{
    public static class Program
    {
        private const string Usage =
            "usage: mono ElroRia.Backend.exe --data DIR --latest X.Y.Z --minimum X.Y.Z [--port N] [--download-url URL]\n" +
            "Without --port a free port is chosen. Prints the base URL, then serves until stdin closes or Ctrl+C.";

        public static int Main(string[] args)
        {
            int port = 0;
            string data = null, latest = null, minimum = null, downloadUrl = null;
            for (var i = 0; i < args.Length; i++)
            {
                var name = args[i];
                if (name == "-h" || name == "--help")
                {
                    Console.WriteLine(Usage);
                    return 0;
                }

                if (i + 1 >= args.Length)
                {
                    return Fail("missing value after " + name);
                }

                var value = args[++i];
                switch (name)
                {
                    case "--port":
                        if (!int.TryParse(value, out port) || port < 1 || port > 65535)
                        {
                            return Fail("--port needs a number from 1 to 65535");
                        }
                        break;
                    case "--data": data = value; break;
                    case "--latest": latest = value; break;
                    case "--minimum": minimum = value; break;
                    case "--download-url": downloadUrl = value; break;
                    default: return Fail("unknown option " + name);
                }
            }

            if (data == null || latest == null || minimum == null)
            {
                return Fail("--data, --latest and --minimum are required");
            }

            BackendServer server;
            try
            {
                server = new BackendServer(port == 0 ? BackendServer.FindFreePort() : port, data, latest, minimum)
                {
                    DownloadUrl = downloadUrl,
                    Log = line => Console.Error.WriteLine(line)
                };
                server.Start();
            }
            catch (Exception ex)
            {
                return Fail(ex.Message);
            }

            // Not disposed: the Ctrl+C handler or the stdin thread may still set it after Main ends.
            var stop = new ManualResetEventSlim();
            using (server)
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stop.Set();
                };
                var stdinWatcher = new Thread(() =>
                {
                    try
                    {
                        while (Console.In.ReadLine() != null)
                        {
                        }
                    }
                    catch (Exception)
                    {
                    }

                    stop.Set();
                })
                { IsBackground = true };
                stdinWatcher.Start();

                Console.WriteLine(server.BaseUrl);
                Console.Out.Flush();
                stop.Wait();
            }

            return 0;
        }

        private static int Fail(string message)
        {
            Console.Error.WriteLine("ElroRia.Backend: " + message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
    }
}
