// Local stand-in MongoDB server for development and tests: applies update documents ($set, $unset, $inc, $mul,
// $min, $max, $rename, $push, $addToSet, $pull, $pullAll, $pop, $currentDate, $setOnInsert) and replacements.
using System;
using System.Collections.Generic;
using System.Linq;
using MongoDB.Bson;

namespace MongoServer
{
    /// <summary>
    /// Works on copies: Apply deep-clones the stored document and passes each operator's fields to
    /// ApplyOne in the update's order, checking _id paths first. Replace keeps the stored _id at
    /// the front of a replacement, and IsOperatorUpdate tells the two kinds of update apart. Paths
    /// containing $ are rejected here, though the real server supports positional updates.
    /// </summary>
    public static class Updater
    {
        public static bool IsOperatorUpdate(BsonDocument update)
        {
            if (update.ElementCount == 0) return false;
            bool first = update.GetElement(0).Name.StartsWith("$");
            foreach (var e in update)
            {
                if (e.Name.StartsWith("$") != first)
                    throw new MongoCommandException(9, "FailedToParse", "an update cannot mix update operators and plain fields");
            }
            return first;
        }

        /// <summary>Applies update operators to a copy of the document and returns it.</summary>
        public static BsonDocument Apply(BsonDocument original, BsonDocument update, bool isInsert)
        {
            var doc = (BsonDocument)original.DeepClone();
            // Operators are applied one after another, so {$set: {a: 1}, $inc: {a: 1}} leaves a at
            // 2 here; the real server refuses an update whose operators touch the same path or one
            // inside the other.
            foreach (var op in update)
            {
                if (!op.Value.IsBsonDocument)
                    throw new MongoCommandException(9, "FailedToParse", "Modifiers operate on fields but we found type " + op.Value.BsonType + " instead");
                foreach (var field in op.Value.AsBsonDocument)
                {
                    string path = field.Name;
                    if (path.Contains("$"))
                        throw new MongoCommandException(2, "BadValue", "positional update paths ('" + path + "') are not supported by this stand-in server");
                    if (path == "_id" || path.StartsWith("_id.")) CheckIdChange(doc, op.Name, path, field.Value, isInsert);
                    ApplyOne(doc, op.Name, path, field.Value, isInsert);
                }
            }
            return doc;
        }

        private static void CheckIdChange(BsonDocument doc, string op, string path, BsonValue value, bool isInsert)
        {
            if (isInsert || !doc.Contains("_id")) return;
            if ((op == "$set" || op == "$setOnInsert") && path == "_id" && BsonUtil.ValueEquals(doc["_id"], value)) return;
            if (op == "$setOnInsert") return;
            throw new MongoCommandException(66, "ImmutableField", "Performing an update on the path '_id' would modify the immutable field '_id'");
        }

