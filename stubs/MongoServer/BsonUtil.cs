// Local stand-in MongoDB server for development and tests: BSON value ordering, equality and dotted-path access,
// following MongoDB's comparison order across types.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using MongoDB.Bson;

namespace MongoServer
{
    /// <summary>
    /// Ranks BSON values by type: MinKey first, then null and undefined, numbers, strings,
    /// documents, arrays, binary, ObjectId, booleans, dates, timestamps, regular expressions and
    /// MaxKey, with other types just before MaxKey. Values of the same rank are then compared by
    /// rules for that type, recursing through document fields and array elements, and equality is
    /// that comparison giving zero. KeyString writes a value as text so that values which compare
    /// equal share a key; for example, Int32 1 and Double 1.0 both become "D1;". Resolve fans out
    /// through arrays of documents to collect every value a query path reaches, while GetPath
    /// follows one path and, inside an array, gathers that field from each document into a new
    /// array. SetPath and UnsetPath change the document in place and throw MongoCommandException
    /// with code 28 when the path must pass through a value that is neither a document nor an
    /// array.
    /// </summary>
    public static class BsonUtil
    {
        public static int TypeOrder(BsonValue v)
        {
            if (v == null) return 2;
            switch (v.BsonType)
            {
                case BsonType.MinKey: return 1;
                case BsonType.Null:
                case BsonType.Undefined: return 2;
                case BsonType.Int32:
                case BsonType.Int64:
                case BsonType.Double:
                case BsonType.Decimal128: return 3;
                case BsonType.String:
                case BsonType.Symbol: return 4;
                case BsonType.Document: return 5;
                case BsonType.Array: return 6;
                case BsonType.Binary: return 7;
                case BsonType.ObjectId: return 8;
                case BsonType.Boolean: return 9;
                case BsonType.DateTime: return 10;
                case BsonType.Timestamp: return 11;
                case BsonType.RegularExpression: return 12;
                case BsonType.MaxKey: return 14;
                default: return 13;
            }
        }

        public static int Compare(BsonValue a, BsonValue b)
        {
            int ta = TypeOrder(a), tb = TypeOrder(b);
            if (ta != tb) return ta.CompareTo(tb);
            switch (ta)
            {
                case 3: return CompareNumbers(a, b);
                case 4: return string.CompareOrdinal(StringOf(a), StringOf(b));
                case 5:
                    {
                        var da = a.AsBsonDocument;
                        var db = b.AsBsonDocument;
                        int n = Math.Min(da.ElementCount, db.ElementCount);
                        for (int i = 0; i < n; i++)
                        {
                            var ea = da.GetElement(i);
                            var eb = db.GetElement(i);
                            int c = TypeOrder(ea.Value).CompareTo(TypeOrder(eb.Value));
                            if (c != 0) return c;
                            c = string.CompareOrdinal(ea.Name, eb.Name);
                            if (c != 0) return c;
                            c = Compare(ea.Value, eb.Value);
                            if (c != 0) return c;
                        }
                        return da.ElementCount.CompareTo(db.ElementCount);
                    }
                case 6:
                    {
                        var aa = a.AsBsonArray;
                        var ab = b.AsBsonArray;
                        int n = Math.Min(aa.Count, ab.Count);
                        for (int i = 0; i < n; i++)
                        {
                            int c = Compare(aa[i], ab[i]);
                            if (c != 0) return c;
                        }
                        return aa.Count.CompareTo(ab.Count);
                    }
                case 7:
                    {
                        var ba = a.AsBsonBinaryData;
                        var bb = b.AsBsonBinaryData;
                        int c = ba.Bytes.Length.CompareTo(bb.Bytes.Length);
                        if (c != 0) return c;
                        c = ((int)ba.SubType).CompareTo((int)bb.SubType);
                        if (c != 0) return c;
                        for (int i = 0; i < ba.Bytes.Length; i++)
                        {
                            c = ba.Bytes[i].CompareTo(bb.Bytes[i]);
                            if (c != 0) return c;
                        }
                        return 0;
                    }
                case 8: return a.AsObjectId.CompareTo(b.AsObjectId);
                case 9: return a.AsBoolean.CompareTo(b.AsBoolean);
                case 10: return a.AsBsonDateTime.MillisecondsSinceEpoch.CompareTo(b.AsBsonDateTime.MillisecondsSinceEpoch);
                case 11: return a.AsBsonTimestamp.Value.CompareTo(b.AsBsonTimestamp.Value);
                case 12:
                    {
                        int c = string.CompareOrdinal(a.AsBsonRegularExpression.Pattern, b.AsBsonRegularExpression.Pattern);
                        return c != 0 ? c : string.CompareOrdinal(a.AsBsonRegularExpression.Options, b.AsBsonRegularExpression.Options);
                    }
                default: return 0;
            }
        }

