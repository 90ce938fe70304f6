// Local stand-in MongoDB server for development and tests: runs one command document and builds its reply
// (handshake and SCRAM authentication, CRUD commands, cursors, indexes, aggregate, count, distinct, ...).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using MongoDB.Bson;

namespace MongoServer
{
    public class CommandHandler
    {
        private const int MaxBatchBytes = 15 * 1024 * 1024;
        private static long nextCursorId = 1000;
        private static int nextConversationId;
        private static readonly Dictionary<long, CursorState> Cursors = new Dictionary<long, CursorState>();

        private static readonly HashSet<string> NoAuthCommands = new HashSet<string>(StringComparer.Ordinal)
        {
            "hello", "isMaster", "ismaster", "ping", "buildInfo", "buildinfo", "saslStart", "saslContinue",
            "endSessions", "logout", "whatsmyuri", "connectionStatus", "getnonce"
        };

        private readonly ServerOptions options;
        private readonly Store store;
        private readonly Session session;

        private class CursorState
        {
            public string Ns;
            public List<BsonDocument> Docs;
            public int Position;
            public DateTime LastUsed = DateTime.UtcNow;
        }

        public CommandHandler(ServerOptions options, Store store, Session session)
        {
            this.options = options;
            this.store = store;
            this.session = session;
        }

        public BsonDocument Execute(string db, BsonDocument cmd)
        {
            string name = cmd.ElementCount > 0 ? cmd.GetElement(0).Name : "";
            if (options.Verbose)
                Console.WriteLine("[" + session.ConnectionId + "] " + db + " " + name + " " + Abbreviate(cmd));
            try
            {
                if (options.RequireAuth && !session.Authenticated && !NoAuthCommands.Contains(name))
                    throw new MongoCommandException(13, "Unauthorized", "Command " + name + " requires authentication");
                BsonDocument reply;
                switch (name)
                {
                    case "hello":
                    case "isMaster":
                    case "ismaster": reply = Hello(name, cmd); break;
                    case "saslStart": reply = SaslStart(db, cmd); break;
                    case "saslContinue": reply = SaslContinue(cmd); break;
                    default:
                        lock (store.Lock) reply = Dispatch(name, db, cmd);
                        break;
                }
                if (!reply.Contains("ok")) reply["ok"] = 1.0;
                return reply;
            }
            catch (MongoCommandException ex)
            {
                return Error(ex.Code, ex.CodeName, ex.Message);
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is KeyNotFoundException || ex is FormatException
                                       || ex is ArgumentException || ex is NotSupportedException)
            {
                return Error(14, "TypeMismatch", "bad command '" + name + "': " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("MongoServer: command " + name + " failed: " + ex);
                return Error(1, "InternalError", ex.Message);
            }
        }

        private static string Abbreviate(BsonDocument cmd)
        {
            var shown = new BsonDocument();
            foreach (var e in cmd)
            {
                if (e.Name == "$db" || e.Name == "lsid" || e.Name == "$clusterTime" || e.Name == "client") continue;
                if (e.Name == "payload" || e.Name == "speculativeAuthenticate") { shown[e.Name] = "..."; continue; }
                if (e.Value.IsBsonArray && e.Value.AsBsonArray.Count > 2)
                {
                    var a = e.Value.AsBsonArray;
                    shown[e.Name] = new BsonArray { a[0], "... " + a.Count + " items" };
                    continue;
                }
                shown[e.Name] = e.Value;
            }
            string text = shown.ToJson();
            return text.Length > 400 ? text.Substring(0, 400) + "..." : text;
        }

        private static BsonDocument Error(int code, string codeName, string message)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", message }, { "code", code }, { "codeName", codeName } };
        }