        private static void ApplyOne(BsonDocument doc, string op, string path, BsonValue arg, bool isInsert)
        {
            switch (op)
            {
                case "$set":
                    BsonUtil.SetPath(doc, path, arg.DeepClone());
                    break;
                case "$setOnInsert":
                    if (isInsert) BsonUtil.SetPath(doc, path, arg.DeepClone());
                    break;
                case "$unset":
                    BsonUtil.UnsetPath(doc, path);
                    break;
                case "$inc":
                case "$mul":
                    {
                        if (!arg.IsNumeric) throw new MongoCommandException(14, "TypeMismatch", "Cannot " + (op == "$inc" ? "increment" : "multiply") + " with non-numeric argument: {" + path + ": " + arg.ToJson() + "}");
                        var current = BsonUtil.GetPath(doc, path);
                        if (current == null)
                        {
                            BsonUtil.SetPath(doc, path, op == "$inc" ? arg : Arith(ZeroLike(arg), arg, false));
                            break;
                        }
                        if (!current.IsNumeric)
                            throw new MongoCommandException(14, "TypeMismatch", "Cannot apply " + op + " to a value of non-numeric type. {_id: " + doc.GetValue("_id", BsonNull.Value).ToJson() + "} has the field '" + path + "' of non-numeric type " + Matcher.TypeName(current));
                        BsonUtil.SetPath(doc, path, Arith(current, arg, op == "$inc"));
                        break;
                    }
                case "$min":
                case "$max":
                    {
                        var current = BsonUtil.GetPath(doc, path);
                        int c = current == null ? 0 : BsonUtil.Compare(arg, current);
                        if (current == null || (op == "$min" ? c < 0 : c > 0)) BsonUtil.SetPath(doc, path, arg.DeepClone());
                        break;
                    }
                case "$rename":
                    {
                        var current = BsonUtil.GetPath(doc, path);
                        if (current == null) break;
                        BsonUtil.UnsetPath(doc, path);
                        BsonUtil.SetPath(doc, arg.AsString, current);
                        break;
                    }
                case "$currentDate":
                    {
                        bool timestamp = arg.IsBsonDocument && arg.AsBsonDocument.GetValue("$type", "date").AsString == "timestamp";
                        // The increment is fixed at 1, so timestamps set within the same second
                        // are equal here, unlike the increasing values the real server hands out.
                        BsonValue now = timestamp
                            ? new BsonTimestamp((int)DateTimeOffset.UtcNow.ToUnixTimeSeconds(), 1)
                            : new BsonDateTime(DateTime.UtcNow);
                        BsonUtil.SetPath(doc, path, now);
                        break;
                    }
                case "$push":
                case "$addToSet":
                    {
                        var array = ArrayAt(doc, path, op);
                        var items = new List<BsonValue>();
                        BsonDocument modifiers = null;
                        if (arg.IsBsonDocument && arg.AsBsonDocument.Contains("$each"))
                        {
                            modifiers = arg.AsBsonDocument;
                            items.AddRange(modifiers["$each"].AsBsonArray.Select(v => v.DeepClone()));
                        }
                        else items.Add(arg.DeepClone());

                        if (op == "$addToSet")
                        {
                            foreach (var item in items)
                                if (!array.Any(x => BsonUtil.ValueEquals(x, item))) array.Add(item);
                            break;
                        }
                        int position = array.Count;
                        if (modifiers != null && modifiers.Contains("$position"))
                        {
                            position = (int)modifiers["$position"].ToInt64();
                            if (position < 0) position = Math.Max(0, array.Count + position);
                            position = Math.Min(position, array.Count);
                        }
                        foreach (var item in items) array.Insert(position++, item);
                        if (modifiers != null && modifiers.Contains("$sort"))
                        {
                            var sortSpec = modifiers["$sort"];
                            List<BsonValue> sorted;
                            if (sortSpec.IsBsonDocument)
                            {
                                var spec = sortSpec.AsBsonDocument;
                                sorted = array.OrderBy(x => x, Comparer<BsonValue>.Create((a, b) =>
                                {
                                    foreach (var k in spec)
                                    {
                                        var va = a.IsBsonDocument ? BsonUtil.GetPath(a.AsBsonDocument, k.Name) : null;
                                        var vb = b.IsBsonDocument ? BsonUtil.GetPath(b.AsBsonDocument, k.Name) : null;
                                        int c = BsonUtil.Compare(va ?? BsonNull.Value, vb ?? BsonNull.Value);
                                        if (c != 0) return k.Value.ToInt64() < 0 ? -c : c;
                                    }
                                    return 0;
                                })).ToList();
                            }
                            else
                            {
                                int dir = sortSpec.ToInt64() < 0 ? -1 : 1;
                                sorted = array.OrderBy(x => x, Comparer<BsonValue>.Create((a, b) => dir * BsonUtil.Compare(a, b))).ToList();
                            }
                            array.Clear();
                            array.AddRange(sorted);
                        }
                        if (modifiers != null && modifiers.Contains("$slice"))
                        {
                            int slice = (int)modifiers["$slice"].ToInt64();
                            var kept = slice >= 0 ? array.Take(slice).ToList() : array.Skip(Math.Max(0, array.Count + slice)).ToList();
                            array.Clear();
                            array.AddRange(kept);
                        }
                        break;
                    }
                case "$pull":
                case "$pullAll":
                    {
                        var current = BsonUtil.GetPath(doc, path);
                        if (current == null) break;
                        if (!current.IsBsonArray) throw new MongoCommandException(2, "BadValue", "Cannot apply " + op + " to a non-array value");
                        var array = current.AsBsonArray;
                        Func<BsonValue, bool> remove;
                        if (op == "$pullAll")
                        {
                            // There is no check here that the argument is an array: a non-array
                            // makes AsBsonArray throw the driver's InvalidCastException rather
                            // than the real server's BadValue error.
                            var values = arg.AsBsonArray;
                            remove = x => values.Any(v => BsonUtil.ValueEquals(x, v));
                        }
                        else if (Matcher.IsOperatorDocument(arg) && !new[] { "$and", "$or", "$nor" }.Contains(arg.AsBsonDocument.GetElement(0).Name))
                        {
                            var cond = new BsonDocument("v", arg);
                            remove = x => Matcher.Matches(new BsonDocument("v", x), cond);
                        }
                        else if (arg.IsBsonDocument)
                        {
                            var cond = arg.AsBsonDocument;
                            remove = x => x.IsBsonDocument && Matcher.Matches(x.AsBsonDocument, cond);
                        }
                        else remove = x => BsonUtil.ValueEquals(x, arg);
                        var kept = array.Where(x => !remove(x)).ToList();
                        array.Clear();
                        array.AddRange(kept);
                        break;
                    }
                case "$pop":
                    {
                        var current = BsonUtil.GetPath(doc, path);
                        if (current == null) break;
                        if (!current.IsBsonArray) throw new MongoCommandException(14, "TypeMismatch", "Path '" + path + "' contains an element of non-array type");
                        var array = current.AsBsonArray;
                        if (array.Count == 0) break;
                        // Any argument below zero removes the first element, and any other value,
                        // 0 or 2 included, removes the last; the real server accepts only 1 or -1.
                        if (arg.ToInt64() < 0) array.RemoveAt(0);
                        else array.RemoveAt(array.Count - 1);
                        break;
                    }
                default:
                    throw new MongoCommandException(9, "FailedToParse", "Unknown modifier: " + op + ". Expected a valid update modifier or pipeline-style update specified as an array");
            }
        }