        public static bool ValueEquals(BsonValue a, BsonValue b)
        {
            return Compare(a, b) == 0;
        }

        private static string StringOf(BsonValue v)
        {
            return v.BsonType == BsonType.Symbol ? v.AsBsonSymbol.Name : v.AsString;
        }

        private static int CompareNumbers(BsonValue a, BsonValue b)
        {
            if (a.BsonType == BsonType.Decimal128 || b.BsonType == BsonType.Decimal128)
            {
                try { return a.ToDecimal().CompareTo(b.ToDecimal()); }
                catch (OverflowException) { return a.ToDouble().CompareTo(b.ToDouble()); }
            }
            if (a.BsonType != BsonType.Double && b.BsonType != BsonType.Double)
                return a.ToInt64().CompareTo(b.ToInt64());
            double da = a.ToDouble(), db = b.ToDouble();
            if (double.IsNaN(da)) return double.IsNaN(db) ? 0 : -1;
            if (double.IsNaN(db)) return 1;
            return da.CompareTo(db);
        }

        /// <summary>A string that is equal for values MongoDB treats as equal (used for unique keys and grouping).</summary>
        public static string KeyString(BsonValue v)
        {
            var sb = new StringBuilder();
            AppendKey(sb, v);
            return sb.ToString();
        }

        private static void AppendKey(StringBuilder sb, BsonValue v)
        {
            if (v == null || v.IsBsonNull || v.BsonType == BsonType.Undefined) { sb.Append("N;"); return; }
            switch (TypeOrder(v))
            {
                case 3:
                    if (v.BsonType == BsonType.Decimal128) sb.Append("D").Append(v.ToString());
                    else sb.Append("D").Append(v.ToDouble().ToString("R", CultureInfo.InvariantCulture));
                    sb.Append(';');
                    return;
                case 4: sb.Append("S").Append(StringOf(v).Length).Append(':').Append(StringOf(v)).Append(';'); return;
                case 5:
                    sb.Append("{");
                    foreach (var e in v.AsBsonDocument)
                    {
                        sb.Append(e.Name.Length).Append(':').Append(e.Name);
                        AppendKey(sb, e.Value);
                    }
                    sb.Append("}");
                    return;
                case 6:
                    sb.Append("[");
                    foreach (var e in v.AsBsonArray) AppendKey(sb, e);
                    sb.Append("]");
                    return;
                case 8: sb.Append("O").Append(v.AsObjectId.ToString()).Append(';'); return;
                case 9: sb.Append(v.AsBoolean ? "T;" : "F;"); return;
                case 10: sb.Append("T").Append(v.AsBsonDateTime.MillisecondsSinceEpoch).Append(';'); return;
                default:
                    sb.Append(TypeOrder(v)).Append(':').Append(v.ToJson()).Append(';');
                    return;
            }
        }

        public static bool IsTruthy(BsonValue v)
        {
            if (v == null || v.IsBsonNull || v.BsonType == BsonType.Undefined) return false;
            if (v.IsBoolean) return v.AsBoolean;
            if (v.IsNumeric) return v.ToDouble() != 0;
            return true;
        }

        /// <summary>
        /// All values a dotted path reaches, descending through arrays of documents as MongoDB queries do.
        /// An empty list means the field is missing.
        /// </summary>
        public static List<BsonValue> Resolve(BsonDocument doc, string path)
        {
            var result = new List<BsonValue>();
            Resolve(doc, path.Split('.'), 0, result);
            return result;
        }

