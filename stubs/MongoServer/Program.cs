// Local stand-in MongoDB server for development and tests (MongoDB itself is not installed on these machines).
// It speaks enough of the MongoDB wire protocol (OP_MSG, and OP_QUERY for the legacy handshake) for the C# driver
// to connect with a SCRAM credential and run the commands the project's code sends. Data is kept in memory and,
// when a data file is given, saved to it as extended JSON.
using System;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;

namespace MongoServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var options = ServerOptions.Parse(args);
            if (options == null)
            {
                Console.WriteLine("usage: MongoServer [--host 127.0.0.1] [--port 27017] [--user NAME] [--password PASS] [--no-auth] [--data FILE.json] [--verbose]");
                Console.WriteLine("       environment: MONGO_STUB_HOST, MONGO_STUB_PORT, MONGO_STUB_USER, MONGO_STUB_PASSWORD, MONGO_STUB_DATA");
                return 2;
            }

            var store = new Store(options.DataFile);
            store.Load();
            var server = new WireServer(options, store);
            var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            // SIGTERM (a plain kill) stops the server the same way, so the data file is written before exit.
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });

            server.Start();
            Console.WriteLine("MongoServer stand-in listening on " + options.Host + ":" + options.Port
                + (options.RequireAuth ? " (SCRAM-SHA-256/SCRAM-SHA-1, user '" + options.User + "')" : " (no auth)")
                + (options.DataFile != null ? ", data file " + options.DataFile : ", in memory"));
            stop.Wait();
            server.Stop();
            store.Save();
            return 0;
        }
    }

    public class ServerOptions
    {
        public string Host = "127.0.0.1";
        public int Port = 27017;
        public string User = "<mongo-username>";
        public string Password = "<mongo-password>";
        public bool RequireAuth = true;
        public string DataFile;
        public bool Verbose;

        public static ServerOptions Parse(string[] args)
        {
            var o = new ServerOptions();
            o.Host = Environment.GetEnvironmentVariable("MONGO_STUB_HOST") ?? o.Host;
            var port = Environment.GetEnvironmentVariable("MONGO_STUB_PORT");
            if (!string.IsNullOrEmpty(port)) o.Port = int.Parse(port);
            o.User = Environment.GetEnvironmentVariable("MONGO_STUB_USER") ?? o.User;
            o.Password = Environment.GetEnvironmentVariable("MONGO_STUB_PASSWORD") ?? o.Password;
            o.DataFile = Environment.GetEnvironmentVariable("MONGO_STUB_DATA");
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (a)
                {
                    case "--host": o.Host = next; i++; break;
                    case "--port": o.Port = int.Parse(next); i++; break;
                    case "--user": o.User = next; i++; break;
                    case "--password": o.Password = next; i++; break;
                    case "--data": o.DataFile = next; i++; break;
                    case "--no-auth": o.RequireAuth = false; break;
                    case "--verbose": o.Verbose = true; break;
                    case "-h":
                    case "--help": return null;
                    default:
                        int p;
                        if (int.TryParse(a, out p)) { o.Port = p; break; }
                        return null;
                }
            }
            if (o.Host == null || o.User == null || o.Password == null) return null;
            IPAddress ignored;
            if (!IPAddress.TryParse(o.Host, out ignored) && o.Host != "localhost") return null;
            return o;
        }
    }
}
