// Local stand-in MongoDB server for development and tests: evaluates query filters ($eq, $ne, $gt, $gte, $lt, $lte,
// $in, $nin, $exists, $regex, $size, $all, $elemMatch, $not, $type, $mod, $and, $or, $nor, $expr) on documents.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using MongoDB.Bson;

namespace MongoServer
{
    public static class Matcher
    {
        public static bool Matches(BsonDocument doc, BsonDocument filter)
        {
            if (filter == null) return true;
            foreach (var element in filter)
            {
                if (!MatchElement(doc, element)) return false;
            }
            return true;
        }

        private static bool MatchElement(BsonDocument doc, BsonElement element)
        {
            string name = element.Name;
            switch (name)
            {
                case "$and":
                    return ClauseList(element).All(c => Matches(doc, c));
                case "$or":
                    return ClauseList(element).Any(c => Matches(doc, c));
                case "$nor":
                    return !ClauseList(element).Any(c => Matches(doc, c));
                case "$expr":
                    return BsonUtil.IsTruthy(Expressions.Evaluate(element.Value, doc));
                case "$comment":
                    return true;
                case "$where":
                case "$text":
                case "$jsonSchema":
                    // $where, $text and $jsonSchema throw here, unlike MongoDB, which evaluates
                    // them, so filters using them cannot be exercised against this stub.
                    throw new MongoCommandException(2, "BadValue", name + " is not supported by this stand-in server");
            }
            if (name.StartsWith("$"))
                throw new MongoCommandException(2, "BadValue", "unknown top level operator: " + name);

            var values = BsonUtil.Resolve(doc, name);
            var condition = element.Value;
            if (IsOperatorDocument(condition))
                return MatchOperators(values, condition.AsBsonDocument, doc);
            return MatchEq(values, condition);
        }

        private static IEnumerable<BsonDocument> ClauseList(BsonElement element)
        {
            if (!element.Value.IsBsonArray || element.Value.AsBsonArray.Count == 0)
                throw new MongoCommandException(2, "BadValue", element.Name + " argument must be a non-empty array");
            return element.Value.AsBsonArray.Select(v => v.AsBsonDocument);
        }

        public static bool IsOperatorDocument(BsonValue v)
        {
            return v.IsBsonDocument && v.AsBsonDocument.ElementCount > 0 && v.AsBsonDocument.GetElement(0).Name.StartsWith("$");
        }

