// Local stand-in for the outside Monitor ERP API used by VALRITO and Lannedor (one instance per port). Paths are
// "/{LanguageCode}/{CompanyNumber}/{endpoint}". Login checks the configured user and password and answers the
// session id in the "X-Monitor-SessionId" header; every other call needs that header (401 without it). Queries
// ("Get...") read the in-memory store with OData-style $filter (eq/ne/gt/ge/lt/le joined by AND, and
// contains(Field,'a','b')), $select, $expand, $orderby, $top and $skip; "{endpoint}/{id}" reads one entity.
// Commands answer {"EntityId"}: Create... adds an entity (and its Rows), Add/Update/Remove...Row change rows,
// ReportDeliveries also makes a customer order invoice. Master data goes in through POST /_stub/{Parts|...}.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ErpServer
{
    public static class Monitor
    {
        // entity type ids the change log uses for purchase and customer orders
        const string PurchaseOrderType = "3a8dd78d-902d-4e50-8de6-c0aee4ce582e";
        const string CustomerOrderType = "9a008bab-1814-43ec-afa5-4e42a5c3b36c";

        public static Service Build(string name, string section, int fallbackPort)
        {
            var s = new Service(name);
            s.Ports.Add(Settings.Port(section + ":URISettings:Port", null, fallbackPort));
            string root = Settings.Get(section + ":URISettings:LanguageCode", "en") + "/" + Settings.Get(section + ":URISettings:CompanyNumber", "001") + "/";
            string kind = "mon-" + name.ToLowerInvariant();
            s.Seeded = (collection, added) =>
            {
                foreach (var r in added.OfType<JsonObject>())
                {
                    // rows given inside an order are also kept as rows of their own, with ParentOrderId
                    var kept = s.Store.Find(collection, "Id", Json.Str(r, "Id"));
                    if (kept != null && Json.Get(kept, "Rows") is JsonArray rows && collection.EndsWith("Orders", StringComparison.OrdinalIgnoreCase))
                    {
                        var newRows = new JsonArray();
                        foreach (var row in rows.OfType<JsonObject>().ToList())
                            newRows.Add(NewRow(s.Store, collection, Json.Str(kept, "Id"), (JsonObject)row.DeepClone()).DeepClone());
                        Json.Set(kept, "Rows", newRows);
                    }
                    ChangeLog(s.Store, collection, Json.Str(r, "Id"), 0);
                }
            };

            var uri = Settings.Config?.GetSection(section + ":URISettings").GetChildren().ToList() ?? new List<Microsoft.Extensions.Configuration.IConfigurationSection>();
            foreach (var entry in uri)
            {
                string key = entry.Key, path = entry.Value;
                if (string.IsNullOrWhiteSpace(path) || !(key.EndsWith("Endpoint") || key == "AddCustomerOrderInvoiceRow")) continue;
                string bare = Regex.Replace(key, "Endpoint$", "");
                if (key == "AuthEndpoint")
                {
                    s.Map("POST", root + path, c => Login(c, section, kind));
                }
                else if (bare.StartsWith("Get"))
                {
                    string collection = bare.Substring(3);
                    s.Map("GET", root + path, c => Authed(c, kind, cc => Query(cc, collection)));
                    s.Map("GET", root + path + "/{id}", c => Authed(c, kind, cc => One(cc, collection)));
                }
                else
                {
                    string command = bare;
                    s.Map("POST", root + path, c => Authed(c, kind, cc => Command(cc, command)));
                }
            }
            return s;
        }

        static Task Login(Ctx c, string section, string kind)
        {
            var body = c.Json() as JsonObject;
            string user = Json.Str(body, "CompanyUserName") ?? Json.Str(body, "username");
            string password = Json.Str(body, "CompanyPassword") ?? Json.Str(body, "password");
            if (!Tokens.SameSecret(user, Settings.Get(section + ":AuthSettings:Username")) || !Tokens.SameSecret(password, Settings.Get(section + ":AuthSettings:Password")))
                return c.SendJson(401, new JsonObject { ["Message"] = "Login failed: wrong user name or password" });
            string session = Tokens.Issue(kind, user, TimeSpan.FromHours(8));
            c.Http.Response.Headers["X-Monitor-SessionId"] = session;
            return c.SendJson(200, new JsonObject { ["SessionId"] = session });
        }

        static Task Authed(Ctx c, string kind, Func<Ctx, Task> next)
        {
            if (Tokens.Check(kind, c.Header("X-Monitor-SessionId")) == null)
                return c.SendJson(401, new JsonObject { ["Message"] = "Missing or expired session (X-Monitor-SessionId)" });
            return next(c);
        }

        // ---------- queries ----------

        static Task Query(Ctx c, string collection)
        {
            List<JsonObject> rows;
            lock (c.Store.Lock) rows = c.Store.List(collection).ToList();
            try
            {
                var filter = Filter(c.Query("$filter"));
                rows = rows.Where(filter).ToList();
            }
            catch (FormatException ex) { return c.SendJson(400, new JsonObject { ["Message"] = "Bad $filter: " + ex.Message }); }

            string orderBy = c.Query("$orderby");
            if (!string.IsNullOrWhiteSpace(orderBy))
            {
                var parts = orderBy.Split(',')[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                bool desc = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                var cmp = Comparer<string>.Create(Json.Compare);
                rows = (desc ? rows.OrderByDescending(r => Json.Str(r, parts[0]), cmp) : rows.OrderBy(r => Json.Str(r, parts[0]), cmp)).ToList();
            }
            else rows = rows.OrderBy(r => Json.Str(r, "Id"), Comparer<string>.Create(Json.Compare)).ToList();
            if (int.TryParse(c.Query("$skip"), out int skip)) rows = rows.Skip(skip).ToList();
            if (int.TryParse(c.Query("$top"), out int top)) rows = rows.Take(top).ToList();
            return c.SendJson(200, new JsonArray(rows.Select(r => (JsonNode)Project(r, c.Query("$select"), c.Query("$expand"))).ToArray()));
        }

        static Task One(Ctx c, string collection)
        {
            var r = c.Store.Find(collection, "Id", c.Route["id"]);
            if (r == null) return c.SendJson(404, new JsonObject { ["Message"] = $"{collection} {c.Route["id"]} not found" });
            return c.SendJson(200, Project(r, c.Query("$select"), c.Query("$expand")));
        }

        /// <summary>$select keeps only the named fields (missing ones are left out); $expand adds the named navigation fields.</summary>
        static JsonObject Project(JsonObject r, string select, string expand)
        {
            JsonObject full;
            lock (r) full = (JsonObject)r.DeepClone();
            if (string.IsNullOrWhiteSpace(select)) return full;
            var keep = select.Split(',').Select(x => x.Trim()).Concat((expand ?? "").Split(',').Select(x => x.Trim().Split('(')[0])).Where(x => x.Length > 0).ToList();
            var o = new JsonObject();
            foreach (var k in keep)
            {
                var kv = full.FirstOrDefault(p => string.Equals(p.Key, k, StringComparison.OrdinalIgnoreCase));
                if (kv.Key != null && !o.ContainsKey(kv.Key)) o[kv.Key] = kv.Value?.DeepClone();
            }
            return o;
        }

        static readonly Regex Clause = new Regex(@"^\s*([\w/]+)\s+(eq|ne|gt|ge|lt|le)\s+(.+?)\s*$", RegexOptions.IgnoreCase);
        static readonly Regex Contains = new Regex(@"^\s*contains\(\s*([\w/]+)\s*,(.*)\)\s*$", RegexOptions.IgnoreCase);

        /// <summary>A predicate for an OData-style filter of clauses joined by AND.</summary>
        static Func<JsonObject, bool> Filter(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return r => true;
            var tests = new List<Func<JsonObject, bool>>();
            foreach (var part in Regex.Split(filter, @"\s+and\s+", RegexOptions.IgnoreCase))
            {
                var m = Contains.Match(part);
                if (m.Success)
                {
                    string field = m.Groups[1].Value;
                    var values = Regex.Matches(m.Groups[2].Value, @"'((?:[^']|'')*)'|([^,\s]+)").Cast<Match>().Select(x => x.Groups[1].Success ? x.Groups[1].Value.Replace("''", "'") : x.Groups[2].Value).ToList();
                    tests.Add(r => values.Any(v => string.Equals(Field(r, field), v, StringComparison.OrdinalIgnoreCase)));
                    continue;
                }
                m = Clause.Match(part);
                if (!m.Success) throw new FormatException(part);
                string f = m.Groups[1].Value, op = m.Groups[2].Value.ToLowerInvariant(), raw = m.Groups[3].Value;
                string value = raw.StartsWith("'") && raw.EndsWith("'") && raw.Length >= 2 ? raw.Substring(1, raw.Length - 2).Replace("''", "'") : (raw.Equals("null", StringComparison.OrdinalIgnoreCase) ? null : raw);
                tests.Add(r =>
                {
                    string have = Field(r, f);
                    if (value == null || have == null)
                        return op == "eq" ? have == value : op == "ne" && have != value;
                    int cmp = Json.Compare(have, value);
                    switch (op)
                    {
                        case "eq": return cmp == 0;
                        case "ne": return cmp != 0;
                        case "gt": return cmp > 0;
                        case "ge": return cmp >= 0;
                        case "lt": return cmp < 0;
                        default: return cmp <= 0;
                    }
                });
            }
            return r => { lock (r) return tests.All(t => t(r)); };
        }

        /// <summary>A field by name, "Nav/Field" for a field of a navigation object.</summary>
        static string Field(JsonObject r, string path)
        {
            JsonNode n = r;
            foreach (var p in path.Split('/')) n = Json.Get(n as JsonObject, p);
            return n is JsonValue ? Json.Text(n) : null;
        }

        // ---------- commands ----------

        static Task Command(Ctx c, string command)
        {
            var body = c.Json() as JsonObject;
            if (body == null) return c.SendJson(400, new JsonObject { ["Message"] = "Body must be a JSON object" });
            var m = Regex.Match(command, @"^(Add|Update|Remove)(\w+?)Rows?$");
            if (command.StartsWith("Create")) return Create(c, command.Substring(6), body);
            if (m.Success && m.Groups[1].Value == "Add" && m.Groups[2].Value != "Delivery") return AddRow(c, Plural(m.Groups[2].Value), body);
            if (m.Success && m.Groups[1].Value != "Add") return ChangeRow(c, Plural(m.Groups[2].Value), body, m.Groups[1].Value == "Remove");

            // other commands (arrivals, deliveries, stock movements, delivery rows) are kept as they came
            var kept = (JsonObject)body.DeepClone();
            kept.Remove("Id");
            c.Store.Add(command, kept);
            Book(c, command, body);
            var answer = new JsonObject { ["EntityId"] = Json.Get(kept, "Id").DeepClone() };
            if (command == "ReportDeliveries")
            {
                var invoice = new JsonObject { ["CustomerOrderId"] = Json.Str(body, "CustomerOrderId") ?? Json.Str(body, "OrderId"), ["ReportId"] = Json.Get(kept, "Id").DeepClone() };
                c.Store.Add("CustomerOrderInvoices", invoice);
                answer["CustomerOrderInvoiceIds"] = new JsonArray(Json.Get(invoice, "Id").DeepClone());
            }
            return c.SendJson(200, answer);
        }

        /// <summary>
        /// Arrivals add to, deliveries and withdrawals take from, the Balance of each part location named
        /// (PartLocationId + Quantity); delivered quantities are added to the customer order rows named.
        /// </summary>
        static void Book(Ctx c, string command, JsonObject body)
        {
            int sign = command.Contains("Arrival") ? 1 : (command.Contains("Deliver") || command.Contains("Withdrawal") ? -1 : 0);
            if (sign == 0) return;
            var objects = new List<JsonObject>();
            if (body != null) objects.Add(body);
            Json.Walk(body, (k, v) => { if (v is JsonObject o) objects.Add(o); });
            lock (c.Store.Lock)
                foreach (var o in objects)
                {
                    if (!decimal.TryParse(Json.Str(o, "Quantity"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal qty)) continue;
                    var location = Json.Get(o, "PartLocationId") == null ? null : c.Store.Find("PartLocations", "Id", Json.Str(o, "PartLocationId"));
                    if (location != null)
                    {
                        decimal.TryParse(Json.Str(location, "Balance"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal balance);
                        Json.Set(location, "Balance", balance + sign * qty);
                    }
                    var row = sign < 0 && Json.Get(o, "CustomerOrderRowId") != null ? c.Store.Find("CustomerOrderRows", "Id", Json.Str(o, "CustomerOrderRowId")) : null;
                    if (row != null)
                    {
                        decimal.TryParse(Json.Str(row, "DeliveredQuantity"), NumberStyles.Any, CultureInfo.InvariantCulture, out decimal delivered);
                        Json.Set(row, "DeliveredQuantity", delivered + qty);
                    }
                }
        }

        static string Plural(string s) { return s.EndsWith("s") ? s : s + "s"; }
        static string Singular(string s) { return s.EndsWith("s") ? s.Substring(0, s.Length - 1) : s; }

        /// <summary>Create{Things}: the entity goes in {Things}, each of its Rows also in {Thing}Rows with ParentOrderId.</summary>
        static Task Create(Ctx c, string collection, JsonObject body)
        {
            var entity = (JsonObject)body.DeepClone();
            entity.Remove("Id");
            var rows = Json.Get(entity, "Rows") as JsonArray;
            c.Store.Add(collection, entity);
            string id = Json.Str(entity, "Id");
            if (rows != null)
            {
                var kept = new JsonArray();
                foreach (var row in rows.OfType<JsonObject>().ToList())
                    kept.Add(NewRow(c.Store, collection, id, (JsonObject)row.DeepClone()).DeepClone());
                Json.Set(entity, "Rows", kept);
            }
            ChangeLog(c.Store, collection, id, 0);
            return c.SendJson(200, new JsonObject { ["EntityId"] = long.Parse(id) });
        }

        static JsonObject NewRow(Store store, string collection, string parentId, JsonObject row)
        {
            if (Json.Get(row, "Id") != null && store.Find(Singular(collection) + "Rows", "Id", Json.Str(row, "Id")) != null) row.Remove("Id");
            if (Json.Get(row, "Id") == null) row.Remove("Id");
            row["ParentOrderId"] = long.Parse(parentId);
            if (Json.Get(row, "OrderRowType") == null) row["OrderRowType"] = int.TryParse(Json.Str(row, "RowType"), out int t) ? t : 1;
            store.Add(Singular(collection) + "Rows", row);
            return row;
        }

        /// <summary>Add{Thing}Row: the parent is named by {Thing}Id in the body.</summary>
        static Task AddRow(Ctx c, string collection, JsonObject body)
        {
            string parentId = Json.Str(body, Singular(collection) + "Id");
            var parent = parentId == null ? null : c.Store.Find(collection, "Id", parentId);
            if (parent == null) return c.SendJson(404, new JsonObject { ["Message"] = $"{Singular(collection)} {parentId} not found" });
            var row = NewRow(c.Store, collection, parentId, (JsonObject)body.DeepClone());
            lock (c.Store.Lock)
            {
                if (!(Json.Get(parent, "Rows") is JsonArray list)) parent["Rows"] = list = new JsonArray();
                list.Add(row.DeepClone());
            }
            ChangeLog(c.Store, collection, parentId, 1);
            return c.SendJson(200, new JsonObject { ["EntityId"] = Json.Get(row, "Id").DeepClone() });
        }

        /// <summary>Update/Remove{Thing}Row by {Thing}RowId; update values may come wrapped as {"Value": x}.</summary>
        static Task ChangeRow(Ctx c, string collection, JsonObject body, bool remove)
        {
            string rowId = Json.Str(body, Singular(collection) + "RowId");
            string rowsName = Singular(collection) + "Rows";
            var row = rowId == null ? null : c.Store.Find(rowsName, "Id", rowId);
            if (row == null) return c.SendJson(404, new JsonObject { ["Message"] = $"{Singular(collection)} row {rowId} not found" });
            string parentId = Json.Str(row, "ParentOrderId");
            var parent = c.Store.Find(collection, "Id", parentId);
            lock (c.Store.Lock)
            {
                if (remove) c.Store.List(rowsName).Remove(row);
                else
                    foreach (var kv in body.ToList())
                    {
                        if (kv.Key.Equals(Singular(collection) + "RowId", StringComparison.OrdinalIgnoreCase)) continue;
                        var v = kv.Value is JsonObject w && Json.Get(w, "Value") != null ? Json.Get(w, "Value") : kv.Value;
                        Json.Set(row, kv.Key, v?.DeepClone());
                    }
                if (Json.Get(parent, "Rows") is JsonArray embedded)
                {
                    var old = embedded.OfType<JsonObject>().FirstOrDefault(x => Json.Str(x, "Id") == rowId);
                    if (old != null) embedded.Remove(old);
                    if (!remove) embedded.Add(row.DeepClone());
                }
            }
            ChangeLog(c.Store, collection, parentId, 1);
            return c.SendJson(200, new JsonObject { ["EntityId"] = long.Parse(rowId) });
        }

        /// <summary>Purchase and customer order changes are written to EntityChangeLogs, as the ERP's change log would.</summary>
        static void ChangeLog(Store store, string collection, string entityId, int changeType)
        {
            string type = collection.Equals("PurchaseOrders", StringComparison.OrdinalIgnoreCase) ? PurchaseOrderType
                : collection.Equals("CustomerOrders", StringComparison.OrdinalIgnoreCase) ? CustomerOrderType : null;
            if (type == null || !long.TryParse(entityId, out long id)) return;
            store.Add("EntityChangeLogs", new JsonObject
            {
                ["ChangeType"] = changeType,
                ["EntityTypeId"] = type,
                ["EntityId"] = id,
                ["ModifiedTimestamp"] = DateTimeOffset.Now.ToString("o", CultureInfo.InvariantCulture),
            });
        }
    }
}
