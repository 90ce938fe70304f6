/*
 * Drives the GARVONIA integration endpoints over HTTP with a logged-in client, then checks the
 * outcome with direct SQL counts on the order, picking, receiving and summary tables. Sales,
 * transfer and purchase orders enter through RegisterOrder or RegisterReceiving with a doctype
 * query, and a repeat call carrying the same external id is handled as an update of that order.
 * Tests that post outward point the static OracleNetSuiteAPI.BaseUrl at a Recorder and change the
 * company's Code or EnableIntegration. They put those values back in finally blocks because every
 * test in the "Cyrivel" collection shares that static value and database. Within a test the order
 * of calls matters: the create first, then updates, then the guarded case.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using Cyrivel.Data.Model;
using Cyrivel.Data.Models;
using JsonDataClass;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>The GARVONIA sales-order update (RegisterOrder with doctype SO on an existing order).</summary>
    [Collection("Cyrivel")]
    public class GarvoniaSalesOrderTests : JobTest
    {
        /// <summary>
        /// xUnit hands in the factory shared by the "Cyrivel" collection, and the base class keeps
        /// it; the class holds no other state.
        /// </summary>
        public GarvoniaSalesOrderTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Garvonia_sales_order_update_rewrites_the_order_its_picking_and_its_hq_copy_but_not_once_picked()
        {
            // The RegisterOrder calls in this test run under the API_INTEGRATION / integration
            // right given here.
            Grant("API_INTEGRATION", "integration");
            // Codes come from Unique so that the SQL counts below, which filter on these codes,
            // match only this test's rows in the shared database.
            string sub = Unique("SUB"), wh1 = Unique("WH"), wh2 = Unique("WH"), customer = Unique("C"), a = Unique("SKU"), b = Unique("SKU"), c = Unique("SKU"), soid = Unique("SO");
            // A subsidiary without an HQ warehouse of its own: its sales orders get a transfer copy from HQ.
            long entity = Insert("a_entity", new { EntityGroupId = 1, Code = sub, Description = sub, IsActive = 1, CreatedBy = 1 });
            // The first warehouse is the location of the create, so the HQ copy's RefNo is built
            // from wh1.
            Insert("a_warehouse", new { EntityId = entity, RegionId = 1, Code = wh1, Description = wh1, IsActive = 1, IsTrackInventory = 1, CreatedBy = 1 });
            long second = Insert("a_warehouse", new { EntityId = entity, RegionId = 1, Code = wh2, Description = wh2, IsActive = 1, IsTrackInventory = 1, CreatedBy = 1 });
            // The three SKUs separate the update's cases: a appears only in the create, b in both
            // calls (qty 3 then 5), and c only in the update.
            Sku(a);
            Sku(b);
            Sku(c);
            // Another company's customer of the same code, written first.
            Insert("a_customer", new { CompanyId = Insert("a_company", new { Code = Unique("CO"), Name = "other", IsActive = 1, CreatedBy = 1 }), CustomerGroupId = 1, Code = customer, Description = customer, IsActive = 1, CreatedBy = 1 });
            // The login comes after all direct inserts, so the API sees the full setup.
            HttpClient client = await LoginAsync();
            // soid, sub and customer stay fixed, so every call addresses the same external order;
            // only the location and the item list change between calls.
            object Order(string location, params (string name, int qty)[] items) => new
            {
                ns_soid = soid, status = "Pending Fulfillment", location, subsidiary = sub, customer, memo = "ns so", items = items.Select(i => new { i.name, i.qty })
            };
            // The create and the update share this route; the server tells them apart only by
            // whether an order with this ns_soid already exists.
            const string route = "/api/Order/RegisterOrder?doctype=SO";

            // The first call creates the order (a×2, b×3 at wh1) and, because the subsidiary has
            // no HQ warehouse, also an HQ transfer copy.
            JObject created = await CallAsync(client, HttpMethod.Post, route, Order(wh1, (a, 2), (b, 3)));
            Assert.True((bool)created["success"], created.ToString());
            // The HQ copy's RefNo is "location/soid", built from the create's location; it is not
            // rebuilt when the update moves the order.
            string hqRef = wh1 + "/" + soid;
            // Exactly one transfer copy of type IsConverted must exist after the create.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @hqRef AND IsTransfer = 1 AND TransferType = 'IsConverted'", new { hqRef }));
            // The join on a_customer.CompanyId counts an order only if it points at this company's
            // customer, not at the other company's customer with the same code that was inserted
            // first.
            const string ours = "SELECT COUNT(*) FROM a_order o JOIN a_customer c ON c.CustomerId = o.CustomerId WHERE o.RefNo IN (@soid, @hqRef) AND c.CompanyId = @CompanyId";
            // 2 = the order itself plus its HQ copy, both on this company's customer.
            Assert.Equal(2L, Count(ours, new { soid, hqRef, CompanyId }));

            // Same ns_soid, so this call is an update: location wh2 with b×5 and c×1, and no a.
            JObject updated = await CallAsync(client, HttpMethod.Post, route, Order(wh2, (b, 5), (c, 1)));
            Assert.True((bool)updated["success"], updated.ToString());
            // The order itself (IsTransfer 0) now sits in the second warehouse.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @soid AND IsTransfer = 0 AND WarehouseId = @second", new { soid, second }));
            // The HQ copy keeps its wh1-based RefNo but now has the second warehouse as its
            // destination.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @hqRef AND DestinationWarehouseId = @second", new { hqRef, second }));
            // Still 2, so the update created no new order and did not switch to the other
            // company's customer.
            Assert.Equal(2L, Count(ours, new { soid, hqRef, CompanyId }));
            // The order and its HQ copy must show the same lines and picking after the update.
            foreach (string refNo in new[] { soid, hqRef })
            {
                // Order lines: a deactivated, b and c numbered by payload order; the picking mirrors them.
                Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId JOIN a_item_master m ON m.ItemMasterId = d.ItemMasterId
                    WHERE o.RefNo = @refNo AND d.IsActive = 1 AND ((m.Code = @b AND d.Qty = 5 AND d.LineNo = 1) OR (m.Code = @c AND d.Qty = 1 AND d.LineNo = 2))", new { refNo, b, c }));
                // The line query above passes even if extra lines remain, so this count of all
                // active lines (2) shows that a's line is no longer active.
                Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @refNo AND d.IsActive = 1", new { refNo }));
                // Each picking detail must carry the new quantity of its order line: b 5 and c 1.
                Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail pd ON pd.PickingId = p.PickingId JOIN a_order_detail d ON d.OrderDetailId = pd.OrderDetailId
                    JOIN a_item_master m ON m.ItemMasterId = d.ItemMasterId JOIN a_order o ON o.OrderId = p.OrderId
                    WHERE o.RefNo = @refNo AND pd.IsActive = 1 AND ((m.Code = @b AND pd.Qty = 5) OR (m.Code = @c AND pd.Qty = 1))", new { refNo, b, c }));
                // Exactly 2 active picking details, so no picking row for a is left active.
                Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail pd ON pd.PickingId = p.PickingId JOIN a_order o ON o.OrderId = p.OrderId WHERE o.RefNo = @refNo AND pd.IsActive = 1", new { refNo }));
            }

            Scalar("UPDATE a_order_detail d JOIN a_order o ON o.OrderId = d.OrderId SET d.PickedQty = 1 WHERE o.RefNo = @soid AND d.LineNo = 1", new { soid });
            // A third update to wh1 with a×9 must be refused because a line is already picked.
            JObject refused = await CallAsync(client, HttpMethod.Post, route, Order(wh1, (a, 9)));
            Assert.False((bool)refused["success"], refused.ToString());
            // The refusal message embeds the external soid in braces.
            Assert.Equal("Error! Sales Order {" + soid + "} has been picked. User is not allowed to edit order!", (string)refused["message"]);
            // The order is still in the second warehouse, so the refused update changed nothing.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo = @soid AND WarehouseId = @second", new { soid, second }));
        }

        [Fact]
        public async Task Garvonia_receiving_posts_the_received_tags_to_netsuite_as_an_item_receipt_of_the_purchase_order()
        {
            // The receiving PUT below needs the Receiving / POST right.
            Grant("Receiving", "POST");
            string wh = Unique("WH"), sku = Unique("SKU"), orderNo = Unique("PO");
            // The serials start in a receiving staging bin of this warehouse.
            long warehouseId = Warehouse(wh), staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var item = Sku(sku);
            // The receiving header's ReceivingRefNo is the purchase order number that must come
            // back as poid, and its single line expects 2 units.
            long detail = Insert("a_receiving_detail", new { ReceivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, IsActive = 1, CreatedBy = 1 }),
                LineNo = 1, ItemMasterId = item.Item, ItemUomId = item.Uom, Qty = 2, GeneratedQty = 2, IsActive = 1, CreatedBy = 1 });
            // Two tags of one SKU, each one unit, so the outbound receipt should total 2 on one
            // line.
            string[] tags = { Unique("SN"), Unique("SN") };
            foreach (string tag in tags)
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1,
                    ItemSerialId = Insert("a_item_serial", new { Serial = tag, EncodedEPC = tag, ItemMasterId = item.Item, ItemUomId = item.Uom, BinId = staging, Qty = 1, IsActive = 1, CreatedBy = 1, EntityId = 1 }) });
            HttpClient client = await LoginAsync();
            // The recorder answers every call with 200 and a success body, so the receiving call
            // is not held up by the outbound post.
            using var netSuite = new Recorder(call => (200, "{\"Success\":true,\"Message\":\"received\",\"Receipt_Id\":\"88\"}", ""));
            // The original BaseUrl and company Code are saved so the finally block can restore
            // them.
            string baseUrl = OracleNetSuiteAPI.BaseUrl, code = (string)Scalar("SELECT Code FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId });
            // EnableIntegration is read as object so that its exact original value, whatever it
            // is, can be written back.
            object integration = Scalar("SELECT EnableIntegration FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId });
            OracleNetSuiteAPI.BaseUrl = netSuite.Url + "/";
            // The outbound receipt is expected only when the company code is GARVONIA and
            // integration is on, so both are set for the duration of the test.
            Scalar("UPDATE a_company SET Code = 'GARVONIA', EnableIntegration = 1 WHERE CompanyId = @CompanyId", new { CompanyId });
            try
            {
                // The body names only the warehouse and the tags, so the receiving order is found
                // through the tags' receiving serials.
                JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/garvonia/Receiving/UpdateReceivingOrder",
                    new { Warehouse = new { Code = wh }, ItemSerialList = tags.Select(t => new { SerialNo = t }) });

                Assert.True((bool)received["success"], received.ToString());
                // The predicate matches any call, so this waits for the first recorded post; post
                // can be null, hence the ?. so that a missing call fails the assertion rather than
                // throwing.
                Recorder.Call post = await netSuite.WaitFor(c => true);
                // The restlet path and its query are compared as literal text.
                Assert.Equal("/app/site/hosting/restlet.nl?script=164&deploy=9", post?.Target);
                JObject receipt = JObject.Parse(post.Body);
                // poid is the receiving header's ReceivingRefNo.
                Assert.Equal(orderNo, (string)receipt["poid"]);
                // Single() requires the two tags to collapse into one line.
                JToken line = receipt["items"].Single();
                // Two tags of Qty 1 each give qty 2, and location carries the warehouse code.
                Assert.Equal((sku, wh, 2m), ((string)line["item_id"], (string)line["location"], (decimal)line["qty"]));
            }
            finally
            {
                // The finally block runs even when an assertion fails, so the static BaseUrl and
                // the shared company row return to their saved values for the other tests.
                OracleNetSuiteAPI.BaseUrl = baseUrl;
                Scalar("UPDATE a_company SET Code = @code, EnableIntegration = @integration WHERE CompanyId = @CompanyId", new { code, integration, CompanyId });
            }
        }

        [Fact]
        public async Task Garvonia_transfer_receiving_with_integration_receives_every_serial_of_an_imported_transfer_order_without_a_transfer_type()
        {
            // The delivery-order receiving calls below run under the DeliveryReceiving / Commit
            // right.
            Grant("DeliveryReceiving", "Commit");
            string to = Unique("WH");
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(to), issuance = Bin(Unique("ISS"), fromId, issuance: true), staging = Bin(Unique("PUT"), toId, putaway: true);
            // Each serial gets its own SKU, picking, transfer order and delivery order, so the
            // batch spans two separate transfer orders.
            var serials = new[] { Unique("SN"), Unique("SN") }.Select(serial =>
            {
                var sku = Sku(Unique("SKU"));
                // IsIssued and IsTransferTransit set to 1 make the serial look already shipped
                // from the source and on its way.
                long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = issuance, Qty = 1, IsActive = 1, IsIssued = 1, IsTransferTransit = 1, CreatedBy = 1, EntityId = 1 });
                var picking = PickingFor(fromId, sku, serialId, picked: true);
                // Turns the picked order into a transfer to the destination and leaves
                // TransferType unset, which is the case this test covers.
                Scalar("UPDATE a_order SET IsTransfer = 1, DestinationWarehouseId = @toId WHERE OrderId = @order", new { toId, order = picking.Order });
                string deliveryNo = Unique("DO");
                return new { SerialNo = serial, OrderNo = deliveryNo, DeliveryOrder = DeliveryOrderFor(deliveryNo, picking.Order, sku, serialId, picking.PickingSerial).DeliveryOrder };
            }).ToArray();
            HttpClient client = await LoginAsync();
            // The original EnableIntegration value is saved for the finally block.
            object integration = Scalar("SELECT EnableIntegration FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId });
            Scalar("UPDATE a_company SET EnableIntegration = 1 WHERE CompanyId = @CompanyId", new { CompanyId });
            try
            {
                // A batch with an unknown serial receives none of its serials.
                JObject refused = await CallAsync(client, HttpMethod.Put, "/api/v1/garvonia/Receiving/UpdateDeliveryOrderReceiving",
                    new { Warehouse = new { Code = to }, ItemSerialList = new[] { new { serials[0].SerialNo, serials[0].OrderNo }, new { SerialNo = Unique("SN"), serials[1].OrderNo } } });
                // The batch with one unknown serial is refused as a whole.
                Assert.False((bool)refused["success"], refused.ToString());
                // The known serial in that batch was not received, so a refusal leaves no partial
                // receipt.
                Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @SerialNo AND IsReceived = 1", new { serials[0].SerialNo }));

                JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/garvonia/Receiving/UpdateDeliveryOrderReceiving",
                    new { Warehouse = new { Code = to }, ItemSerialList = serials.Select(s => new { s.SerialNo, s.OrderNo }) });

                Assert.True((bool)received["success"], received.ToString());
                foreach (var s in serials)
                {
                    // A received serial is marked received, no longer in transit, and moved into
                    // the destination's putaway bin.
                    Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @SerialNo AND IsReceived = 1 AND IsTransferTransit = 0 AND BinId = @staging", new { s.SerialNo, staging }));
                    // Each serial's delivery order is marked received too.
                    Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryOrderId = @DeliveryOrder AND IsReceived = 1", new { s.DeliveryOrder }));
                }
            }
            finally
            {
                // Puts back the company's original EnableIntegration value even if an assertion
                // failed.
                Scalar("UPDATE a_company SET EnableIntegration = @integration WHERE CompanyId = @CompanyId", new { integration, CompanyId });
            }
        }

        [Fact]
        public async Task Disposal_of_a_garvonia_company_is_posted_signed_to_the_configured_netsuite_address()
        {
            // Before any change, the static BaseUrl must equal the host's ABJ:BaseUrl setting,
            // which also shows that earlier tests restored it.
            Assert.Equal(Factory.Services.GetRequiredService<IConfiguration>()["ABJ:BaseUrl"], OracleNetSuiteAPI.BaseUrl);
            string sku = Unique("SKU");
            var item = Sku(sku);
            long warehouseId = Warehouse(Unique("WH"));
            using var netSuite = new Recorder(call => (200, "{\"Success\":true,\"Message\":\"adjusted\",\"Receipt_Id\":\"77\"}", ""));
            // Saves the static BaseUrl and the company Code for the finally block; this test
            // leaves EnableIntegration unchanged.
            string baseUrl = OracleNetSuiteAPI.BaseUrl, code = (string)Scalar("SELECT Code FROM a_company WHERE CompanyId = @CompanyId", new { CompanyId });
            OracleNetSuiteAPI.BaseUrl = netSuite.Url + "/";
            Scalar("UPDATE a_company SET Code = 'GARVONIA' WHERE CompanyId = @CompanyId", new { CompanyId });
            try
            {
                // Only DisposeQty and the serial's ItemMasterId are filled in; they become item_id
                // and adjust_qty in the post.
                var disposed = new a_disposal_serial { DisposeQty = 3, a_item_serial = new a_item_serial { ItemMasterId = (int)item.Item } };
                // PostDataAsync picks what to send from TransactionType, so Disposal with one
                // disposal serial yields one adjustment line.
                var model = new IntegrationModel { CompId = CompanyId, UserId = 1, WarehouseId = (int)warehouseId, TransactionType = TransactionType.Disposal, DisposalSerials = new List<a_disposal_serial> { disposed } };

                // The helper is called in process, not through an HTTP route.
                ResponseModel response = await Cyrivel.Core.Helpers.IntegrationHelper.PostDataAsync(model);

                Assert.True(response.Success, response.Message);
                Assert.Equal("77", response.Receipt_Id);
                // Exactly one outbound call was made.
                Recorder.Call post = Assert.Single(netSuite.Calls);
                Assert.Equal("/app/site/hosting/restlet.nl?script=171&deploy=1", post.Target);
                // The request is signed: its Authorization header is an OAuth header.
                Assert.StartsWith("OAuth ", post.Headers["Authorization"]);
                JToken line = JObject.Parse(post.Body)["items"].Single();
                Assert.Equal(sku, (string)line["item_id"]);
                // Disposal is posted as a negative adjustment: DisposeQty 3 gives adjust_qty -3.
                Assert.Equal(-3m, (decimal)line["adjust_qty"]);

                // A 5xx answer is retried, then the body is kept for a later resend.
                using var down = new Recorder(call => (503, "", ""));
                // Switches to the recorder that answers every call with 503.
                OracleNetSuiteAPI.BaseUrl = down.Url + "/";
                ResponseModel failed = await Cyrivel.Core.Helpers.IntegrationHelper.PostDataAsync(model);
                Assert.Equal("Retry more than 5 times", failed.Message);
                // 6 calls = the first attempt plus 5 retries, which matches the "more than 5
                // times" message.
                Assert.Equal(6, down.Calls.Count);
                // After the last retry the body is saved in a_api_retry under PostItemAdjustment;
                // the LIKE on the SKU finds this test's row.
                Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_api_retry WHERE Action = 'PostItemAdjustment' AND Data LIKE CONCAT('%', @sku, '%')", new { sku }));
            }
            finally
            {
                // Restores the static BaseUrl and company Code even when an assertion fails.
                OracleNetSuiteAPI.BaseUrl = baseUrl;
                Scalar("UPDATE a_company SET Code = @code WHERE CompanyId = @CompanyId", new { code, CompanyId });
            }
        }

        [Fact]
        public async Task Garvonia_transfer_order_update_writes_its_picking_as_the_create_does()
        {
            // The RegisterOrder calls below run under API_INTEGRATION / integration.
            Grant("API_INTEGRATION", "integration");
            string from = Unique("WH"), to = Unique("WH"), sku = Unique("SKU"), toid = Unique("TO");
            Warehouse(from);
            Warehouse(to);
            Sku(sku);
            HttpClient client = await LoginAsync();

            // The first pass (qty 2) creates transfer order toid; the second (qty 3) is an update
            // of the same toid.
            foreach (int qty in new[] { 2, 3 })
            {
                JObject answer = await CallAsync(client, HttpMethod.Post, "/api/Order/RegisterOrder?doctype=TO",
                    new { ns_toid = toid, status = "Pending Fulfillment", from_location = from, to_location = to, memo = "ns to", items = new[] { new { name = sku, qty } } });
                Assert.True((bool)answer["success"], answer.ToString());
                // After each call, the transfer order has one picking detail carrying the quantity
                // just sent.
                Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_picking_detail pd ON pd.PickingId = p.PickingId
                    WHERE o.RefNo = @toid AND o.IsTransfer = 1 AND pd.Qty = @qty", new { toid, qty }));
            }
        }

        /// <summary>
        /// One run per status, so plain updates, cancels and closes are each checked against a
        /// look-alike order.
        /// </summary>
        [Theory]
        [InlineData("Pending Fulfillment")]
        [InlineData("Cancelled")]
        [InlineData("Closed")]
        public async Task Garvonia_sales_order_update_cancel_and_close_reach_its_own_hq_copy_not_another_whose_ref_holds_its_number(string status)
        {
            // The RegisterOrder calls below run under API_INTEGRATION / integration.
            Grant("API_INTEGRATION", "integration");
            string sub = Unique("SUB"), wh = Unique("WH"), sku = Unique("SKU"), soid = Unique("SO");
            // A subsidiary without an HQ warehouse of its own, so each sales order gets an HQ copy "wh/soid".
            Insert("a_warehouse", new { EntityId = Insert("a_entity", new { EntityGroupId = 1, Code = sub, Description = sub, IsActive = 1, CreatedBy = 1 }), RegionId = 1, Code = wh, Description = wh, IsActive = 1, IsTrackInventory = 1, CreatedBy = 1 });
            Sku(sku);
            HttpClient client = await LoginAsync();
            // The customer code is derived from soid; only the ns_soid and the status vary between
            // calls.
            object Order(string id, string state) => new { ns_soid = id, status = state, location = wh, subsidiary = sub, customer = "C" + soid, memo = "ns so", items = new[] { new { name = sku, qty = 2 } } };
            const string route = "/api/Order/RegisterOrder?doctype=SO";
            // Another order whose number holds this one's, made first.
            foreach (string id in new[] { soid + "9", soid })
                Assert.True((bool)(await CallAsync(client, HttpMethod.Post, route, Order(id, "Pending Fulfillment")))["success"]);

            // Only soid receives the status under test; its look-alike soid+"9" gets no further
            // call.
            JObject answer = await CallAsync(client, HttpMethod.Post, route, Order(soid, status));

            Assert.True((bool)answer["success"], answer.ToString());
            // Counts an HQ copy as touched if it was updated, cancelled or closed.
            const string touched = "SELECT COUNT(*) FROM a_order WHERE RefNo = @refNo AND IsTransfer = 1 AND (UpdatedDate IS NOT NULL OR IsCancelled = 1 OR IsClosed = 1)";
            // The look-alike's copy "wh/soid9" starts with "wh/soid", so matching the RefNo by
            // prefix would reach it; it must stay untouched.
            Assert.Equal(0L, Count(touched, new { refNo = wh + "/" + soid + "9" }));
            // Exactly one copy, the one for soid, shows the update.
            Assert.Equal(1L, Count(touched, new { refNo = wh + "/" + soid }));
        }

        [Fact]
        public async Task Garvonia_so2_update_of_a_non_internal_sales_order_makes_its_order_in_the_given_location()
        {
            // The SO2 calls below run under API_INTEGRATION / integration.
            Grant("API_INTEGRATION", "integration");
            string wh = Unique("WH"), sku = Unique("SKU"), soid = Unique("SO"), customer = Unique("C");
            long warehouseId = Warehouse(wh);
            Sku(sku);
            // The subsidiary is the code of entity 1 rather than a new entity, so this order does
            // not go through the HQ-copy case of the SUB tests.
            string entity = (string)Scalar("SELECT Code FROM a_entity WHERE EntityId = 1");
            HttpClient client = await LoginAsync();
            // Only so_type varies: null on the create, "Sales" on the update.
            object Order(string soType) => new { ns_soid = soid, so_type = soType, status = "Pending Fulfillment", location = wh, subsidiary = entity, customer, memo = "ns so2", items = new[] { new { name = sku, qty = 2 } } };
            Assert.True((bool)(await CallAsync(client, HttpMethod.Post, "/api/Order/RegisterOrder?doctype=SO2", Order(null)))["success"]);

            // The same ns_soid sent again, now with so_type "Sales", is an update.
            JObject updated = await CallAsync(client, HttpMethod.Post, "/api/Order/RegisterOrder?doctype=SO2", Order("Sales"));

            Assert.True((bool)updated["success"], updated.ToString());
            // After the update there is one SalesOrder, not a transfer, in the given warehouse,
            // with a picking detail of qty 2.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_picking_detail pd ON pd.PickingId = p.PickingId
                WHERE o.RefNo = @soid AND o.DocType = 'SalesOrder' AND o.IsTransfer = 0 AND o.WarehouseId = @warehouseId AND pd.Qty = 2", new { soid, warehouseId }));
        }

        [Fact]
        public async Task Garvonia_purchase_order_update_sent_twice_unchanged_posts_the_open_quantity_of_its_new_line_once()
        {
            // The RegisterReceiving calls below run under API_INTEGRATION / integration.
            Grant("API_INTEGRATION", "integration");
            string wh = Unique("WH"), vendor = Unique("V"), first = Unique("SKU"), added = Unique("SKU"), poid = Unique("PO");
            // Quantities posted on receipt are counted in this receiving bin's summary.
            long warehouseId = Warehouse(wh), bin = Bin(Unique("RCV"), warehouseId, receiving: true);
            Sku(first);
            // Only the added SKU's id is kept; the summaries of the first SKU are not checked.
            long item = Sku(added).Item;
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            string entity = (string)Scalar("SELECT Code FROM a_entity WHERE EntityId = 1");
            HttpClient client = await LoginAsync();
            // Each call carries one line; only the SKU and ns_line_id vary, and the quantity stays
            // 3.
            object Order(string sku, long line) => new { ns_poid = poid, status = "Pending Receipt", location = wh, subsidiary = entity, vendor, memo = "ns po", items = new[] { new { name = sku, qty = 3, ns_line_id = line } } };
            const string route = "/api/Receiving/RegisterReceiving?doctype=PO";
            Assert.True((bool)(await CallAsync(client, HttpMethod.Post, route, Order(first, 1)))["success"]);

            // The order gains a line, and the same update comes again.
            foreach (int call in new[] { 1, 2 })
            {
                JObject updated = await CallAsync(client, HttpMethod.Post, route, Order(added, 2));
                Assert.True((bool)updated["success"], updated.ToString());
            }

            // 3, not 6: the first update posts the new line's open 3, and the identical repeat
            // adds 0.
            Assert.Equal(3m, (decimal)Scalar("SELECT Count FROM a_bin_summary WHERE BinId = @bin AND ItemMasterId = @item", new { bin, item }));
            // The warehouse summary agrees with the bin summary at 3.
            Assert.Equal(3m, (decimal)Scalar("SELECT Count FROM a_warehouse_summary WHERE WarehouseId = @warehouseId AND ItemMasterId = @item", new { warehouseId, item }));
            // So does the item-wide summary.
            Assert.Equal(3m, (decimal)Scalar("SELECT Count FROM a_item_master_summary WHERE ItemMasterId = @item", new { item }));
        }

        [Fact]
        public async Task Garvonia_purchase_order_sent_again_unchanged_keeps_one_line_per_sku_and_posts_its_quantity_once()
        {
            // The RegisterReceiving calls below run under API_INTEGRATION / integration.
            Grant("API_INTEGRATION", "integration");
            string wh = Unique("WH"), vendor = Unique("V"), sku = Unique("SKU"), poid = Unique("PO");
            long warehouseId = Warehouse(wh), bin = Bin(Unique("RCV"), warehouseId, receiving: true);
            long item = Sku(sku).Item;
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            string entity = (string)Scalar("SELECT Code FROM a_entity WHERE EntityId = 1");
            HttpClient client = await LoginAsync();
            // One object is reused, so the create and the update are byte-for-byte the same
            // payload with line id 10.
            object order = new { ns_poid = poid, status = "Pending Receipt", location = wh, subsidiary = entity, vendor, memo = "ns po", items = new[] { new { name = sku, qty = 4, ns_line_id = 10L } } };

            // The create, then the same order as an update.
            foreach (int call in new[] { 1, 2 })
            {
                // The first pass creates purchase order poid; the second is an update of it.
                JObject answer = await CallAsync(client, HttpMethod.Post, "/api/Receiving/RegisterReceiving?doctype=PO", order);
                Assert.True((bool)answer["success"], answer.ToString());
            }

            // One active line: the repeat did not add a second line for the same SKU.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @poid AND d.IsActive = 1", new { poid }));
            // 4, not 8: the quantity was posted to the receiving bin once.
            Assert.Equal(4m, (decimal)Scalar("SELECT Count FROM a_bin_summary WHERE BinId = @bin AND ItemMasterId = @item", new { bin, item }));
        }
    }
}