        private static BsonArray ArrayAt(BsonDocument doc, string path, string op)
        {
            var current = BsonUtil.GetPath(doc, path);
            if (current == null)
            {
                var array = new BsonArray();
                BsonUtil.SetPath(doc, path, array);
                return array;
            }
            if (!current.IsBsonArray)
                throw new MongoCommandException(2, "BadValue", "The field '" + path + "' must be an array but is of type " + Matcher.TypeName(current) + " in document {_id: " + doc.GetValue("_id", BsonNull.Value).ToJson() + "}");
            return current.AsBsonArray;
        }

        private static BsonValue ZeroLike(BsonValue v)
        {
            switch (v.BsonType)
            {
                case BsonType.Int32: return new BsonInt32(0);
                case BsonType.Int64: return new BsonInt64(0);
                case BsonType.Decimal128: return new BsonDecimal128(0m);
                default: return new BsonDouble(0);
            }
        }

        private static BsonValue Arith(BsonValue a, BsonValue b, bool add)
        {
            // Decimal128 arithmetic goes through .NET decimal, whose range and precision are far
            // smaller than those of Decimal128, which the real server uses in full.
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
                return new BsonDecimal128(add ? a.ToDecimal() + b.ToDecimal() : a.ToDecimal() * b.ToDecimal());
            if (a.BsonType == BsonType.Double || b.BsonType == BsonType.Double)
                return new BsonDouble(add ? a.ToDouble() + b.ToDouble() : a.ToDouble() * b.ToDouble());
            long la = a.ToInt64(), lb = b.ToInt64();
            long r;
            try { r = checked(add ? la + lb : la * lb); }
            catch (OverflowException) { throw new MongoCommandException(2, "BadValue", "integer overflow"); }
            if (a.BsonType == BsonType.Int32 && b.BsonType == BsonType.Int32 && r >= int.MinValue && r <= int.MaxValue)
                return new BsonInt32((int)r);
            return new BsonInt64(r);
        }

        /// <summary>A replacement keeps the stored _id; a different _id in the replacement is an error.</summary>
        public static BsonDocument Replace(BsonDocument original, BsonDocument replacement)
        {
            var doc = (BsonDocument)replacement.DeepClone();
            BsonValue id;
            if (original != null && original.TryGetValue("_id", out id))
            {
                BsonValue newId;
                if (doc.TryGetValue("_id", out newId) && !BsonUtil.ValueEquals(newId, id))
                    throw new MongoCommandException(66, "ImmutableField",
                        "After applying the update, the (immutable) field '_id' was found to have been altered to _id: " + newId.ToJson());
                doc.Remove("_id");
                doc.InsertAt(0, new BsonElement("_id", id));
            }
            return BsonUtil.WithIdFirst(doc);
        }
    }
}
