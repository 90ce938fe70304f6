// Local stand-in SMTP server for development and tests. It accepts EHLO/HELO, AUTH LOGIN and AUTH PLAIN (any
// credentials), MAIL FROM, RCPT TO, DATA, RSET, NOOP and QUIT, delivers nothing onward, and stores each accepted
// message as one .eml file (with Return-Path and X-Envelope-To headers added for the envelope) in a folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SmtpServer
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string host = Environment.GetEnvironmentVariable("SMTP_STUB_HOST") ?? "127.0.0.1";
            int port = 2525;
            string portText = Environment.GetEnvironmentVariable("SMTP_STUB_PORT");
            if (!string.IsNullOrEmpty(portText)) port = int.Parse(portText);
            string folder = Environment.GetEnvironmentVariable("SMTP_STUB_MAIL_DIR") ?? "mail";
            bool verbose = false;
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--host": host = next; i++; break;
                    case "--port": port = int.Parse(next); i++; break;
                    case "--mail-dir":
                    case "--dir": folder = next; i++; break;
                    case "--verbose": verbose = true; break;
                    default:
                        int p;
                        if (int.TryParse(args[i], out p)) { port = p; break; }
                        if (!args[i].StartsWith("-")) { folder = args[i]; break; }
                        Console.WriteLine("usage: SmtpServer [--host 127.0.0.1] [--port 2525] [--mail-dir ./mail] [--verbose]");
                        Console.WriteLine("       environment: SMTP_STUB_HOST, SMTP_STUB_PORT, SMTP_STUB_MAIL_DIR");
                        return 2;
                }
            }
            if (host == null || folder == null) return 2;

            folder = Path.GetFullPath(folder);
            Directory.CreateDirectory(folder);
            var address = host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(host);
            var listener = new TcpListener(address, port);
            listener.Start();
            Console.WriteLine("SmtpServer stand-in listening on " + host + ":" + port + ", storing mail in " + folder);

            var stop = new ManualResetEventSlim(false);
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
            Task.Run(async () =>
            {
                while (!stop.IsSet)
                {
                    TcpClient client;
                    try { client = await listener.AcceptTcpClientAsync(); }
                    catch { continue; }
                    var session = new SmtpSession(client, folder, verbose);
                    _ = Task.Run(session.Run);
                }
            });
            stop.Wait();
            listener.Stop();
            return 0;
        }
    }

    public class SmtpSession
    {
        private const int MaxMessageBytes = 50 * 1024 * 1024;
        private static int messageCounter;

        private readonly TcpClient client;
        private readonly string folder;
        private readonly bool verbose;
        private Stream stream;
        private readonly byte[] buffer = new byte[8192];
        private int bufferStart, bufferEnd;

        private bool greeted;
        private string user;
        private string mailFrom;
        private readonly List<string> recipients = new List<string>();

        public SmtpSession(TcpClient client, string folder, bool verbose)
        {
            this.client = client;
            this.folder = folder;
            this.verbose = verbose;
        }

        public async Task Run()
        {
            try
            {
                using (client)
                {
                    client.ReceiveTimeout = 300000;
                    stream = client.GetStream();
                    await Reply("220 localhost ESMTP stand-in ready");
                    while (true)
                    {
                        byte[] raw = await ReadLine();
                        if (raw == null) return;
                        string line = Encoding.UTF8.GetString(raw).TrimEnd('\r', '\n');
                        if (verbose) Console.WriteLine("C: " + (line.StartsWith("AUTH", StringComparison.OrdinalIgnoreCase) ? "AUTH ..." : line));
                        if (!await Handle(line)) return;
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine("SmtpServer: session failed: " + ex);
            }
        }

        private async Task<bool> Handle(string line)
        {
            string verb = line;
            string arg = "";
            int space = line.IndexOf(' ');
            if (space >= 0) { verb = line.Substring(0, space); arg = line.Substring(space + 1).Trim(); }
            verb = verb.ToUpperInvariant();

            switch (verb)
            {
                case "EHLO":
                    greeted = true;
                    ResetTransaction();
                    await Reply("250-localhost greets " + (arg.Length > 0 ? arg : "client"),
                                "250-SIZE " + MaxMessageBytes,
                                "250-8BITMIME",
                                "250-AUTH LOGIN PLAIN",
                                "250 HELP");
                    return true;
                case "HELO":
                    greeted = true;
                    ResetTransaction();
                    await Reply("250 localhost");
                    return true;
                case "AUTH":
                    await Auth(arg);
                    return true;
                case "MAIL":
                    {
                        if (!greeted) { await Reply("503 5.5.1 Send EHLO/HELO first"); return true; }
                        if (mailFrom != null) { await Reply("503 5.5.1 Sender already given"); return true; }
                        string address;
                        // Any parameters after the address, such as SIZE= or BODY=, are dropped.
                        // So a message larger than the SIZE this server advertises is turned down
                        // only after all of its DATA has been read. A full SMTP server can refuse
                        // it at MAIL from the declared size.
                        if (!TryPath(arg, "FROM:", out address)) { await Reply("501 5.5.4 Syntax: MAIL FROM:<address>"); return true; }
                        mailFrom = address;
                        await Reply("250 2.1.0 Sender OK");
                        return true;
                    }
                case "RCPT":
                    {
                        if (mailFrom == null) { await Reply("503 5.5.1 Need MAIL before RCPT"); return true; }
                        string address;
                        if (!TryPath(arg, "TO:", out address) || address.Length == 0) { await Reply("501 5.5.4 Syntax: RCPT TO:<address>"); return true; }
                        // Any address is taken as a recipient, with no check that its domain or
                        // mailbox is served here and no cap on how many are given. A server that
                        // delivers mail refuses recipients it does not serve.
                        recipients.Add(address);
                        await Reply("250 2.1.5 Recipient OK");
                        return true;
                    }
                case "DATA":
                    {
                        if (mailFrom == null || recipients.Count == 0) { await Reply("503 5.5.1 Need MAIL and RCPT before DATA"); return true; }
                        await Reply("354 Start mail input; end with <CRLF>.<CRLF>");
                        var message = await ReadData();
                        if (message == null) return false;
                        if (message.Length > MaxMessageBytes)
                        {
                            ResetTransaction();
                            await Reply("552 5.3.4 Message too big");
                            return true;
                        }
                        string file = Store(message);
                        Console.WriteLine("SmtpServer: stored message from <" + mailFrom + "> to " + string.Join(", ", recipients.ConvertAll(r => "<" + r + ">")) + " as " + file);
                        ResetTransaction();
                        await Reply("250 2.0.0 OK: queued as " + Path.GetFileNameWithoutExtension(file));
                        return true;
                    }
                case "RSET":
                    ResetTransaction();
                    await Reply("250 2.0.0 OK");
                    return true;
                case "NOOP":
                    await Reply("250 2.0.0 OK");
                    return true;
                case "VRFY":
                    await Reply("252 2.5.2 Cannot VRFY user, but will accept message");
                    return true;
                case "HELP":
                    await Reply("214 Commands: EHLO HELO AUTH MAIL RCPT DATA RSET NOOP VRFY QUIT");
                    return true;
                case "STARTTLS":
                    await Reply("454 4.7.0 TLS not available");
                    return true;
                case "QUIT":
                    await Reply("221 2.0.0 Bye");
                    return false;
                default:
                    await Reply("500 5.5.2 Command not recognized");
                    return true;
            }
        }

        private void ResetTransaction()
        {
            mailFrom = null;
            recipients.Clear();
        }

        /// <summary>Reads "FROM:&lt;addr&gt; params" / "TO:&lt;addr&gt; params" (the brackets are optional).</summary>
        private static bool TryPath(string arg, string prefix, out string address)
        {
            address = null;
            if (!arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return false;
            string rest = arg.Substring(prefix.Length).Trim();
            if (rest.StartsWith("<"))
            {
                int close = rest.IndexOf('>');
                if (close < 0) return false;
                address = rest.Substring(1, close - 1);
            }
            else
            {
                int space = rest.IndexOf(' ');
                address = space < 0 ? rest : rest.Substring(0, space);
            }
            return true;
        }

        private async Task Auth(string arg)
        {
            if (!greeted) { await Reply("503 5.5.1 Send EHLO first"); return; }
            if (user != null) { await Reply("503 5.5.1 Already authenticated"); return; }
            string mechanism = arg;
            string initial = null;
            int space = arg.IndexOf(' ');
            if (space >= 0) { mechanism = arg.Substring(0, space); initial = arg.Substring(space + 1).Trim(); }
            mechanism = mechanism.ToUpperInvariant();

            if (mechanism == "LOGIN")
            {
                string name = initial;
                if (name == null)
                {
                    await Reply("334 VXNlcm5hbWU6"); // "Username:"
                    name = await ReadAuthLine();
                    if (name == null) return;
                }
                await Reply("334 UGFzc3dvcmQ6"); // "Password:"
                string password = await ReadAuthLine();
                if (password == null) return;
                string decoded;
                // Only the user name is decoded and kept. The password line is read but never
                // decoded or checked, so even a password that is not valid Base64 ends in 235.
                if (!TryBase64(name, out decoded)) { await Reply("501 5.5.2 Cannot decode response"); return; }
                user = decoded;
                await Reply("235 2.7.0 Authentication successful");
                return;
            }
            if (mechanism == "PLAIN")
            {
                string response = initial;
                if (response == null)
                {
                    await Reply("334 ");
                    response = await ReadAuthLine();
                    if (response == null) return;
                }
                string decoded;
                if (!TryBase64(response, out decoded)) { await Reply("501 5.5.2 Cannot decode response"); return; }
                var parts = decoded.Split('\0');
                user = parts.Length >= 2 ? parts[1] : decoded;
                await Reply("235 2.7.0 Authentication successful");
                return;
            }
            await Reply("504 5.5.4 Unrecognized authentication type");
        }

        /// <summary>Reads one line of an AUTH exchange; null when the client cancelled with "*" (already answered).</summary>
        private async Task<string> ReadAuthLine()
        {
            byte[] raw = await ReadLine();
            if (raw == null) throw new IOException("connection closed");
            string line = Encoding.ASCII.GetString(raw).TrimEnd('\r', '\n');
            if (line == "*")
            {
                await Reply("501 5.7.0 Authentication cancelled");
                return null;
            }
            return line;
        }

        private static bool TryBase64(string text, out string decoded)
        {
            try
            {
                decoded = Encoding.UTF8.GetString(Convert.FromBase64String(text));
                return true;
            }
            catch (FormatException)
            {
                decoded = null;
                return false;
            }
        }

        /// <summary>Reads the message up to the lone "." line, undoing dot-stuffing; null if the connection closed.</summary>
        private async Task<byte[]> ReadData()
        {
            var message = new MemoryStream();
            while (true)
            {
                byte[] line = await ReadLine();
                if (line == null) return null;
                int length = line.Length;
                bool isEnd = (length == 3 && line[0] == '.' && line[1] == '\r' && line[2] == '\n') || (length == 2 && line[0] == '.' && line[1] == '\n');
                if (isEnd) break;
                int offset = length > 0 && line[0] == '.' ? 1 : 0;
                if (message.Length <= MaxMessageBytes) message.Write(line, offset, length - offset);
            }
            return message.ToArray();
        }

        private string Store(byte[] message)
        {
            int n = Interlocked.Increment(ref messageCounter);
            string name = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + n.ToString("D4") + "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".eml";
            string path = Path.Combine(folder, name);
            var header = new StringBuilder();
            // An SMTP server that accepts a message must add a Received trace line, and none is
            // written here. Besides the envelope headers, the only header added is
            // X-Authenticated-User, and only after a successful AUTH.
            header.Append("Return-Path: <").Append(mailFrom).Append(">\r\n");
            header.Append("X-Envelope-To: ").Append(string.Join(", ", recipients.ConvertAll(r => "<" + r + ">"))).Append("\r\n");
            if (user != null) header.Append("X-Authenticated-User: ").Append(user).Append("\r\n");
            string temp = path + ".tmp";
            using (var file = File.Create(temp))
            {
                byte[] h = Encoding.UTF8.GetBytes(header.ToString());
                file.Write(h, 0, h.Length);
                file.Write(message, 0, message.Length);
            }
            File.Move(temp, path);
            return path;
        }

        private async Task Reply(params string[] lines)
        {
            var text = new StringBuilder();
            foreach (var l in lines)
            {
                text.Append(l).Append("\r\n");
                if (verbose) Console.WriteLine("S: " + l);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
            await stream.WriteAsync(bytes, 0, bytes.Length);
            await stream.FlushAsync();
        }

        /// <summary>Reads one line including its line ending as raw bytes; null at end of stream.</summary>
        private async Task<byte[]> ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                if (bufferStart == bufferEnd)
                {
                    bufferStart = 0;
                    bufferEnd = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (bufferEnd == 0)
                    {
                        bufferEnd = 0;
                        return line.Length > 0 ? line.ToArray() : null;
                    }
                }
                int newline = Array.IndexOf(buffer, (byte)'\n', bufferStart, bufferEnd - bufferStart);
                if (newline >= 0)
                {
                    line.Write(buffer, bufferStart, newline + 1 - bufferStart);
                    bufferStart = newline + 1;
                    return line.ToArray();
                }
                line.Write(buffer, bufferStart, bufferEnd - bufferStart);
                bufferStart = bufferEnd;
                if (line.Length > 1024 * 1024) throw new IOException("line too long");
            }
        }
    }
}
