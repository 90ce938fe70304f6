// Local stand-in MongoDB server for development and tests: sorting, projection and the aggregation pipeline
// stages ($match, $sort, $skip, $limit, $project, $addFields/$set, $unset, $group, $count, $unwind,
// $replaceRoot/$replaceWith, $sortByCount, $lookup).
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    public static class Query
    {
        public static List<BsonDocument> Sort(List<BsonDocument> docs, BsonDocument spec)
        {
            if (spec == null || spec.ElementCount == 0) return docs;
            if (spec.ElementCount == 1 && spec.GetElement(0).Name == "$natural")
            {
                var natural = docs.ToList();
                if (spec[0].ToInt64() < 0) natural.Reverse();
                return natural;
            }
            var keyed = docs.Select((d, i) => new { Doc = d, Index = i }).ToList();
            keyed.Sort((x, y) =>
            {
                foreach (var k in spec)
                {
                    // Any negative number sorts descending and every other value sorts ascending.
                    // MongoDB accepts only 1, -1 or a $meta document. A $meta value here falls
                    // through to an ascending sort on the field, not a text-score sort.
                    bool desc = k.Value.IsNumeric && k.Value.ToDouble() < 0;
                    int c = BsonUtil.Compare(SortKey(x.Doc, k.Name, desc), SortKey(y.Doc, k.Name, desc));
                    if (c != 0) return desc ? -c : c;
                }
                // Ties keep their input order, so equal keys always come back in a repeatable
                // order, which MongoDB does not promise.
                return x.Index.CompareTo(y.Index);
            });
            return keyed.Select(k => k.Doc).ToList();
        }

        private static BsonValue SortKey(BsonDocument doc, string path, bool desc)
        {
            var values = BsonUtil.Resolve(doc, path);
            if (values.Count == 0) return BsonNull.Value;
            // An array sorts by its smallest element ascending and its largest element descending.
            var flat = new List<BsonValue>();
            foreach (var v in values)
            {
                if (v.IsBsonArray)
                {
                    if (v.AsBsonArray.Count == 0) flat.Add(v);
                    else flat.AddRange(v.AsBsonArray);
                }
                else flat.Add(v);
            }
            BsonValue best = flat[0];
            foreach (var v in flat.Skip(1))
            {
                int c = BsonUtil.Compare(v, best);
                if (desc ? c > 0 : c < 0) best = v;
            }
            return best;
        }

        /// <summary>Applies a find projection or a $project stage.</summary>
        public static BsonDocument Project(BsonDocument doc, BsonDocument spec)
        {
            if (spec == null || spec.ElementCount == 0) return doc;
            bool? inclusion = null;
            foreach (var e in spec)
            {
                if (e.Name == "_id") continue;
                if (IsFlag(e.Value))
                {
                    bool include = BsonUtil.IsTruthy(e.Value);
                    if (inclusion.HasValue && inclusion.Value != include)
                        throw new MongoCommandException(31254, "Location31254", "Cannot do exclusion on field " + e.Name + " in inclusion projection");
                    inclusion = include;
                }
                else
                {
                    if (inclusion == false)
                        throw new MongoCommandException(31252, "Location31252", "Cannot use expression in exclusion projection");
                    inclusion = true;
                }
            }
            if (inclusion == null)
            {
                // Only _id was named.
                inclusion = spec.Contains("_id") && IsFlag(spec["_id"]) && !BsonUtil.IsTruthy(spec["_id"]) ? false : true;
            }

            if (inclusion == false)
            {
                var result = (BsonDocument)doc.DeepClone();
                foreach (var e in spec)
                    if (!BsonUtil.IsTruthy(e.Value)) BsonUtil.UnsetPath(result, e.Name);
                return result;
            }

            var output = new BsonDocument();
            bool includeId = !spec.Contains("_id") || !IsFlag(spec["_id"]) || BsonUtil.IsTruthy(spec["_id"]);
            if (includeId && doc.Contains("_id") && !(spec.Contains("_id") && !IsFlag(spec["_id"])))
                output["_id"] = doc["_id"];
            foreach (var e in spec)
            {
                if (e.Name == "_id" && IsFlag(e.Value)) continue;
                if (IsFlag(e.Value))
                {
                    IncludePath(doc, output, e.Name.Split('.'), 0);
                }
                else
                {
                    var v = Expressions.Evaluate(e.Value, doc);
                    if (v != null) BsonUtil.SetPath(output, e.Name, v);
                }
            }
            return output;
        }

        private static bool IsFlag(BsonValue v)
        {
            return v.IsNumeric || v.IsBoolean;
        }

        private static void IncludePath(BsonDocument src, BsonDocument dst, string[] parts, int index)
        {
            BsonValue v;
            if (!src.TryGetValue(parts[index], out v)) return;
            if (index == parts.Length - 1) { dst[parts[index]] = v; return; }
            if (v.IsBsonDocument)
            {
                BsonValue existing;
                BsonDocument sub = dst.TryGetValue(parts[index], out existing) && existing.IsBsonDocument ? existing.AsBsonDocument : new BsonDocument();
                IncludePath(v.AsBsonDocument, sub, parts, index + 1);
                dst[parts[index]] = sub;
            }
            else if (v.IsBsonArray)
            {
                var array = new BsonArray();
                foreach (var element in v.AsBsonArray)
                {
                    if (!element.IsBsonDocument) continue;
                    var sub = new BsonDocument();
                    IncludePath(element.AsBsonDocument, sub, parts, index + 1);
                    array.Add(sub);
                }
                dst[parts[index]] = array;
            }
        }

        public static List<BsonDocument> RunPipeline(Store store, string db, List<BsonDocument> input, BsonArray pipeline)
        {
            IEnumerable<BsonDocument> docs = input;
            foreach (var stageValue in pipeline)
            {
                var stage = stageValue.AsBsonDocument;
                if (stage.ElementCount != 1)
                    throw new MongoCommandException(40323, "Location40323", "A pipeline stage specification object must contain exactly one field.");
                string name = stage.GetElement(0).Name;
                var arg = stage[0];
                switch (name)
                {
                    case "$match":
                        {
                            var filter = arg.AsBsonDocument;
                            docs = docs.Where(d => Matcher.Matches(d, filter)).ToList();
                            break;
                        }
                    case "$sort":
                        docs = Sort(docs.ToList(), arg.AsBsonDocument);
                        break;
                    case "$skip":
                        // MongoDB rejects a negative $skip with an error, while Skip here treats
                        // it as zero and passes every document on.
                        docs = docs.Skip((int)arg.ToInt64()).ToList();
                        break;
                    case "$limit":
                        // MongoDB rejects a $limit of zero or below with an error, while Take here
                        // returns an empty list for such a value.
                        docs = docs.Take((int)arg.ToInt64()).ToList();
                        break;
                    case "$project":
                        {
                            var spec = arg.AsBsonDocument;
                            docs = docs.Select(d => Project(d, spec)).ToList();
                            break;
                        }
                    case "$addFields":
                    case "$set":
                        {
                            var spec = arg.AsBsonDocument;
                            docs = docs.Select(d =>
                            {
                                var copy = (BsonDocument)d.DeepClone();
                                foreach (var e in spec)
                                {
                                    var v = Expressions.Evaluate(e.Value, d);
                                    if (v == null) BsonUtil.UnsetPath(copy, e.Name);
                                    else BsonUtil.SetPath(copy, e.Name, v);
                                }
                                return copy;
                            }).ToList();
                            break;
                        }
                    case "$unset":
                        {
                            var fields = arg.IsBsonArray ? arg.AsBsonArray.Select(v => v.AsString).ToList() : new List<string> { arg.AsString };
                            docs = docs.Select(d =>
                            {
                                var copy = (BsonDocument)d.DeepClone();
                                foreach (var f in fields) BsonUtil.UnsetPath(copy, f);
                                return copy;
                            }).ToList();
                            break;
                        }
                    case "$group":
                        docs = Group(docs, arg.AsBsonDocument);
                        break;
                    case "$count":
                        {
                            int n = docs.Count();
                            docs = n == 0 ? new List<BsonDocument>() : new List<BsonDocument> { new BsonDocument(arg.AsString, n) };
                            break;
                        }
                    case "$sortByCount":
                        {
                            var grouped = Group(docs, new BsonDocument { { "_id", arg }, { "count", new BsonDocument("$sum", 1) } });
                            docs = Sort(grouped, new BsonDocument("count", -1));
                            break;
                        }
                    case "$unwind":
                        docs = Unwind(docs, arg);
                        break;
                    case "$replaceRoot":
                    case "$replaceWith":
                        {
                            var expr = name == "$replaceRoot" ? arg["newRoot"] : arg;
                            docs = docs.Select(d =>
                            {
                                var v = Expressions.Evaluate(expr, d);
                                if (v == null || !v.IsBsonDocument)
                                    throw new MongoCommandException(40228, "Location40228", "'newRoot' expression must evaluate to an object");
                                return v.AsBsonDocument;
                            }).ToList();
                            break;
                        }
                    case "$lookup":
                        {
                            var spec = arg.AsBsonDocument;
                            // MongoDB also accepts the let/pipeline form of $lookup, but this stub
                            // throws BadValue unless both localField and foreignField are present.
                            if (!spec.Contains("localField") || !spec.Contains("foreignField"))
                                throw new MongoCommandException(2, "BadValue", "only the localField/foreignField form of $lookup is supported by this stand-in server");
                            var from = store.GetCollection(db, spec["from"].AsString, false);
                            var foreign = from == null ? new List<BsonDocument>() : from.Documents.ToList();
                            string localField = spec["localField"].AsString, foreignField = spec["foreignField"].AsString, asField = spec["as"].AsString;
                            docs = docs.Select(d =>
                            {
                                var local = BsonUtil.Resolve(d, localField);
                                var localValues = new List<BsonValue>();
                                foreach (var v in local)
                                {
                                    if (v.IsBsonArray) localValues.AddRange(v.AsBsonArray);
                                    else localValues.Add(v);
                                }
                                if (localValues.Count == 0) localValues.Add(BsonNull.Value);
                                var matches = new BsonArray(foreign.Where(f => localValues.Any(lv =>
                                    Matcher.MatchEq(BsonUtil.Resolve(f, foreignField), lv))));
                                var copy = (BsonDocument)d.DeepClone();
                                BsonUtil.SetPath(copy, asField, matches);
                                return copy;
                            }).ToList();
                            break;
                        }
                    default:
                        // Stages that MongoDB runs but this switch lacks, such as $facet, $bucket,
                        // $out or $merge, end here with error 40324.
                        throw new MongoCommandException(40324, "Location40324", "Unrecognized pipeline stage name: '" + name + "' (not supported by this stand-in server)");
                }
            }
            return docs.ToList();
        }

        private static List<BsonDocument> Group(IEnumerable<BsonDocument> docs, BsonDocument spec)
        {
            if (!spec.Contains("_id"))
                throw new MongoCommandException(15955, "Location15955", "a group specification must include an _id");
            var idExpr = spec["_id"];
            var groups = new List<KeyValuePair<BsonValue, Dictionary<string, Accumulator>>>();
            var lookup = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var d in docs)
            {
                var id = Expressions.Evaluate(idExpr, d) ?? BsonNull.Value;
                string key = BsonUtil.KeyString(id);
                int index;
                if (!lookup.TryGetValue(key, out index))
                {
                    var accs = new Dictionary<string, Accumulator>();
                    foreach (var e in spec)
                    {
                        if (e.Name == "_id") continue;
                        var accSpec = e.Value.AsBsonDocument;
                        accs[e.Name] = new Accumulator(accSpec.GetElement(0).Name);
                    }
                    index = groups.Count;
                    groups.Add(new KeyValuePair<BsonValue, Dictionary<string, Accumulator>>(id, accs));
                    lookup[key] = index;
                }
                foreach (var e in spec)
                {
                    if (e.Name == "_id") continue;
                    var accSpec = e.Value.AsBsonDocument;
                    var value = accSpec.GetElement(0).Name == "$count" ? BsonNull.Value : Expressions.Evaluate(accSpec[0], d);
                    groups[index].Value[e.Name].Add(value, d);
                }
            }
            var result = new List<BsonDocument>();
            foreach (var g in groups)
            {
                var doc = new BsonDocument("_id", g.Key);
                foreach (var acc in g.Value) doc[acc.Key] = acc.Value.Result();
                result.Add(doc);
            }
            return result;
        }

        private static List<BsonDocument> Unwind(IEnumerable<BsonDocument> docs, BsonValue arg)
        {
            string path;
            bool preserve = false;
            string indexField = null;
            if (arg.IsString) path = arg.AsString;
            else
            {
                var spec = arg.AsBsonDocument;
                path = spec["path"].AsString;
                preserve = BsonUtil.ToBool(spec.GetValue("preserveNullAndEmptyArrays", false), false);
                indexField = spec.Contains("includeArrayIndex") ? spec["includeArrayIndex"].AsString : null;
            }
            if (!path.StartsWith("$"))
                throw new MongoCommandException(28818, "Location28818", "path option to $unwind stage should be prefixed with a '$'");
            path = path.Substring(1);
            var result = new List<BsonDocument>();
            foreach (var d in docs)
            {
                var v = BsonUtil.GetPath(d, path);
                if (v != null && v.IsBsonArray && v.AsBsonArray.Count > 0)
                {
                    int i = 0;
                    foreach (var element in v.AsBsonArray)
                    {
                        var copy = (BsonDocument)d.DeepClone();
                        BsonUtil.SetPath(copy, path, element);
                        if (indexField != null) copy[indexField] = new BsonInt64(i);
                        result.Add(copy);
                        i++;
                    }
                }
                else if (v != null && !v.IsBsonArray && !v.IsBsonNull)
                {
                    var copy = (BsonDocument)d.DeepClone();
                    if (indexField != null) copy[indexField] = BsonNull.Value;
                    result.Add(copy);
                }
                else if (preserve)
                {
                    var copy = (BsonDocument)d.DeepClone();
                    if (v != null && v.IsBsonArray) BsonUtil.UnsetPath(copy, path);
                    if (indexField != null) copy[indexField] = BsonNull.Value;
                    result.Add(copy);
                }
            }
            return result;
        }
    }
}
