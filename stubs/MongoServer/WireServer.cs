// Local stand-in MongoDB server for development and tests: the TCP listener and the wire message framing
// (OP_MSG for commands, OP_QUERY/OP_REPLY for the legacy hello/isMaster handshake).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoServer
{
    public class WireServer
    {
        private const int OpReply = 1;
        private const int OpQuery = 2004;
        private const int OpCompressed = 2012;
        private const int OpMsg = 2013;

        private readonly ServerOptions options;
        private readonly Store store;
        private TcpListener listener;
        private int nextRequestId;
        private int nextConnectionId;
        private volatile bool stopping;

        public WireServer(ServerOptions options, Store store)
        {
            this.options = options;
            this.store = store;
        }

        public void Start()
        {
            var address = options.Host == "localhost" ? IPAddress.Loopback : IPAddress.Parse(options.Host);
            listener = new TcpListener(address, options.Port);
            listener.Start();
            Task.Run(AcceptLoop);
        }

        public void Stop()
        {
            stopping = true;
            try { listener.Stop(); } catch { }
        }

        private async Task AcceptLoop()
        {
            while (!stopping)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { if (stopping) return; continue; }
                client.NoDelay = true;
                int id = Interlocked.Increment(ref nextConnectionId);
                _ = Task.Run(() => Serve(client, id));
            }
        }

        private async Task Serve(TcpClient client, int connectionId)
        {
            var session = new Session(connectionId, client.Client.RemoteEndPoint == null ? "" : client.Client.RemoteEndPoint.ToString());
            var handler = new CommandHandler(options, store, session);
            try
            {
                using (client)
                using (var stream = client.GetStream())
                {
                    var header = new byte[16];
                    while (!stopping)
                    {
                        if (!await ReadExactly(stream, header, 16)) return;
                        int length = BitConverter.ToInt32(header, 0);
                        int requestId = BitConverter.ToInt32(header, 4);
                        int opCode = BitConverter.ToInt32(header, 12);
                        if (length < 16 || length > 64 * 1024 * 1024) return;
                        var body = new byte[length - 16];
                        if (!await ReadExactly(stream, body, body.Length)) return;

                        byte[] reply = null;
                        if (opCode == OpMsg) reply = HandleOpMsg(handler, requestId, body);
                        else if (opCode == OpQuery) reply = HandleOpQuery(handler, requestId, body);
                        else if (opCode == OpCompressed)
                        {
                            // Compression is never offered in the handshake, so a client should not send this.
                            Console.Error.WriteLine("MongoServer: OP_COMPRESSED received but not supported; closing connection");
                            return;
                        }
                        else
                        {
                            Console.Error.WriteLine("MongoServer: unsupported opCode " + opCode + "; closing connection");
                            return;
                        }
                        if (reply != null) await stream.WriteAsync(reply, 0, reply.Length);
                    }
                }
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (ObjectDisposedException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MongoServer: connection " + connectionId + " failed: " + ex);
            }
        }

        private static async Task<bool> ReadExactly(Stream stream, byte[] buffer, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = await stream.ReadAsync(buffer, read, count - read);
                if (n == 0) return false;
                read += n;
            }
            return true;
        }

        private byte[] HandleOpMsg(CommandHandler handler, int requestId, byte[] body)
        {
            uint flags = BitConverter.ToUInt32(body, 0);
            bool checksumPresent = (flags & 1) != 0;
            bool moreToCome = (flags & 2) != 0;
            // The trailing CRC-32C checksum is only stepped over here and never verified, whereas
            // a real MongoDB server checks it when the checksumPresent flag is set.
            int end = body.Length - (checksumPresent ? 4 : 0);
            int pos = 4;
            BsonDocument command = null;
            var sequences = new List<KeyValuePair<string, BsonArray>>();
            while (pos < end)
            {
                byte kind = body[pos++];
                if (kind == 0)
                {
                    int docLength = BitConverter.ToInt32(body, pos);
                    command = ReadDocument(body, pos, docLength);
                    pos += docLength;
                }
                else if (kind == 1)
                {
                    int sectionLength = BitConverter.ToInt32(body, pos);
                    int sectionEnd = pos + sectionLength;
                    int p = pos + 4;
                    int nameEnd = Array.IndexOf(body, (byte)0, p);
                    string identifier = Encoding.UTF8.GetString(body, p, nameEnd - p);
                    p = nameEnd + 1;
                    var docs = new BsonArray();
                    while (p < sectionEnd)
                    {
                        int docLength = BitConverter.ToInt32(body, p);
                        docs.Add(ReadDocument(body, p, docLength));
                        p += docLength;
                    }
                    sequences.Add(new KeyValuePair<string, BsonArray>(identifier, docs));
                    pos = sectionEnd;
                }
                else
                {
                    throw new InvalidDataException("unknown OP_MSG section kind " + kind);
                }
            }
            // A message with no kind-0 body section runs as an empty command in this stub, and a
            // second body section silently replaces the first; a real MongoDB server rejects an
            // OP_MSG that does not carry exactly one body section.
            if (command == null) command = new BsonDocument();
            foreach (var seq in sequences) command[seq.Key] = seq.Value;

            // A command without a $db field runs against admin in this stub, while a real MongoDB
            // server rejects an OP_MSG command that lacks $db.
            string db = command.GetValue("$db", "admin").AsString;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            BsonDocument result = handler.Execute(db, command);
            if (moreToCome) return null;

            byte[] doc = result.ToBson();
            if (options.Verbose)
                Console.WriteLine("    -> ok " + result.GetValue("ok", 0) + ", " + doc.Length + " bytes, " + watch.ElapsedMilliseconds + " ms");
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(16 + 4 + 1 + doc.Length);
            w.Write(Interlocked.Increment(ref nextRequestId));
            w.Write(requestId);
            w.Write(OpMsg);
            w.Write(0u);
            w.Write((byte)0);
            w.Write(doc);
            w.Flush();
            return ms.ToArray();
        }

        private byte[] HandleOpQuery(CommandHandler handler, int requestId, byte[] body)
        {
            int pos = 4; // flags
            int nameEnd = Array.IndexOf(body, (byte)0, pos);
            string fullCollectionName = Encoding.UTF8.GetString(body, pos, nameEnd - pos);
            pos = nameEnd + 1;
            pos += 8; // numberToSkip, numberToReturn
            int docLength = BitConverter.ToInt32(body, pos);
            BsonDocument query = ReadDocument(body, pos, docLength);

            BsonDocument result;
            int dot = fullCollectionName.IndexOf('.');
            string db = dot < 0 ? fullCollectionName : fullCollectionName.Substring(0, dot);
            string collection = dot < 0 ? "" : fullCollectionName.Substring(dot + 1);
            if (collection == "$cmd")
            {
                // Legacy commands may come wrapped as { $query: {...}, $readPreference: ... }.
                if (query.ElementCount > 0 && (query.GetElement(0).Name == "$query" || query.GetElement(0).Name == "query")
                    && query[0].IsBsonDocument)
                {
                    query = query[0].AsBsonDocument;
                }
                result = handler.Execute(db, query);
            }
            else
            {
                result = new BsonDocument { { "$err", "OP_QUERY is only supported for commands" }, { "code", 352 }, { "ok", 0.0 } };
            }

            byte[] doc = result.ToBson();
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(16 + 20 + doc.Length);
            w.Write(Interlocked.Increment(ref nextRequestId));
            w.Write(requestId);
            w.Write(OpReply);
            w.Write(8);      // responseFlags: AwaitCapable
            w.Write(0L);     // cursorID
            w.Write(0);      // startingFrom
            w.Write(1);      // numberReturned
            w.Write(doc);
            w.Flush();
            return ms.ToArray();
        }

        private static BsonDocument ReadDocument(byte[] buffer, int offset, int length)
        {
            var bytes = new byte[length];
            Buffer.BlockCopy(buffer, offset, bytes, 0, length);
            return BsonSerializer.Deserialize<BsonDocument>(bytes);
        }
    }

    /// <summary>Per-connection state: the SCRAM conversation and who is authenticated.</summary>
    public class Session
    {
        public readonly int ConnectionId;
        public readonly string Remote;
        public bool Authenticated;
        public string AuthenticatedUser;
        public ScramConversation Conversation;

        public Session(int connectionId, string remote)
        {
            ConnectionId = connectionId;
            Remote = remote;
        }
    }
}