        private BsonDocument Dispatch(string name, string db, BsonDocument cmd)
        {
            switch (name)
            {
                case "ping": return new BsonDocument();
                case "buildInfo":
                case "buildinfo":
                    // buildInfo gives fixed values whatever the store holds, while a real MongoDB
                    // server reports its own build. Clients that pick features by server version
                    // will see these numbers here.
                    return new BsonDocument
                    {
                        { "version", "6.0.0" }, { "gitVersion", "stand-in" }, { "versionArray", new BsonArray { 6, 0, 0, 0 } },
                        { "bits", 64 }, { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "storageEngines", new BsonArray { "inMemory" } }
                    };
                // These session commands change nothing here and just reply ok, while a real
                // server ends, refreshes or kills the named sessions. Logout here also leaves
                // session.Authenticated set.
                case "endSessions":
                case "refreshSessions":
                case "killAllSessions":
                case "logout":
                    return new BsonDocument();
                case "getLastError":
                case "getlasterror":
                    return new BsonDocument { { "n", 0 }, { "err", BsonNull.Value } };
                case "whatsmyuri": return new BsonDocument("you", session.Remote);
                case "connectionStatus":
                    // An authenticated connection is always reported as having the root role on
                    // admin, whatever the user. A real server lists the user's actual database and
                    // roles.
                    return new BsonDocument("authInfo", new BsonDocument
                    {
                        { "authenticatedUsers", session.Authenticated
                            ? new BsonArray { new BsonDocument { { "user", session.AuthenticatedUser }, { "db", "admin" } } } : new BsonArray() },
                        { "authenticatedUserRoles", session.Authenticated
                            ? new BsonArray { new BsonDocument { { "role", "root" }, { "db", "admin" } } } : new BsonArray() }
                    });
                case "listDatabases": return ListDatabases(cmd);
                case "listCollections": return ListCollections(db, cmd);
                case "create": return Create(db, cmd);
                case "drop": return Drop(db, cmd);
                case "dropDatabase": return DropDatabase(db);
                case "createIndexes": return CreateIndexes(db, cmd);
                case "listIndexes": return ListIndexes(db, cmd);
                case "dropIndexes":
                case "deleteIndexes": return DropIndexes(db, cmd);
                case "find": return Find(db, cmd);
                case "getMore": return GetMore(cmd);
                case "killCursors": return KillCursors(cmd);
                case "aggregate": return Aggregate(db, cmd);
                case "count": return Count(db, cmd);
                case "distinct": return Distinct(db, cmd);
                case "insert": return Insert(db, cmd);
                case "update": return Update(db, cmd);
                case "delete": return Delete(db, cmd);
                case "findAndModify":
                case "findandmodify": return FindAndModify(db, cmd);
                // dbStats here returns only the database name and the counts of collections and
                // documents. A real server also reports sizes, index counts and more, and those
                // fields are missing here rather than zero.
                case "dbStats":
                    {
                        Dictionary<string, Collection> collections;
                        store.Databases.TryGetValue(db, out collections);
                        return new BsonDocument
                        {
                            { "db", db },
                            { "collections", collections == null ? 0 : collections.Count },
                            { "objects", collections == null ? 0 : collections.Values.Sum(c => c.Documents.Count) }
                        };
                    }
                case "":
                    throw new MongoCommandException(59, "CommandNotFound", "empty command");
                default:
                    throw new MongoCommandException(59, "CommandNotFound", "no such command: '" + name + "' (not supported by this stand-in server)");
            }
        }

        // ---- handshake and authentication ----

        private BsonDocument Hello(string name, BsonDocument cmd)
        {
            var reply = new BsonDocument();
            if (cmd.Contains("helloOk")) reply["helloOk"] = true;
            if (name == "hello") reply["isWritablePrimary"] = true;
            else reply["ismaster"] = true;
            reply["maxBsonObjectSize"] = 16 * 1024 * 1024;
            reply["maxMessageSizeBytes"] = 48000000;
            reply["maxWriteBatchSize"] = 100000;
            reply["localTime"] = new BsonDateTime(DateTime.UtcNow);
            reply["logicalSessionTimeoutMinutes"] = 30;
            reply["connectionId"] = session.ConnectionId;
            reply["minWireVersion"] = 0;
            reply["maxWireVersion"] = 17;
            reply["readOnly"] = false;

            BsonValue mechsFor;
            if (cmd.TryGetValue("saslSupportedMechs", out mechsFor) && mechsFor.IsString)
            {
                string userPart = mechsFor.AsString;
                int dot = userPart.IndexOf('.');
                if (dot >= 0) userPart = userPart.Substring(dot + 1);
                // The prefix before the first dot is dropped and only the one configured user name
                // is recognised, so that name under any database gets the SCRAM mechanisms. A real
                // server looks the user up in the named database.
                if (userPart == options.User) reply["saslSupportedMechs"] = new BsonArray { "SCRAM-SHA-1", "SCRAM-SHA-256" };
            }

            BsonValue speculative;
            if (cmd.TryGetValue("speculativeAuthenticate", out speculative) && speculative.IsBsonDocument)
            {
                var start = speculative.AsBsonDocument;
                string mech = start.GetValue("mechanism", "").AsString;
                if (start.Contains("saslStart") && (mech == "SCRAM-SHA-256" || mech == "SCRAM-SHA-1"))
                {
                    try
                    {
                        var startReply = SaslStart(start.GetValue("db", "admin").AsString, start);
                        reply["speculativeAuthenticate"] = startReply;
                    }
                    catch (MongoCommandException)
                    {
                        // Leaving speculativeAuthenticate out makes the client run the normal conversation.
                    }
                }
            }
            reply["ok"] = 1.0;
            return reply;
        }