        private static bool MatchOperators(List<BsonValue> values, BsonDocument ops, BsonDocument doc)
        {
            foreach (var op in ops)
            {
                switch (op.Name)
                {
                    case "$eq": if (!MatchEq(values, op.Value)) return false; break;
                    case "$ne": if (MatchEq(values, op.Value)) return false; break;
                    case "$gt": if (!MatchCompare(values, op.Value, c => c > 0)) return false; break;
                    case "$gte": if (!MatchCompare(values, op.Value, c => c >= 0)) return false; break;
                    case "$lt": if (!MatchCompare(values, op.Value, c => c < 0)) return false; break;
                    case "$lte": if (!MatchCompare(values, op.Value, c => c <= 0)) return false; break;
                    case "$in":
                        if (!op.Value.IsBsonArray) throw new MongoCommandException(2, "BadValue", "$in needs an array");
                        if (!MatchIn(values, op.Value.AsBsonArray)) return false;
                        break;
                    case "$nin":
                        if (!op.Value.IsBsonArray) throw new MongoCommandException(2, "BadValue", "$nin needs an array");
                        if (MatchIn(values, op.Value.AsBsonArray)) return false;
                        break;
                    case "$exists":
                        if ((values.Count > 0) != BsonUtil.IsTruthy(op.Value)) return false;
                        break;
                    case "$regex":
                        {
                            string options = ops.Contains("$options") ? ops["$options"].AsString : null;
                            var regex = ToRegex(op.Value, options);
                            if (!AnyValue(values, v => v.IsString && regex.IsMatch(v.AsString))) return false;
                            break;
                        }
                    case "$options":
                        break;
                    case "$size":
                        {
                            long size = op.Value.ToInt64();
                            if (!values.Any(v => v.IsBsonArray && v.AsBsonArray.Count == size)) return false;
                            break;
                        }
                    case "$all":
                        {
                            var all = op.Value.AsBsonArray;
                            if (all.Count == 0) return false;
                            foreach (var item in all)
                            {
                                bool ok = IsOperatorDocument(item) && item.AsBsonDocument.GetElement(0).Name == "$elemMatch"
                                    ? MatchOperators(values, item.AsBsonDocument, doc)
                                    : MatchEq(values, item);
                                if (!ok) return false;
                            }
                            break;
                        }
                    case "$elemMatch":
                        {
                            var cond = op.Value.AsBsonDocument;
                            bool isOps = IsOperatorDocument(cond) && !new[] { "$and", "$or", "$nor", "$expr" }.Contains(cond.GetElement(0).Name);
                            bool any = values.Any(v => v.IsBsonArray && v.AsBsonArray.Any(e =>
                                isOps ? MatchOperators(new List<BsonValue> { e }, cond, doc)
                                      : e.IsBsonDocument && Matches(e.AsBsonDocument, cond)));
                            if (!any) return false;
                            break;
                        }
                    case "$not":
                        {
                            bool inner = op.Value.IsBsonRegularExpression
                                ? AnyValue(values, v => v.IsString && op.Value.AsBsonRegularExpression.ToRegex().IsMatch(v.AsString))
                                : MatchOperators(values, op.Value.AsBsonDocument, doc);
                            if (inner) return false;
                            break;
                        }
                    case "$type":
                        {
                            var types = op.Value.IsBsonArray ? op.Value.AsBsonArray.ToList() : new List<BsonValue> { op.Value };
                            if (!AnyValue(values, v => types.Any(t => TypeMatches(v, t)))) return false;
                            break;
                        }
                    case "$mod":
                        {
                            var a = op.Value.AsBsonArray;
                            long divisor = a[0].ToInt64(), remainder = a[1].ToInt64();
                            if (divisor == 0) throw new MongoCommandException(2, "BadValue", "divisor cannot be 0");
                            if (!AnyValue(values, v => v.IsNumeric && (long)Math.Truncate(v.ToDouble()) % divisor == remainder)) return false;
                            break;
                        }
                    case "$comment":
                        break;
                    // Query operators outside this switch, such as $geoWithin or $bitsAllSet,
                    // throw here, although MongoDB supports them.
                    default:
                        throw new MongoCommandException(2, "BadValue", "unknown operator: " + op.Name);
                }
            }
            return true;
        }

        private class InSet
        {
            public bool Simple;
            public HashSet<string> Keys;
        }

        // Long $in lists of plain values are matched through a hash set, built once per list.
        private static readonly ConditionalWeakTable<BsonArray, InSet> InSets = new ConditionalWeakTable<BsonArray, InSet>();

        private static bool MatchIn(List<BsonValue> values, BsonArray operand)
        {
            if (operand.Count < 8) return operand.Any(v => MatchEq(values, v));
            var set = InSets.GetValue(operand, a =>
            {
                var s = new InSet { Simple = true, Keys = new HashSet<string>(StringComparer.Ordinal) };
                foreach (var v in a)
                {
                    if (v.IsBsonNull || v.IsBsonRegularExpression || v.IsBsonArray || v.IsBsonDocument) { s.Simple = false; break; }
                    s.Keys.Add(BsonUtil.KeyString(v));
                }
                return s;
            });
            if (!set.Simple) return operand.Any(v => MatchEq(values, v));
            return AnyValue(values, v => set.Keys.Contains(BsonUtil.KeyString(v)));
        }

        /// <summary>True if any value, or any element of an array value, satisfies the test.</summary>
        private static bool AnyValue(List<BsonValue> values, Func<BsonValue, bool> test)
        {
            foreach (var v in values)
            {
                if (test(v)) return true;
                if (v.IsBsonArray && v.AsBsonArray.Any(test)) return true;
            }
            return false;
        }

