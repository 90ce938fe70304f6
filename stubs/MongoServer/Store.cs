// Local stand-in MongoDB server for development and tests: the in-memory databases, collections and indexes
// (unique indexes are enforced), optionally saved to and loaded from one extended-JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace MongoServer
{
    /// <summary>
    /// Holds every database as a dictionary of collections in memory, with Lock taken by Load and
    /// Save. When a data file is given, a timer writes the whole store as canonical extended JSON
    /// every two seconds after MarkDirty, and Load replays that file through GetCollection,
    /// AddIndex and Insert. Unlike a real server's storage, a write reaches disk only at the next
    /// save. Only unique indexes keep lookup entries; other indexes are kept as specs and change no
    /// query.
    /// </summary>
    public class Store
    {
        public readonly object Lock = new object();
        public readonly Dictionary<string, Dictionary<string, Collection>> Databases =
            new Dictionary<string, Dictionary<string, Collection>>(StringComparer.Ordinal);
        private readonly string dataFile;
        private bool dirty;
        private Timer saveTimer;

        public Store(string dataFile)
        {
            this.dataFile = dataFile;
            if (dataFile != null) saveTimer = new Timer(_ => { if (dirty) Save(); }, null, 2000, 2000);
        }

        public void MarkDirty()
        {
            dirty = true;
        }

        public Collection GetCollection(string db, string name, bool create)
        {
            Dictionary<string, Collection> collections;
            if (!Databases.TryGetValue(db, out collections))
            {
                if (!create) return null;
                collections = new Dictionary<string, Collection>(StringComparer.Ordinal);
                Databases[db] = collections;
            }
            Collection collection;
            if (!collections.TryGetValue(name, out collection))
            {
                if (!create) return null;
                collection = new Collection(db, name);
                collections[name] = collection;
            }
            return collection;
        }

        public void Load()
        {
            if (dataFile == null || !File.Exists(dataFile)) return;
            var root = BsonDocument.Parse(File.ReadAllText(dataFile));
            lock (Lock)
            {
                foreach (var dbElement in root)
                {
                    foreach (var collElement in dbElement.Value.AsBsonDocument)
                    {
                        var c = GetCollection(dbElement.Name, collElement.Name, true);
                        var stored = collElement.Value.AsBsonDocument;
                        foreach (var index in stored.GetValue("indexes", new BsonArray()).AsBsonArray)
                        {
                            if (index["name"].AsString != "_id_") c.AddIndex(index.AsBsonDocument);
                        }
                        foreach (var doc in stored.GetValue("documents", new BsonArray()).AsBsonArray)
                            c.Insert(doc.AsBsonDocument);
                    }
                }
            }
            Console.WriteLine("MongoServer: loaded " + dataFile);
        }

        public void Save()
        {
            if (dataFile == null) return;
            string json;
            lock (Lock)
            {
                dirty = false;
                var root = new BsonDocument();
                foreach (var db in Databases)
                {
                    var dbDoc = new BsonDocument();
                    foreach (var c in db.Value.Values)
                    {
                        dbDoc[c.Name] = new BsonDocument
                        {
                            { "indexes", new BsonArray(c.Indexes.Select(i => i.Spec)) },
                            { "documents", new BsonArray(c.Documents) }
                        };
                    }
                    root[db.Key] = dbDoc;
                }
                json = root.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.CanonicalExtendedJson, Indent = true });
            }
            string dir = Path.GetDirectoryName(Path.GetFullPath(dataFile));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            string temp = dataFile + ".tmp";
            File.WriteAllText(temp, json);
            File.Move(temp, dataFile, true);
        }
    }

    public class IndexInfo
    {
        public string Name;
        public BsonDocument Key;
        public bool Unique;
        public bool Sparse;
        public BsonDocument PartialFilter;
        public BsonDocument Spec;
        public Dictionary<string, BsonDocument> Entries; // unique indexes only: key string -> document
        public bool HasArrayKeys; // some document holds an array under the key, so lookups by one value are not exact
    }

    public class Collection
    {
        public readonly string Db;
        public readonly string Name;
        public readonly List<BsonDocument> Documents = new List<BsonDocument>();
        public readonly List<IndexInfo> Indexes = new List<IndexInfo>();

        public Collection(string db, string name)
        {
            Db = db;
            Name = name;
            var idIndex = new IndexInfo
            {
                Name = "_id_",
                Key = new BsonDocument("_id", 1),
                Unique = true,
                Spec = new BsonDocument { { "v", 2 }, { "key", new BsonDocument("_id", 1) }, { "name", "_id_" } },
                Entries = new Dictionary<string, BsonDocument>(StringComparer.Ordinal)
            };
            Indexes.Add(idIndex);
        }

        public string Namespace { get { return Db + "." + Name; } }

        /// <summary>The unique-index key of a document, or null when the index does not cover it.</summary>
        private static string IndexKey(IndexInfo index, BsonDocument doc)
        {
            if (index.PartialFilter != null && !Matcher.Matches(doc, index.PartialFilter)) return null;
            var parts = new BsonArray();
            bool anyPresent = false;
            foreach (var k in index.Key)
            {
                var v = BsonUtil.GetPath(doc, k.Name);
                if (v != null) anyPresent = true;
                // A unique index over an array is keyed here by the whole array, so {a: [1, 2]}
                // and {a: [2, 3]} are accepted together; the real server indexes each element and
                // would report a duplicate key on 2.
                if (v != null && v.IsBsonArray) index.HasArrayKeys = true;
                parts.Add(v ?? BsonNull.Value);
            }
            if (index.Sparse && !anyPresent) return null;
            return BsonUtil.KeyString(parts);
        }

        private MongoCommandException DuplicateKey(IndexInfo index, BsonDocument doc)
        {
            var keyValue = new BsonDocument();
            foreach (var k in index.Key) keyValue[k.Name] = BsonUtil.GetPath(doc, k.Name) ?? BsonNull.Value;
            string shown = string.Join(", ", keyValue.Select(e => e.Name + ": " + e.Value.ToJson()));
            var ex = new MongoCommandException(11000, "DuplicateKey",
                "E11000 duplicate key error collection: " + Namespace + " index: " + index.Name + " dup key: { " + shown + " }");
            ex.Extra = new BsonDocument { { "keyPattern", index.Key }, { "keyValue", keyValue } };
            return ex;
        }

        /// <summary>
        /// The document's key in each unique index (null where the index does not cover it); throws a duplicate
        /// key error if the document would break a unique index (ignoring 'self', the document it replaces).
        /// </summary>
        private string[] CheckUnique(BsonDocument doc, BsonDocument self)
        {
            var keys = new string[Indexes.Count];
            for (int i = 0; i < Indexes.Count; i++)
            {
                var index = Indexes[i];
                if (!index.Unique) continue;
                string key = IndexKey(index, doc);
                keys[i] = key;
                if (key == null) continue;
                BsonDocument existing;
                if (index.Entries.TryGetValue(key, out existing) && !ReferenceEquals(existing, self))
                    throw DuplicateKey(index, doc);
            }
            return keys;
        }

        private void AddEntries(BsonDocument doc, string[] keys)
        {
            for (int i = 0; i < Indexes.Count; i++)
            {
                if (keys[i] != null) Indexes[i].Entries[keys[i]] = doc;
            }
        }

        private void RemoveEntries(BsonDocument doc)
        {
            foreach (var index in Indexes)
            {
                if (!index.Unique) continue;
                string key = IndexKey(index, doc);
                BsonDocument existing;
                if (key != null && index.Entries.TryGetValue(key, out existing) && ReferenceEquals(existing, doc))
                    index.Entries.Remove(key);
            }
        }

        public void Insert(BsonDocument doc)
        {
            if (!doc.Contains("_id")) doc.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            else BsonUtil.WithIdFirst(doc);
            if (doc["_id"].IsBsonArray)
                throw new MongoCommandException(2, "BadValue", "can't use an array for _id");
            var keys = CheckUnique(doc, null);
            Documents.Add(doc);
            AddEntries(doc, keys);
        }

        public void ReplaceAt(int position, BsonDocument newDoc)
        {
            var old = Documents[position];
            var keys = CheckUnique(newDoc, old);
            RemoveEntries(old);
            Documents[position] = newDoc;
            AddEntries(newDoc, keys);
        }

        public void RemoveAt(int position)
        {
            RemoveEntries(Documents[position]);
            Documents.RemoveAt(position);
        }

        /// <summary>
        /// The only documents that can match a filter pinning a uniquely indexed field to one value (found through
        /// the index), or null when the filter gives no such shortcut and every document must be tested.
        /// </summary>
        public List<BsonDocument> CandidatesFor(BsonDocument filter)
        {
            if (filter == null) return null;
            foreach (var e in filter)
            {
                if (e.Name.StartsWith("$")) continue;
                BsonValue v = e.Value;
                if (Matcher.IsOperatorDocument(v))
                {
                    var ops = v.AsBsonDocument;
                    if (ops.ElementCount != 1 || !ops.Contains("$eq")) continue;
                    v = ops["$eq"];
                }
                if (v.IsBsonNull || v.IsBsonRegularExpression || v.IsBsonArray || v.IsBsonDocument) continue;
                // Only unique single-field indexes without a partial filter or array values serve
                // as a shortcut here, while the real server can use any suitable index.
                var index = Indexes.FirstOrDefault(i => i.Unique && i.Entries != null && !i.HasArrayKeys && i.PartialFilter == null
                                                        && i.Key.ElementCount == 1 && i.Key.GetElement(0).Name == e.Name);
                if (index == null) continue;
                BsonDocument doc;
                return index.Entries.TryGetValue(BsonUtil.KeyString(new BsonArray { v }), out doc)
                    ? new List<BsonDocument> { doc } : new List<BsonDocument>();
            }
            return null;
        }

        /// <summary>Positions of the documents matching the filter, in natural order (at most one unless 'all').</summary>
        public List<int> MatchingPositions(BsonDocument filter, bool all)
        {
            var positions = new List<int>();
            var candidates = CandidatesFor(filter);
            if (candidates != null)
            {
                foreach (var doc in candidates)
                {
                    if (!Matcher.Matches(doc, filter)) continue;
                    positions.Add(PositionOf(doc));
                    if (!all) break;
                }
                positions.Sort();
                return positions;
            }
            for (int p = 0; p < Documents.Count; p++)
            {
                if (!Matcher.Matches(Documents[p], filter)) continue;
                positions.Add(p);
                if (!all) break;
            }
            return positions;
        }

        /// <summary>The position of this very document (by reference, not by value).</summary>
        public int PositionOf(BsonDocument doc)
        {
            for (int p = 0; p < Documents.Count; p++)
                if (ReferenceEquals(Documents[p], doc)) return p;
            return -1;
        }

        /// <summary>Removes the documents at the given ascending positions.</summary>
        public void RemovePositions(List<int> positions)
        {
            if (positions.Count == 0) return;
            if (positions.Count == 1) { RemoveAt(positions[0]); return; }
            var remove = new HashSet<int>(positions);
            var kept = new List<BsonDocument>(Documents.Count - positions.Count);
            for (int p = 0; p < Documents.Count; p++)
            {
                if (remove.Contains(p)) RemoveEntries(Documents[p]);
                else kept.Add(Documents[p]);
            }
            Documents.Clear();
            Documents.AddRange(kept);
        }

        public void Clear()
        {
            Documents.Clear();
            foreach (var index in Indexes) if (index.Entries != null) index.Entries.Clear();
        }

        /// <summary>Adds an index from its spec; returns false when an index of that name already exists.</summary>
        public bool AddIndex(BsonDocument spec)
        {
            var key = spec["key"].AsBsonDocument;
            string name = spec.Contains("name") ? spec["name"].AsString : DefaultIndexName(key);
            var existing = Indexes.FirstOrDefault(i => i.Name == name);
            if (existing != null)
            {
                if (!existing.Key.Equals(key))
                    throw new MongoCommandException(86, "IndexKeySpecsConflict", "An existing index has the same name as the requested index but a different key: " + name);
                return false;
            }
            var sameKey = Indexes.FirstOrDefault(i => i.Key.Equals(key));
            // Only the unique option is compared here; the real server also counts options such as
            // sparse and partialFilterExpression when deciding whether two indexes on the same key
            // conflict.
            if (sameKey != null && sameKey.Unique != BsonUtil.ToBool(spec.GetValue("unique", false), false))
                throw new MongoCommandException(85, "IndexOptionsConflict", "An equivalent index already exists with a different name and options: " + sameKey.Name);
            if (sameKey != null) return false;

            var storedSpec = new BsonDocument { { "v", 2 }, { "key", key }, { "name", name } };
            foreach (var e in spec)
                if (e.Name != "key" && e.Name != "name" && e.Name != "v" && e.Name != "ns") storedSpec[e.Name] = e.Value;
            var index = new IndexInfo
            {
                Name = name,
                Key = key,
                Unique = BsonUtil.ToBool(spec.GetValue("unique", false), false),
                Sparse = BsonUtil.ToBool(spec.GetValue("sparse", false), false),
                PartialFilter = spec.Contains("partialFilterExpression") ? spec["partialFilterExpression"].AsBsonDocument : null,
                Spec = storedSpec
            };
            if (index.Unique)
            {
                index.Entries = new Dictionary<string, BsonDocument>(StringComparer.Ordinal);
                foreach (var doc in Documents)
                {
                    string k = IndexKey(index, doc);
                    if (k == null) continue;
                    if (index.Entries.ContainsKey(k)) throw DuplicateKey(index, doc);
                    index.Entries[k] = doc;
                }
            }
            Indexes.Add(index);
            return true;
        }

        public static string DefaultIndexName(BsonDocument key)
        {
            return string.Join("_", key.Select(e => e.Name + "_" + (e.Value.IsNumeric ? e.Value.ToInt64().ToString() : e.Value.ToString())));
        }
    }
}