        private static byte[] PayloadBytes(BsonValue payload)
        {
            if (payload == null) return new byte[0];
            if (payload.IsBsonBinaryData) return payload.AsBsonBinaryData.Bytes;
            if (payload.IsString) return Encoding.UTF8.GetBytes(payload.AsString);
            return new byte[0];
        }

        private BsonDocument SaslStart(string db, BsonDocument cmd)
        {
            string mechanism = cmd.GetValue("mechanism", "").AsString;
            if (mechanism != "SCRAM-SHA-256" && mechanism != "SCRAM-SHA-1")
                throw new MongoCommandException(2, "BadValue", "Unsupported mechanism " + mechanism + " (this stand-in server supports SCRAM-SHA-256 and SCRAM-SHA-1)");
            var conversation = new ScramConversation(Interlocked.Increment(ref nextConversationId), mechanism);
            string serverFirst;
            try
            {
                serverFirst = conversation.Start(Encoding.UTF8.GetString(PayloadBytes(cmd.GetValue("payload", BsonNull.Value))));
            }
            catch (ScramException ex)
            {
                Console.Error.WriteLine("MongoServer: authentication failed: " + ex.Message);
                throw new MongoCommandException(18, "AuthenticationFailed", "Authentication failed.");
            }
            session.Conversation = conversation;
            var saslOptions = cmd.GetValue("options", new BsonDocument());
            conversation.Done = false;
            skipEmptyExchange = saslOptions.IsBsonDocument && BsonUtil.ToBool(saslOptions.AsBsonDocument.GetValue("skipEmptyExchange", false), false);
            return new BsonDocument
            {
                { "conversationId", conversation.ConversationId },
                { "done", false },
                { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(serverFirst)) }
            };
        }

        private bool skipEmptyExchange;

        private BsonDocument SaslContinue(BsonDocument cmd)
        {
            var conversation = session.Conversation;
            if (conversation == null || conversation.ConversationId != (int)BsonUtil.ToLong(cmd.GetValue("conversationId", 0), 0))
                throw new MongoCommandException(17, "ProtocolError", "No SASL session state found");
            if (conversation.ProofVerified)
            {
                // The empty final exchange of a client that did not ask to skip it.
                session.Conversation = null;
                return new BsonDocument
                {
                    { "conversationId", conversation.ConversationId }, { "done", true }, { "payload", new BsonBinaryData(new byte[0]) }
                };
            }
            string serverFinal;
            try
            {
                serverFinal = conversation.Finish(Encoding.UTF8.GetString(PayloadBytes(cmd.GetValue("payload", BsonNull.Value))),
                    options.User, options.Password);
            }
            catch (ScramException ex)
            {
                session.Conversation = null;
                Console.Error.WriteLine("MongoServer: authentication failed for user '" + conversation.UserName + "': " + ex.Message);
                throw new MongoCommandException(18, "AuthenticationFailed", "Authentication failed.");
            }
            session.Authenticated = true;
            session.AuthenticatedUser = conversation.UserName;
            if (skipEmptyExchange) session.Conversation = null;
            return new BsonDocument
            {
                { "conversationId", conversation.ConversationId },
                { "done", skipEmptyExchange },
                { "payload", new BsonBinaryData(Encoding.UTF8.GetBytes(serverFinal)) }
            };
        }

        // ---- cursors ----

        private static string CollectionName(BsonDocument cmd, string commandName)
        {
            var v = cmd[commandName];
            if (!v.IsString)
                throw new MongoCommandException(73, "InvalidNamespace", "collection name has invalid type " + v.BsonType);
            return v.AsString;
        }

        private static int TakeCount(List<BsonDocument> docs, int start, long batchSize)
        {
            int count = 0;
            long bytes = 0;
            for (int i = start; i < docs.Count; i++)
            {
                if (batchSize >= 0 && count >= batchSize) break;
                bytes += docs[i].ToBson().Length;
                if (count > 0 && bytes > MaxBatchBytes) break;
                count++;
            }
            return count;
        }