        public static bool MatchEq(List<BsonValue> values, BsonValue target)
        {
            if (target.IsBsonRegularExpression)
            {
                var regex = target.AsBsonRegularExpression.ToRegex();
                return AnyValue(values, v => v.IsString && regex.IsMatch(v.AsString) || v.IsBsonRegularExpression && BsonUtil.ValueEquals(v, target));
            }
            if (target.IsBsonNull)
            {
                // { field: null } matches a missing field too.
                if (values.Count == 0) return true;
            }
            return AnyValue(values, v => BsonUtil.ValueEquals(v, target));
        }

        private static bool MatchCompare(List<BsonValue> values, BsonValue target, Func<int, bool> accept)
        {
            if (target.IsBsonNull && values.Count == 0) return accept(0);
            int targetType = BsonUtil.TypeOrder(target);
            return AnyValue(values, v =>
            {
                // Comparison operators only match values of the same type bracket.
                if (BsonUtil.TypeOrder(v) != targetType) return false;
                return accept(BsonUtil.Compare(v, target));
            });
        }

        private static Regex ToRegex(BsonValue pattern, string options)
        {
            if (pattern.IsBsonRegularExpression)
            {
                var re = pattern.AsBsonRegularExpression;
                return new BsonRegularExpression(re.Pattern, options ?? re.Options).ToRegex();
            }
            return new BsonRegularExpression(pattern.AsString, options ?? "").ToRegex();
        }

        private static bool TypeMatches(BsonValue v, BsonValue type)
        {
            if (type.IsString)
            {
                string name = type.AsString;
                if (name == "number") return v.IsNumeric;
                return TypeName(v) == name;
            }
            int code = (int)type.ToInt64();
            return (int)v.BsonType == code;
        }

        public static string TypeName(BsonValue v)
        {
            switch (v.BsonType)
            {
                case BsonType.Double: return "double";
                case BsonType.String: return "string";
                case BsonType.Document: return "object";
                case BsonType.Array: return "array";
                case BsonType.Binary: return "binData";
                case BsonType.Undefined: return "undefined";
                case BsonType.ObjectId: return "objectId";
                case BsonType.Boolean: return "bool";
                case BsonType.DateTime: return "date";
                case BsonType.Null: return "null";
                case BsonType.RegularExpression: return "regex";
                case BsonType.JavaScript: return "javascript";
                case BsonType.Symbol: return "symbol";
                case BsonType.JavaScriptWithScope: return "javascriptWithScope";
                case BsonType.Int32: return "int";
                case BsonType.Timestamp: return "timestamp";
                case BsonType.Int64: return "long";
                case BsonType.Decimal128: return "decimal";
                case BsonType.MinKey: return "minKey";
                case BsonType.MaxKey: return "maxKey";
                default: return "unknown";
            }
        }

        /// <summary>The fields a query pins to one value, used to seed the document an upsert inserts.</summary>
        public static void CollectEqualities(BsonDocument filter, BsonDocument target)
        {
            if (filter == null) return;
            foreach (var e in filter)
            {
                if (e.Name == "$and")
                {
                    foreach (var clause in e.Value.AsBsonArray) CollectEqualities(clause.AsBsonDocument, target);
                    continue;
                }
                if (e.Name == "$or" && e.Value.IsBsonArray && e.Value.AsBsonArray.Count == 1)
                {
                    CollectEqualities(e.Value.AsBsonArray[0].AsBsonDocument, target);
                    continue;
                }
                if (e.Name.StartsWith("$")) continue;
                if (IsOperatorDocument(e.Value))
                {
                    BsonValue eq;
                    var ops = e.Value.AsBsonDocument;
                    if (ops.TryGetValue("$eq", out eq)) BsonUtil.SetPath(target, e.Name, eq.DeepClone());
                    else if (ops.TryGetValue("$in", out eq) && eq.IsBsonArray && eq.AsBsonArray.Count == 1)
                        BsonUtil.SetPath(target, e.Name, eq.AsBsonArray[0].DeepClone());
                    continue;
                }
                if (e.Value.IsBsonRegularExpression) continue;
                BsonUtil.SetPath(target, e.Name, e.Value.DeepClone());
            }
        }
    }
}