        private static void Resolve(BsonValue current, string[] parts, int index, List<BsonValue> result)
        {
            if (index == parts.Length) { result.Add(current); return; }
            string part = parts[index];
            if (current.IsBsonDocument)
            {
                BsonValue next;
                if (current.AsBsonDocument.TryGetValue(part, out next)) Resolve(next, parts, index + 1, result);
            }
            else if (current.IsBsonArray)
            {
                var array = current.AsBsonArray;
                int i;
                if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out i))
                {
                    if (i < array.Count) Resolve(array[i], parts, index + 1, result);
                    return;
                }
                foreach (var element in array)
                {
                    if (element.IsBsonDocument) Resolve(element, parts, index, result);
                }
            }
        }

        /// <summary>The single value at a dotted path (no array fan-out except numeric indexes), or null when missing.</summary>
        public static BsonValue GetPath(BsonDocument doc, string path)
        {
            BsonValue current = doc;
            foreach (var part in path.Split('.'))
            {
                if (current.IsBsonDocument)
                {
                    BsonValue next;
                    if (!current.AsBsonDocument.TryGetValue(part, out next)) return null;
                    current = next;
                }
                else if (current.IsBsonArray)
                {
                    int i;
                    var array = current.AsBsonArray;
                    if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out i))
                    {
                        if (i >= array.Count) return null;
                        current = array[i];
                    }
                    else
                    {
                        // Aggregation semantics: a field of an array of documents is the array of that field.
                        var values = new BsonArray();
                        foreach (var element in array)
                        {
                            if (element.IsBsonDocument)
                            {
                                BsonValue v;
                                if (element.AsBsonDocument.TryGetValue(part, out v)) values.Add(v);
                            }
                        }
                        current = values;
                    }
                }
                else return null;
            }
            return current;
        }

        /// <summary>Sets a dotted path, creating documents on the way (and padding arrays with nulls).</summary>
        public static void SetPath(BsonDocument doc, string path, BsonValue value)
        {
            var parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length; i++)
            {
                bool last = i == parts.Length - 1;
                string part = parts[i];
                if (current.IsBsonDocument)
                {
                    var d = current.AsBsonDocument;
                    if (last) { d[part] = value; return; }
                    BsonValue next;
                    if (!d.TryGetValue(part, out next))
                    {
                        next = new BsonDocument();
                        d[part] = next;
                    }
                    if (!next.IsBsonDocument && !next.IsBsonArray)
                        throw new MongoCommandException(28, "PathNotViable", "Cannot create field '" + parts[i + 1] + "' in element {" + part + ": " + next.ToJson() + "}");
                    current = next;
                }
                else if (current.IsBsonArray)
                {
                    var a = current.AsBsonArray;
                    int index;
                    if (!int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out index))
                        throw new MongoCommandException(28, "PathNotViable", "Cannot create field '" + part + "' in an array");
                    while (a.Count <= index) a.Add(BsonNull.Value);
                    if (last) { a[index] = value; return; }
                    if (a[index].IsBsonNull) a[index] = new BsonDocument();
                    if (!a[index].IsBsonDocument && !a[index].IsBsonArray)
                        throw new MongoCommandException(28, "PathNotViable", "Cannot create field '" + parts[i + 1] + "' in element " + a[index].ToJson());
                    current = a[index];
                }
            }
        }

        public static bool UnsetPath(BsonDocument doc, string path)
        {
            var parts = path.Split('.');
            BsonValue current = doc;
            for (int i = 0; i < parts.Length - 1; i++)
            {
                current = Child(current, parts[i]);
                if (current == null) return false;
            }
            string lastPart = parts[parts.Length - 1];
            if (current.IsBsonDocument)
            {
                var d = current.AsBsonDocument;
                if (!d.Contains(lastPart)) return false;
                d.Remove(lastPart);
                return true;
            }
            if (current.IsBsonArray)
            {
                int index;
                var a = current.AsBsonArray;
                if (int.TryParse(lastPart, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < a.Count)
                {
                    a[index] = BsonNull.Value; // MongoDB leaves a null in the array
                    return true;
                }
            }
            return false;
        }

        private static BsonValue Child(BsonValue current, string part)
        {
            if (current.IsBsonDocument)
            {
                BsonValue next;
                return current.AsBsonDocument.TryGetValue(part, out next) ? next : null;
            }
            if (current.IsBsonArray)
            {
                int index;
                var a = current.AsBsonArray;
                if (int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out index) && index < a.Count) return a[index];
            }
            return null;
        }

        public static long ToLong(BsonValue v, long fallback)
        {
            if (v == null || !v.IsNumeric) return fallback;
            return v.ToInt64();
        }

        public static bool ToBool(BsonValue v, bool fallback)
        {
            if (v == null || v.IsBsonNull) return fallback;
            return IsTruthy(v);
        }

        public static BsonDocument WithIdFirst(BsonDocument doc)
        {
            if (doc.ElementCount == 0 || doc.GetElement(0).Name == "_id") return doc;
            BsonValue id;
            if (!doc.TryGetValue("_id", out id)) return doc;
            doc.Remove("_id");
            doc.InsertAt(0, new BsonElement("_id", id));
            return doc;
        }
    }

    public class MongoCommandException : Exception
    {
        public readonly int Code;
        public readonly string CodeName;
        public BsonDocument Extra;

        public MongoCommandException(int code, string codeName, string message) : base(message)
        {
            Code = code;
            CodeName = codeName;
        }
    }
}