        private static BsonDocument CursorReply(string ns, List<BsonDocument> docs, long batchSize, bool singleBatch)
        {
            int take = TakeCount(docs, 0, batchSize);
            long id = 0;
            if (take < docs.Count && !singleBatch)
            {
                // Like the server's cursor timeout: cursors left idle for 10 minutes are dropped.
                var cutoff = DateTime.UtcNow.AddMinutes(-10);
                // Idle cursors are pruned only here, when another cursor is opened, while a real
                // server reaps them in the background. Here an idle cursor can outlive 10 minutes
                // and still answer getMore if no new cursor was made in the meantime.
                foreach (var stale in Cursors.Where(k => k.Value.LastUsed < cutoff).Select(k => k.Key).ToList()) Cursors.Remove(stale);
                id = Interlocked.Increment(ref nextCursorId);
                Cursors[id] = new CursorState { Ns = ns, Docs = docs, Position = take };
            }
            return new BsonDocument
            {
                { "cursor", new BsonDocument
                    {
                        { "firstBatch", new BsonArray(docs.Take(take)) },
                        { "id", new BsonInt64(id) },
                        { "ns", ns }
                    }
                }
            };
        }

        private static long BatchSizeOf(BsonDocument doc)
        {
            BsonValue v;
            if (doc != null && doc.TryGetValue("batchSize", out v) && v.IsNumeric) return v.ToInt64();
            // Without batchSize, the first batch takes every document up to the byte limit. A real
            // server's find and aggregate default to at most 101 documents in the first batch, so
            // code tested here may never issue the getMore that a real server would need.
            return -1;
        }

        private BsonDocument GetMore(BsonDocument cmd)
        {
            long id = cmd["getMore"].ToInt64();
            CursorState cursor;
            if (!Cursors.TryGetValue(id, out cursor))
                throw new MongoCommandException(43, "CursorNotFound", "cursor id " + id + " not found");
            cursor.LastUsed = DateTime.UtcNow;
            int take = TakeCount(cursor.Docs, cursor.Position, BatchSizeOf(cmd));
            var batch = cursor.Docs.Skip(cursor.Position).Take(take).ToList();
            cursor.Position += take;
            long nextId = id;
            if (cursor.Position >= cursor.Docs.Count)
            {
                Cursors.Remove(id);
                nextId = 0;
            }
            return new BsonDocument
            {
                { "cursor", new BsonDocument { { "nextBatch", new BsonArray(batch) }, { "id", new BsonInt64(nextId) }, { "ns", cursor.Ns } } }
            };
        }

        private BsonDocument KillCursors(BsonDocument cmd)
        {
            var killed = new BsonArray();
            var notFound = new BsonArray();
            foreach (var idValue in cmd.GetValue("cursors", new BsonArray()).AsBsonArray)
            {
                long id = idValue.ToInt64();
                if (Cursors.Remove(id)) killed.Add(new BsonInt64(id));
                else notFound.Add(new BsonInt64(id));
            }
            return new BsonDocument
            {
                { "cursorsKilled", killed }, { "cursorsNotFound", notFound }, { "cursorsAlive", new BsonArray() }, { "cursorsUnknown", new BsonArray() }
            };
        }

        // ---- databases, collections and indexes ----

        private BsonDocument ListDatabases(BsonDocument cmd)
        {
            var list = new BsonArray();
            var filter = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
            bool nameOnly = BsonUtil.ToBool(cmd.GetValue("nameOnly", false), false);
            foreach (var db in store.Databases.OrderBy(d => d.Key, StringComparer.Ordinal))
            {
                var entry = nameOnly
                    ? new BsonDocument("name", db.Key)
                    : new BsonDocument { { "name", db.Key }, { "sizeOnDisk", 0L }, { "empty", db.Value.Values.All(c => c.Documents.Count == 0) } };
                if (Matcher.Matches(entry, filter)) list.Add(entry);
            }
            return new BsonDocument { { "databases", list }, { "totalSize", 0L } };
        }

