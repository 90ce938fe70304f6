/*
 * Shared test plumbing: a collection fixture so every test class runs against one hosted program,
 * and a base class with helpers for HTTP and SignalR clients and for direct access to the
 * program's MySQL database. Insert fills any required column a test leaves out. That lets the
 * seeding helpers name only the columns a job reads and chain each generated id into the next
 * insert. Recorder is a small loopback HTTP server that keeps each request the program sends it
 * and answers through a test-supplied function. Tests can then wait for a matching request with
 * WaitFor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Cyrivel.Data;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>The program builds its host once per process reliably, so every test class shares one.</summary>
    [CollectionDefinition("Cyrivel")]
    public class CyrivelCollection : ICollectionFixture<CyrivelFactory>
    {
    }

    /// <summary>
    /// What the job tests share: a logged-in client of the started program, and direct access to its
    /// MariaDB to put in the rows a job needs and to read what the job wrote. Codes are unique per test.
    /// </summary>
    public abstract class JobTest
    {
        /// <summary>
        /// Ids of the seeded company, warehouse and user group that the helpers default to; Bin's
        /// warehouse parameter and the rootadmin user take WarehouseId.
        /// </summary>
        public const int CompanyId = 1, WarehouseId = 1, UserGroupId = 1;
        /// <summary>
        /// Sent in the X-API-Key header by ApiKeyClient.
        /// </summary>
        public const string ApiKey = "local-api-key";
        protected readonly CyrivelFactory Factory;

        protected JobTest(CyrivelFactory factory)
        {
            Factory = factory;
        }

        protected static string Unique(string prefix)
        {
            // Appends the first ten hex digits of a new GUID in upper case, so PO becomes PO plus
            // ten characters. That keeps codes from colliding between tests that share the
            // database.
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 10).ToUpperInvariant();
        }

        protected async Task<HttpClient> LoginAsync(string username = "admin")
        {
            HttpClient client = Factory.CreateClient();
            // The token comes back in a Token response header. GetValues throws if that header is
            // absent, and Single throws if it appears more than once.
            HttpResponseMessage login = await client.PostAsync("/api/v1/Authenticate/ApiLogin", Json(new { Username = username, Password = "Cyrivel#Admin1" }));
            // Every later request on this client carries the token as a bearer header.
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + login.Headers.GetValues("Token").Single());
            return client;
        }

        /// <summary>A client that calls with the configured API key (its user is made from rootadmin on first use).</summary>
        protected HttpClient ApiKeyClient()
        {
            // rootadmin is inserted only when no user has that name, so repeated calls add it
            // once; its random password is never used to log in.
            if (Scalar("SELECT UserId FROM a_user WHERE Username = 'rootadmin'") == null)
                Insert("a_user", new { EntityId = 1, WarehouseId = WarehouseId, UserGroupId, Username = "rootadmin", Password = Unique("X"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = Factory.CreateClient();
            // Requests authenticate with the key instead of a login token.
            client.DefaultRequestHeaders.Add("X-API-Key", ApiKey);
            return client;
        }

        /// <summary>A SignalR client of the hub that signs in with a login token, as a device does (not started).</summary>
        protected async Task<HubConnection> HubAsync(string hub)
        {
            // The token is read back from a fresh logged-in client's Authorization header.
            string token = (await LoginAsync()).DefaultRequestHeaders.Authorization.Parameter;
            return new HubConnectionBuilder()
                .WithUrl(Factory.Server.BaseAddress + hub, options =>
                {
                    // WebSockets only, with negotiation skipped, because the in-memory test server
                    // is reached through its own WebSocket client and not a network socket.
                    options.Transports = HttpTransportType.WebSockets;
                    options.SkipNegotiation = true;
                    options.WebSocketFactory = async (context, cancel) =>
                    {
                        var client = Factory.Server.CreateWebSocketClient();
                        // Each socket upgrade request carries the token as a bearer Authorization
                        // header.
                        client.ConfigureRequest = request => request.Headers["Authorization"] = "Bearer " + token;
                        return await client.ConnectAsync(context.Uri, cancel);
                    };
                })
                .Build();
        }

        /// <summary>
        /// A plain HTTP/1.1 listener on a free loopback port that keeps each request the program sends it
        /// and answers what the test's function gives (status, JSON body, extra headers), so a test can see
        /// which address a call reaches and with what. One request per connection.
        /// </summary>
        protected sealed class Recorder : IDisposable
        {
            /// <summary>
            /// One parsed request: method, percent-decoded target, body text, and headers looked up
            /// without regard to case.
            /// </summary>
            public sealed class Call
            {
                public string Method, Target, Body;
                public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Port 0 lets the operating system pick a free loopback port, read back through Port.
            /// </summary>
            private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
            /// <summary>
            /// Maps each Call to a status code, a JSON body (null sends an empty body) and extra
            /// header lines. Each header line must end in CRLF, because they are pasted just before
            /// the blank line.
            /// </summary>
            private readonly Func<Call, (int Status, string Body, string Headers)> _answer;
            /// <summary>
            /// Calls in arrival order; connections fill it from background tasks, hence a
            /// concurrent queue.
            /// </summary>
            public readonly ConcurrentQueue<Call> Calls = new ConcurrentQueue<Call>();

            public Recorder(Func<Call, (int Status, string Body, string Headers)> answer)
            {
                _answer = answer;
                _listener.Start();
                // The accept loop runs in the background until Stop makes AcceptTcpClientAsync
                // throw, which ends it. Each connection is served on its own task.
                _ = Task.Run(async () =>
                {
                    while (true)
                    {
                        TcpClient client;
                        try { client = await _listener.AcceptTcpClientAsync(); }
                        catch (Exception) { return; }
                        _ = Task.Run(() => Serve(client));
                    }
                });
            }

            public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
            public string Url => "http://127.0.0.1:" + Port;

            /// <summary>
            /// Reads the head byte by byte up to the blank line, parses the request line and
            /// headers, and reads exactly Content-Length body bytes. It then records the call,
            /// writes one response and closes the connection.
            /// </summary>
            private async Task Serve(TcpClient client)
            {
                using (client)
                using (NetworkStream stream = client.GetStream())
                {
                    var head = new List<byte>();
                    // Stops once the last four bytes are CRLF CRLF; a connection that closes
                    // earlier is dropped without being recorded.
                    while (head.Count < 4 || Encoding.ASCII.GetString(head.GetRange(head.Count - 4, 4).ToArray()) != "\r\n\r\n")
                    {
                        int b = stream.ReadByte();
                        if (b < 0) return;
                        head.Add((byte)b);
                    }
                    // Empty entries are removed, so the terminating blank line yields no header.
                    string[] lines = Encoding.UTF8.GetString(head.ToArray()).Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                    // Method and target come from the first line split on spaces. The target is
                    // percent-decoded so a test can match it in plain form.
                    var call = new Call { Method = lines[0].Split(' ')[0], Target = Uri.UnescapeDataString(lines[0].Split(' ')[1]) };
                    foreach (string line in lines.Skip(1))
                        call.Headers[line.Substring(0, line.IndexOf(':'))] = line.Substring(line.IndexOf(':') + 1).Trim();
                    // Without Content-Length the body is empty; a chunked body is not read.
                    var body = new byte[call.Headers.TryGetValue("Content-Length", out string length) ? int.Parse(length) : 0];
                    // ReadAsync may return fewer bytes than asked, so reading repeats until the
                    // buffer is full.
                    for (int read = 0; read < body.Length;)
                        read += await stream.ReadAsync(body, read, body.Length - read);
                    call.Body = Encoding.UTF8.GetString(body);
                    // The call is queued before the answer is built, so WaitFor sees it even if
                    // the answer function throws.
                    Calls.Enqueue(call);
                    (int status, string text, string headers) = _answer(call);
                    byte[] answer = Encoding.UTF8.GetBytes(text ?? "");
                    // The reason phrase is a fixed X. Content-Length counts the UTF-8 bytes of the
                    // body, and Connection: close matches serving one request per connection.
                    byte[] start = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " X\r\nContent-Type: application/json\r\nContent-Length: " + answer.Length + "\r\nConnection: close\r\n" + headers + "\r\n");
                    await stream.WriteAsync(start, 0, start.Length);
                    await stream.WriteAsync(answer, 0, answer.Length);
                }
            }

            /// <summary>The first kept request that matches, waiting up to ten seconds for calls made in the background.</summary>
            public async Task<Call> WaitFor(Func<Call, bool> match)
            {
                // 100 polls 100 ms apart give about ten seconds; null means nothing matched by
                // then.
                for (int i = 0; i < 100; i++)
                {
                    // Enumerating the queue works on a snapshot, so it can run while requests
                    // still arrive; the oldest match wins.
                    Call found = Calls.FirstOrDefault(match);
                    if (found != null)
                        return found;
                    await Task.Delay(100);
                }
                return null;
            }

            public void Dispose()
            {
                // Stopping the listener also ends the accept loop.
                _listener.Stop();
            }
        }

        protected static StringContent Json(object body)
        {
            // A string is sent as is, taken to be JSON already; any other object is serialized
            // with Json.NET.
            return new StringContent(body as string ?? JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Sends the request, with a JSON body when one is given, and asserts a success status. The
        /// failure message carries the route, status code and body text. The answer must parse as a
        /// JSON object, or JObject.Parse throws.
        /// </summary>
        protected static async Task<JObject> CallAsync(HttpClient client, HttpMethod method, string route, object body = null)
        {
            var request = new HttpRequestMessage(method, route);
            if (body != null)
                request.Content = Json(body);
            HttpResponseMessage response = await client.SendAsync(request);
            string text = await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, route + " answered " + (int)response.StatusCode + ": " + text);
            return JObject.Parse(text);
        }

        private static string ConnectionString
        {
            get
            {
                // When GlobalVariables holds no connection string yet, Congfigure is called with
                // CyrivelDataEntities before the value is read.
                if (GlobalVariables.ConnectionStrings == null)
                    GlobalVariables.Congfigure("CyrivelDataEntities");
                return GlobalVariables.ConnectionStrings;
            }
        }

        /// <summary>
        /// Inserts one row with the given values; NOT NULL columns without a default that are not given
        /// get 0, '' or now, so a test names only what its job reads. Returns the generated id.
        /// </summary>
        protected static long Insert(string table, object values)
        {
            // The anonymous object's property names become column names, keyed without regard to
            // case so a filled column cannot duplicate a given one.
            var given = values.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(values), StringComparer.OrdinalIgnoreCase);
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                // Finds the current schema's NOT NULL columns of this exact table that have no
                // default and are not auto-increment, the ones an insert would fail without.
                // BINARY makes the table name match case-sensitively.
                var fill = new MySqlCommand("SELECT COLUMN_NAME, DATA_TYPE FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND BINARY TABLE_NAME = @t AND IS_NULLABLE = 'NO' AND COLUMN_DEFAULT IS NULL AND EXTRA NOT LIKE '%auto_increment%'", conn);
                fill.Parameters.AddWithValue("@t", table);
                using (var reader = fill.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        string column = reader.GetString(0), type = reader.GetString(1);
                        if (!given.ContainsKey(column))
                            given[column] = type.Contains("date") || type.Contains("time") ? DateTime.Now : type.Contains("char") || type.Contains("text") ? "" : 0;
                    }
                }
                // Table and column names are pasted in backticks, while values go in as parameters
                // named after their columns.
                var insert = new MySqlCommand("INSERT INTO `" + table + "` (" + string.Join(", ", given.Keys.Select(k => "`" + k + "`")) + ") VALUES (" + string.Join(", ", given.Keys.Select(k => "@" + k)) + ")", conn);
                foreach (var pair in given)
                    insert.Parameters.AddWithValue("@" + pair.Key, pair.Value ?? DBNull.Value);
                insert.ExecuteNonQuery();
                // Returns the auto-increment id MySQL reports for this insert; the seeding helpers
                // chain it into the next row.
                return insert.LastInsertedId;
            }
        }

        protected static object Scalar(string sql, object parameters = null)
        {
            using (var conn = new MySqlConnection(ConnectionString))
            {
                conn.Open();
                var command = new MySqlCommand(sql, conn);
                if (parameters != null)
                    foreach (var p in parameters.GetType().GetProperties())
                        command.Parameters.AddWithValue("@" + p.Name, p.GetValue(parameters) ?? DBNull.Value);
                object value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        protected static long Count(string sql, object parameters = null)
        {
            // Convert.ToInt64 turns the count into a long; a null from Scalar becomes 0.
            return Convert.ToInt64(Scalar(sql, parameters));
        }

        /// <summary>Gives the seeded ADMIN group the API permission (module controller + action name) a route checks.</summary>
        protected static void Grant(string controller, string action)
        {
            // The module, its action and the group's permission are each looked up first and
            // inserted only when missing, so granting twice adds no duplicates; ?? takes the found
            // id or the new one.
            object moduleId = Scalar("SELECT ModuleId FROM a_module WHERE CompanyId = @c AND Controller = @m AND IsActive = 1 LIMIT 1", new { c = CompanyId, m = controller })
                ?? Insert("a_module", new { CompanyId, Name = controller, Controller = controller, IsActive = 1, CreatedBy = 1 });
            object actionId = Scalar("SELECT ActionId FROM a_action WHERE ModuleId = @m AND Name = @a LIMIT 1", new { m = moduleId, a = action })
                ?? Insert("a_action", new { CompanyId, ModuleId = moduleId, Name = action, Description = action, IsActive = 1, CreatedBy = 1 });
            if (Scalar("SELECT UserActionId FROM a_user_action WHERE UserGroupId = @g AND ActionId = @a AND IsActive = 1 LIMIT 1", new { g = UserGroupId, a = actionId }) == null)
                Insert("a_user_action", new { UserGroupId, ActionId = actionId, IsActive = 1, CreatedBy = 1 });
        }

        /// <summary>An active SKU with one UOM; returns (ItemMasterId, ItemUomId).</summary>
        protected static (long Item, long Uom) Sku(string code, string uom = "PCS")
        {
            // The UOM is the item's base, default inbound and default outbound unit with
            // multiplier 1, so quantities need no conversion.
            long item = Insert("a_item_master", new { Code = code, Description = code, EntityId = 1, IsActive = 1, IsStockItem = 1, CreatedBy = 1 });
            long itemUom = Insert("a_item_uom", new { CompanyId, ItemMasterId = item, Code = uom, Description = uom, Multiplier = 1, IsBase = 1, IsDefaultInbound = 1, IsDefaultOutbound = 1, IsActive = 1, CreatedBy = 1 });
            return (item, itemUom);
        }

        /// <summary>A new active warehouse of the seeded entity and region; returns its WarehouseId.</summary>
        protected static long Warehouse(string code)
        {
            long id = Insert("a_warehouse", new { EntityId = 1, RegionId = 1, Code = code, Description = code, IsActive = 1, IsTrackInventory = 1, CreatedBy = 1 });
            // The new warehouse is also mapped to user 1.
            Insert("a_user_warehouse_map", new { CompanyId, UserId = 1, WarehouseId = id, CreatedBy = 1 });
            return id;
        }

        /// <summary>A new active bin in a new zone of the warehouse (a staging bin when a flag says so); returns its BinId.</summary>
        protected static long Bin(string code, long warehouseId = WarehouseId, bool receiving = false, bool putaway = false, bool picking = false, bool issuance = false)
        {
            // Each bin gets its own zone with the same code; the boolean flags are stored in the
            // staging columns.
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = code, Description = code, IsActive = 1, CreatedBy = 1 });
            return Insert("a_bin", new { ZoneId = zone, BinTypeId = 1, Code = code, Description = code, IsActive = 1, CreatedBy = 1, CompanyId,
                IsReceivingStaging = receiving, IsPutawayStaging = putaway, IsPickingStaging = picking, IsIssuanceStaging = issuance });
        }

        /// <summary>
        /// A customer order of one line for the serial, with its picking order reserving that serial
        /// (already picked when <paramref name="picked"/>).
        /// </summary>
        protected static (long Order, long Picking, long PickingDetail, long PickingSerial) PickingFor(long warehouseId, (long Item, long Uom) sku, long serialId, bool picked)
        {
            // Inserts the order, its line, the picking, the picking line and the picking serial in
            // that order, each id feeding the next. Every quantity is 1, and picked sets the
            // picked flags and a picked quantity of 1 instead of 0.
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, IsPicked = picked, CreatedBy = 1 });
            long orderDetail = Insert("a_order_detail", new { OrderId = order, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, ReservedQty = 1, PickedQty = picked ? 1 : 0, IsActive = 1, CreatedBy = 1 });
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), IsActive = 1, IsPicked = picked, CreatedBy = 1 });
            long pickingDetail = Insert("a_picking_detail", new { PickingId = picking, OrderDetailId = orderDetail, Qty = 1, PickedQty = picked ? 1 : 0, IsActive = 1, CreatedBy = 1 });
            long pickingSerial = Insert("a_picking_serial", new { PickingDetailId = pickingDetail, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPicked = picked, CreatedBy = 1 });
            return (order, picking, pickingDetail, pickingSerial);
        }

        /// <summary>A delivery order (its number given) for the picked serial of the picking; returns (DeliveryOrderId, DeliveryOrderSerialId).</summary>
        protected static (long DeliveryOrder, long DeliveryOrderSerial) DeliveryOrderFor(string deliveryNo, long orderId, (long Item, long Uom) sku, long serialId, long pickingSerialId)
        {
            // Header, one line of quantity 1 for the SKU, and the serial row tying the picking
            // serial and item serial to that line.
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = orderId, DeliveryRefNo = deliveryNo, IsActive = 1, CreatedBy = 1 });
            long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 });
            return (deliveryOrder, Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, PickingSerialId = pickingSerialId, ItemSerialId = serialId }));
        }

        /// <summary>A received serial of one piece in a bin (in stock); returns its ItemSerialId.</summary>
        /// <summary>
        /// A second company with its own entity group and entity, a warehouse with a receiving staging bin,
        /// and an item with its base unit.
        /// </summary>
        protected static (long Company, long Entity, long Warehouse, long Bin, (long Item, long Uom) Sku) OtherCompany()
        {
            // The entity group and zone are inserted inline, their ids feeding the entity and bin.
            // Every code is unique, and the bin is a receiving staging bin under the new company.
            long company = Insert("a_company", new { Code = Unique("CO"), Name = "other", IsActive = 1, CreatedBy = 1 });
            long entity = Insert("a_entity", new { EntityGroupId = Insert("a_entity_group", new { CompanyId = company, Code = Unique("EG"), Description = "other", IsActive = 1, CreatedBy = 1 }), Code = Unique("EN"), Description = "other", IsActive = 1, CreatedBy = 1 });
            long warehouse = Insert("a_warehouse", new { EntityId = entity, RegionId = 1, Code = Unique("WH"), Description = "other", IsActive = 1, IsTrackInventory = 1, CreatedBy = 1 });
            long bin = Insert("a_bin", new { ZoneId = Insert("a_zone", new { WarehouseId = warehouse, Code = Unique("Z"), Description = "other", IsActive = 1, CreatedBy = 1 }), BinTypeId = 1, Code = Unique("RCV"), Description = "other", IsActive = 1, CreatedBy = 1, CompanyId = company, IsReceivingStaging = 1 });
            long item = Insert("a_item_master", new { Code = Unique("SKU"), Description = "other", EntityId = entity, IsActive = 1, IsStockItem = 1, CreatedBy = 1 });
            return (company, entity, warehouse, bin, (item, Insert("a_item_uom", new { CompanyId = company, ItemMasterId = item, Code = "PCS", Description = "PCS", Multiplier = 1, IsBase = 1, IsActive = 1, CreatedBy = 1 })));
        }

        /// <summary>
        /// Inserts a received serial of one piece in the given bin, with the EPC defaulting to the
        /// serial text; returns its ItemSerialId.
        /// </summary>
        protected static long Serial(string serial, (long Item, long Uom) sku, long binId, string epc = null)
        {
            return Insert("a_item_serial", new { Serial = serial, EncodedEPC = epc ?? serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = binId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
        }
    }
}