        private BsonDocument ListCollections(string db, BsonDocument cmd)
        {
            var filter = cmd.GetValue("filter", new BsonDocument()).AsBsonDocument;
            bool nameOnly = BsonUtil.ToBool(cmd.GetValue("nameOnly", false), false);
            var docs = new List<BsonDocument>();
            Dictionary<string, Collection> collections;
            if (store.Databases.TryGetValue(db, out collections))
            {
                foreach (var c in collections.Values.OrderBy(c => c.Name, StringComparer.Ordinal))
                {
                    // Collection options here always come back empty and info carries no uuid,
                    // because create keeps no options. A real server returns the options the
                    // collection was made with and its uuid.
                    var entry = nameOnly
                        ? new BsonDocument { { "name", c.Name }, { "type", "collection" } }
                        : new BsonDocument
                        {
                            { "name", c.Name }, { "type", "collection" }, { "options", new BsonDocument() },
                            { "info", new BsonDocument("readOnly", false) },
                            { "idIndex", new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } } }
                        };
                    if (Matcher.Matches(entry, filter)) docs.Add(entry);
                }
            }
            return CursorReply(db + ".$cmd.listCollections", docs, BatchSizeOf(cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument), false);
        }

        private BsonDocument Create(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "create");
            if (store.GetCollection(db, name, false) != null)
                throw new MongoCommandException(48, "NamespaceExists", "Collection " + db + "." + name + " already exists.");
            // Options in the create command, such as capped, validator or collation, are ignored
            // and the collection is made plain, where a real server would apply them.
            store.GetCollection(db, name, true);
            store.MarkDirty();
            return new BsonDocument();
        }

        private BsonDocument Drop(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "drop");
            var c = store.GetCollection(db, name, false);
            if (c == null) return new BsonDocument();
            store.Databases[db].Remove(name);
            store.MarkDirty();
            return new BsonDocument { { "nIndexesWas", c.Indexes.Count }, { "ns", c.Namespace } };
        }

        private BsonDocument DropDatabase(string db)
        {
            store.Databases.Remove(db);
            store.MarkDirty();
            return new BsonDocument("dropped", db);
        }

        private BsonDocument CreateIndexes(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "createIndexes");
            bool created = store.GetCollection(db, name, false) == null;
            var c = store.GetCollection(db, name, true);
            int before = c.Indexes.Count;
            foreach (var spec in cmd["indexes"].AsBsonArray)
            {
                var s = spec.AsBsonDocument;
                if (!s.Contains("key") || !s["key"].IsBsonDocument || s["key"].AsBsonDocument.ElementCount == 0)
                    throw new MongoCommandException(67, "CannotCreateIndex", "index spec needs a non-empty 'key' document");
                c.AddIndex(s);
            }
            store.MarkDirty();
            var reply = new BsonDocument
            {
                { "numIndexesBefore", before }, { "numIndexesAfter", c.Indexes.Count }, { "createdCollectionAutomatically", created }
            };
            if (before == c.Indexes.Count) reply["note"] = "all indexes already exist";
            return reply;
        }

        private BsonDocument ListIndexes(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "listIndexes");
            var c = store.GetCollection(db, name, false);
            if (c == null) throw new MongoCommandException(26, "NamespaceNotFound", "ns does not exist: " + db + "." + name);
            return CursorReply(c.Namespace, c.Indexes.Select(i => i.Spec).ToList(),
                BatchSizeOf(cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument), false);
        }

        private BsonDocument DropIndexes(string db, BsonDocument cmd)
        {
            string name = cmd.GetElement(0).Value.AsString;
            var c = store.GetCollection(db, name, false);
            if (c == null) throw new MongoCommandException(26, "NamespaceNotFound", "ns not found " + db + "." + name);
            int before = c.Indexes.Count;
            var index = cmd["index"];
            if (index.IsString && index.AsString == "*") c.Indexes.RemoveAll(i => i.Name != "_id_");
            else
            {
                var names = index.IsBsonArray ? index.AsBsonArray.Select(v => v.AsString).ToList() : null;
                var found = c.Indexes.Where(i => index.IsString ? i.Name == index.AsString
                    : names != null ? names.Contains(i.Name) : i.Key.Equals(index.AsBsonDocument)).ToList();
                if (found.Count == 0) throw new MongoCommandException(27, "IndexNotFound", "index not found with name [" + index + "]");
                if (found.Any(i => i.Name == "_id_")) throw new MongoCommandException(72, "InvalidOptions", "cannot drop _id index");
                foreach (var i in found) c.Indexes.Remove(i);
            }
            store.MarkDirty();
            return new BsonDocument("nIndexesWas", before);
        }

        // ---- reads ----

        private List<BsonDocument> Matching(Collection c, BsonDocument filter)
        {
            if (c == null) return new List<BsonDocument>();
            return (c.CandidatesFor(filter) ?? c.Documents).Where(d => Matcher.Matches(d, filter)).ToList();
        }

        private static BsonDocument DocArg(BsonDocument cmd, string name)
        {
            BsonValue v;
            if (!cmd.TryGetValue(name, out v) || v.IsBsonNull) return null;
            if (!v.IsBsonDocument) throw new MongoCommandException(14, "TypeMismatch", "'" + name + "' must be a document");
            return v.AsBsonDocument;
        }

        private BsonDocument Find(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "find");
            var c = store.GetCollection(db, name, false);
            var docs = Matching(c, DocArg(cmd, "filter"));
            docs = Query.Sort(docs, DocArg(cmd, "sort"));
            long skip = BsonUtil.ToLong(cmd.GetValue("skip", 0), 0);
            long limit = BsonUtil.ToLong(cmd.GetValue("limit", 0), 0);
            bool singleBatch = BsonUtil.ToBool(cmd.GetValue("singleBatch", false), false);
            if (limit < 0) { limit = -limit; singleBatch = true; }
            IEnumerable<BsonDocument> result = docs;
            if (skip > 0) result = result.Skip((int)skip);
            if (limit > 0) result = result.Take((int)limit);
            var projection = DocArg(cmd, "projection");
            if (projection != null) result = result.Select(d => Query.Project(d, projection));
            return CursorReply(db + "." + name, result.ToList(), BatchSizeOf(cmd), singleBatch);
        }

        private BsonDocument Aggregate(string db, BsonDocument cmd)
        {
            var target = cmd["aggregate"];
            // Pipelines run with aggregate: 1, such as $currentOp or $documents, are refused here,
            // though a real server runs them against the database.
            if (!target.IsString)
                throw new MongoCommandException(2, "BadValue", "database-level aggregation is not supported by this stand-in server");
            string name = target.AsString;
            var pipeline = cmd["pipeline"].AsBsonArray;
            foreach (var stage in pipeline)
            {
                string stageName = stage.AsBsonDocument.GetElement(0).Name;
                // $out and $merge are refused outright, where a real server would write the
                // pipeline's results to a collection.
                if (stageName == "$out" || stageName == "$merge")
                    throw new MongoCommandException(40324, "Location40324", stageName + " is not supported by this stand-in server");
            }
            var c = store.GetCollection(db, name, false);
            var input = c == null ? new List<BsonDocument>() : c.Documents.ToList();
            var result = Query.RunPipeline(store, db, input, pipeline);
            return CursorReply(db + "." + name, result, BatchSizeOf(cmd.GetValue("cursor", new BsonDocument()).AsBsonDocument), false);
        }

        private BsonDocument Count(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "count");
            var c = store.GetCollection(db, name, false);
            long n = Matching(c, DocArg(cmd, "query")).Count;
            long skip = BsonUtil.ToLong(cmd.GetValue("skip", 0), 0);
            long limit = Math.Abs(BsonUtil.ToLong(cmd.GetValue("limit", 0), 0));
            n = Math.Max(0, n - skip);
            if (limit > 0) n = Math.Min(n, limit);
            return new BsonDocument("n", n <= int.MaxValue ? new BsonInt32((int)n) : new BsonInt64(n));
        }

        private BsonDocument Distinct(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "distinct");
            string key = cmd["key"].AsString;
            var c = store.GetCollection(db, name, false);
            var values = new BsonArray();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var d in Matching(c, DocArg(cmd, "query")))
            {
                foreach (var v in BsonUtil.Resolve(d, key))
                {
                    var items = v.IsBsonArray ? v.AsBsonArray.ToList() : new List<BsonValue> { v };
                    foreach (var item in items)
                        if (seen.Add(BsonUtil.KeyString(item))) values.Add(item);
                }
            }
            return new BsonDocument("values", new BsonArray(values.OrderBy(v => v, Comparer<BsonValue>.Create(BsonUtil.Compare))));
        }

        // ---- writes ----

        private static BsonDocument WriteError(int index, MongoCommandException ex)
        {
            var e = new BsonDocument { { "index", index }, { "code", ex.Code }, { "errmsg", ex.Message } };
            if (ex.Extra != null) e.AddRange(ex.Extra);
            return e;
        }

        /// <summary>
        /// writeConcern and transaction fields such as txnNumber are not read in any write command
        /// here. Every write takes effect at once and no writeConcernError is ever returned, where
        /// a real server honours both.
        /// </summary>
        private BsonDocument Insert(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "insert");
            var c = store.GetCollection(db, name, true);
            bool ordered = BsonUtil.ToBool(cmd.GetValue("ordered", true), true);
            var documents = cmd.GetValue("documents", new BsonArray()).AsBsonArray;
            int n = 0;
            var errors = new BsonArray();
            for (int i = 0; i < documents.Count; i++)
            {
                try
                {
                    c.Insert(documents[i].AsBsonDocument);
                    n++;
                }
                catch (Exception ex) when (ex is MongoCommandException || ex is InvalidCastException || ex is KeyNotFoundException
                                           || ex is FormatException || ex is ArgumentException)
                {
                    var error = ex as MongoCommandException ?? new MongoCommandException(14, "TypeMismatch", ex.Message);
                    errors.Add(WriteError(i, error));
                    if (ordered) break;
                }
            }
            store.MarkDirty();
            var reply = new BsonDocument("n", n);
            if (errors.Count > 0) reply["writeErrors"] = errors;
            return reply;
        }

        private BsonDocument ApplyUpdate(BsonDocument original, BsonValue update, bool isInsert)
        {
            if (update.IsBsonArray)
            {
                var result = Query.RunPipeline(store, "", new List<BsonDocument> { original }, update.AsBsonArray)[0];
                BsonValue oldId, newId;
                if (!isInsert && original.TryGetValue("_id", out oldId)
                    && (!result.TryGetValue("_id", out newId) || !BsonUtil.ValueEquals(oldId, newId)))
                    throw new MongoCommandException(66, "ImmutableField", "the (immutable) field '_id' was found to have been altered");
                return BsonUtil.WithIdFirst(result);
            }
            var doc = update.AsBsonDocument;
            if (Updater.IsOperatorUpdate(doc)) return BsonUtil.WithIdFirst(Updater.Apply(original, doc, isInsert));
            return Updater.Replace(isInsert ? null : original, doc);
        }

        private static bool IsReplacement(BsonValue update)
        {
            return update.IsBsonDocument && !Updater.IsOperatorUpdate(update.AsBsonDocument);
        }

        /// <summary>Builds and inserts the document of an upsert that matched nothing; returns it.</summary>
        private BsonDocument UpsertInsert(Collection c, BsonDocument filter, BsonValue update)
        {
            var seed = new BsonDocument();
            BsonDocument doc;
            if (IsReplacement(update))
            {
                doc = (BsonDocument)update.AsBsonDocument.DeepClone();
                if (!doc.Contains("_id"))
                {
                    Matcher.CollectEqualities(filter, seed);
                    if (seed.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", seed["_id"]));
                }
            }
            else
            {
                Matcher.CollectEqualities(filter, seed);
                doc = ApplyUpdate(seed, update, true);
            }
            c.Insert(doc);
            return doc;
        }

        private BsonDocument Update(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "update");
            var c = store.GetCollection(db, name, true);
            bool ordered = BsonUtil.ToBool(cmd.GetValue("ordered", true), true);
            var updates = cmd.GetValue("updates", new BsonArray()).AsBsonArray;
            int n = 0, modified = 0;
            var upserted = new BsonArray();
            var errors = new BsonArray();
            for (int i = 0; i < updates.Count; i++)
            {
                var u = updates[i].AsBsonDocument;
                try
                {
                    var filter = DocArg(u, "q") ?? new BsonDocument();
                    var update = u["u"];
                    bool multi = BsonUtil.ToBool(u.GetValue("multi", false), false);
                    bool upsert = BsonUtil.ToBool(u.GetValue("upsert", false), false);
                    if (multi && IsReplacement(update))
                        throw new MongoCommandException(9, "FailedToParse", "multi update is not supported for replacement-style update");

                    var positions = c.MatchingPositions(filter, multi);
                    if (positions.Count == 0)
                    {
                        if (upsert)
                        {
                            var doc = UpsertInsert(c, filter, update);
                            n++;
                            upserted.Add(new BsonDocument { { "index", i }, { "_id", doc["_id"] } });
                        }
                        continue;
                    }
                    foreach (int p in positions)
                    {
                        var original = c.Documents[p];
                        var updated = ApplyUpdate(original, update, false);
                        n++;
                        if (!updated.Equals(original))
                        {
                            c.ReplaceAt(p, updated);
                            modified++;
                        }
                    }
                }
                catch (Exception ex) when (ex is MongoCommandException || ex is InvalidCastException || ex is KeyNotFoundException
                                           || ex is FormatException || ex is ArgumentException)
                {
                    var error = ex as MongoCommandException ?? new MongoCommandException(14, "TypeMismatch", ex.Message);
                    errors.Add(WriteError(i, error));
                    if (ordered) break;
                }
            }
            store.MarkDirty();
            var reply = new BsonDocument { { "n", n }, { "nModified", modified } };
            if (upserted.Count > 0) reply["upserted"] = upserted;
            if (errors.Count > 0) reply["writeErrors"] = errors;
            return reply;
        }

        private BsonDocument Delete(string db, BsonDocument cmd)
        {
            string name = CollectionName(cmd, "delete");
            var c = store.GetCollection(db, name, false);
            bool ordered = BsonUtil.ToBool(cmd.GetValue("ordered", true), true);
            var deletes = cmd.GetValue("deletes", new BsonArray()).AsBsonArray;
            int n = 0;
            var errors = new BsonArray();
            for (int i = 0; i < deletes.Count; i++)
            {
                var d = deletes[i].AsBsonDocument;
                try
                {
                    if (c == null) continue;
                    var filter = DocArg(d, "q") ?? new BsonDocument();
                    long limit = BsonUtil.ToLong(d.GetValue("limit", 0), 0);
                    var positions = c.MatchingPositions(filter, limit != 1);
                    c.RemovePositions(positions);
                    n += positions.Count;
                }
                catch (Exception ex) when (ex is MongoCommandException || ex is InvalidCastException || ex is KeyNotFoundException
                                           || ex is FormatException || ex is ArgumentException)
                {
                    var error = ex as MongoCommandException ?? new MongoCommandException(14, "TypeMismatch", ex.Message);
                    errors.Add(WriteError(i, error));
                    if (ordered) break;
                }
            }
            store.MarkDirty();
            var reply = new BsonDocument("n", n);
            if (errors.Count > 0) reply["writeErrors"] = errors;
            return reply;
        }

        private BsonDocument FindAndModify(string db, BsonDocument cmd)
        {
            string name = cmd.GetElement(0).Value.AsString;
            var c = store.GetCollection(db, name, true);
            var filter = DocArg(cmd, "query") ?? new BsonDocument();
            bool remove = BsonUtil.ToBool(cmd.GetValue("remove", false), false);
            bool returnNew = BsonUtil.ToBool(cmd.GetValue("new", false), false);
            bool upsert = BsonUtil.ToBool(cmd.GetValue("upsert", false), false);
            var fields = DocArg(cmd, "fields");
            BsonValue update;
            cmd.TryGetValue("update", out update);
            if (!remove && update == null)
                throw new MongoCommandException(9, "FailedToParse", "Either an update or remove=true must be specified");

            var candidates = Query.Sort(Matching(c, filter), DocArg(cmd, "sort"));
            var target = candidates.FirstOrDefault();
            var lastError = new BsonDocument();
            BsonValue value = BsonNull.Value;
            if (target == null)
            {
                if (!remove && upsert)
                {
                    var doc = UpsertInsert(c, filter, update);
                    lastError["n"] = 1;
                    lastError["updatedExisting"] = false;
                    lastError["upserted"] = doc["_id"];
                    if (returnNew) value = fields == null ? doc : Query.Project(doc, fields);
                }
                else
                {
                    lastError["n"] = 0;
                    if (!remove) lastError["updatedExisting"] = false;
                }
            }
            else
            {
                int position = c.PositionOf(target);
                if (remove)
                {
                    c.RemoveAt(position);
                    lastError["n"] = 1;
                    value = fields == null ? target : Query.Project(target, fields);
                }
                else
                {
                    var updated = ApplyUpdate(target, update, false);
                    if (!updated.Equals(target)) c.ReplaceAt(position, updated);
                    lastError["n"] = 1;
                    lastError["updatedExisting"] = true;
                    var shown = returnNew ? updated : target;
                    value = fields == null ? shown : Query.Project(shown, fields);
                }
            }
            store.MarkDirty();
            return new BsonDocument { { "lastErrorObject", lastError }, { "value", value } };
        }
    }
}
