/*
 * Drives the ERP inbound routes with an API-key client and checks what they write to the database.
 * A posted ASN becomes a receiving linked to its PO, and a repeated ASN number is refused with
 * nothing written. Order-status posts close or cancel a PO and close an ASN, and a contract post
 * for an unknown company creates a warehouse and a work order. Each test seeds its own rows with
 * unique codes through the shared helpers, calls the route, then counts matching rows with SQL.
 * The first test opens a SignalR hub connection before posting, so the notification sent during
 * the post can be caught.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Dorvanix SAP inbound: the ERP posts its ASNs with the API key.</summary>
    [Collection("Cyrivel")]
    public class SapInboundTests : JobTest
    {
        /// <summary>
        /// Route of the ASN post; the order-status and contract tests spell their routes inline.
        /// </summary>
        const string Route = "/api/v1/dorvanix/sap/Inbound/PostASN";

        /// <summary>
        /// The collection fixture hands in the one shared factory, which the base class keeps for
        /// building clients.
        /// </summary>
        public SapInboundTests(CyrivelFactory factory) : base(factory)
        {
        }

        static object Asn(string asnNumber, string poNumber, string sku)
        {
            return new { ASNNumber = asnNumber, ASNType = "PO", PONumber = poNumber, ASNDate = "20261214", Details = new[] { new { AsnLineNumber = "10", Qty = 5, Sku = sku } } };
        }

        [Fact]
        public async Task Asn_for_a_po_becomes_a_receiving_with_the_po_lines_uom_and_hub_clients_are_told()
        {
            // A fresh warehouse, SKU and one-line PO keep this test's rows apart from others. The
            // posted body names no UOM, so the ASN detail must take its UOM from the PO line.
            string poNumber = Unique("PO"), asnNumber = Unique("ASN"), code = Unique("SKU");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(code);
            long poId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = poNumber, DocType = "PO", VendorId = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = poId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 5, IsActive = 1, CreatedBy = 1 });

            // The handler is registered and the connection started before the post, so a
            // notification sent while the post runs is not missed.
            HubConnection hub = await HubAsync("NotificationHub");
            var told = new TaskCompletionSource<JsonElement>();
            hub.On<JsonElement>("ActionNotification", n =>
            {
                // Only a notification whose message contains this test's ASN number completes the
                // task, and TrySetResult ignores any later match.
                if (n.GetProperty("message").GetString().Contains(asnNumber))
                    told.TrySetResult(n);
            });
            await hub.StartAsync();

            JObject answer = await CallAsync(ApiKeyClient(), HttpMethod.Post, Route, Asn(asnNumber, poNumber, code));

            Assert.True((bool)answer["responseDetail"][0]["success"], answer.ToString());
            Assert.Equal(poNumber, (string)answer["responseDetail"][0]["identifier"]);
            // One joined row proves four things: the ASN receiving points back to the PO through
            // RefReceivingId, it sits in the PO's warehouse, it carries the converted date, and
            // its line has number 10, quantity 5 and the PO line's item and UOM.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId
                WHERE r.ReceivingRefNo = @asnNumber AND r.DocType = 'ASN' AND r.RefReceivingId = @poId AND r.WarehouseId = @warehouseId AND r.DocDate = '2026-12-14'
                AND d.LineNo = 10 AND d.ItemMasterId = @item AND d.ItemUomId = @uom AND d.Qty = 5", new { asnNumber, poId, warehouseId, item = sku.Item, uom = sku.Uom }));
            // Waits at most ten seconds; if the delay wins, Assert.Same fails instead of the test
            // hanging.
            Assert.Same(told.Task, await Task.WhenAny(told.Task, Task.Delay(TimeSpan.FromSeconds(10))));
            // The notification names the table it concerns.
            Assert.Equal("a_receiving", told.Task.Result.GetProperty("tableName").GetString());
            await hub.DisposeAsync();
        }

        [Fact]
        public async Task An_asn_number_already_in_the_system_is_refused_and_nothing_is_written()
        {
            // The PO and an ASN receiving with the same number are seeded first, so the post meets
            // an ASN already in the system.
            string poNumber = Unique("PO"), asnNumber = Unique("ASN"), code = Unique("SKU");
            Sku(code);
            Insert("a_receiving", new { CompanyId, WarehouseId, ReceivingRefNo = poNumber, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving", new { CompanyId, WarehouseId, ReceivingRefNo = asnNumber, DocType = "ASN", IsActive = 1, CreatedBy = 1 });

            // Posted with a raw client instead of CallAsync, because CallAsync asserts a success
            // status and this call must answer 400.
            HttpResponseMessage response = await ApiKeyClient().PostAsync(Route, Json(Asn(asnNumber, poNumber, code)));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            JObject answer = JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("Existing ASN (" + asnNumber + ") found in system", (string)answer["responseDetail"][0]["message"]);
            // Still exactly one row with the ASN number, the seeded one, so the refused post wrote
            // no receiving.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @asnNumber", new { asnNumber }));
        }

        [Fact]
        public async Task Closing_a_po_saves_it_closed_and_a_second_close_is_refused()
        {
            string poNumber = Unique("PO");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            long poId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = poNumber, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            // Status CL with DeletionFlag 0 is the close request; the same body is posted twice.
            var close = new { DocType = "PO", OrderNumber = poNumber, Status = "CL", DeletionFlag = "0" };

            JObject closed = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Inbound/PostOrderStatus", close);

            Assert.True((bool)closed["responseDetail"][0]["success"], closed.ToString());
            // A close sets both IsClosed and IsReceived on the PO row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @poId AND IsClosed = 1 AND IsReceived = 1", new { poId }));
            // The second close is read as raw text, not through CallAsync, so its status code is
            // not asserted, only the refusal message.
            HttpResponseMessage again = await ApiKeyClient().PostAsync("/api/v1/dorvanix/sap/Inbound/PostOrderStatus", Json(close));
            Assert.Contains("already received/closed", await again.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Cancelling_a_po_saves_it_cancelled_and_takes_its_received_serial_out_of_stock_without_copying_it()
        {
            string poNumber = Unique("PO"), serial = Unique("SN");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // The serial is seeded as received into a receiving staging bin of a new warehouse. It
            // is then tied to the PO's single line as a received receiving serial.
            long serialId = Serial(serial, sku, Bin(Unique("RCV"), warehouseId, receiving: true));
            long poId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = poNumber, DocType = "PO", IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = poId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = poId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });

            // An empty Status with DeletionFlag 1 is the cancel request.
            JObject cancelled = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Inbound/PostOrderStatus", new { DocType = "PO", OrderNumber = poNumber, Status = "", DeletionFlag = "1" });

            Assert.True((bool)cancelled["responseDetail"][0]["success"], cancelled.ToString());
            // The cancel marks the header cancelled with a CancelledBy and deactivates its line.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @poId AND r.IsCancelled = 1 AND r.CancelledBy IS NOT NULL AND d.DeactivatedBy IS NOT NULL", new { poId }));
            // Exactly one serial row with this text means the cancel changed the existing serial
            // and did not insert a copy.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial", new { serial }));
            // The serial leaves stock by clearing IsReceived and ReceivedDate on its own row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 0 AND ReceivedDate IS NULL", new { serialId }));
            // The cancel is also logged as a CancelReceiving item transaction whose detail names
            // the serial.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE d.ItemSerialId = @serialId AND t.TranType = 'CancelReceiving'", new { serialId }));
        }

        [Theory]
        [InlineData("PO")]
        [InlineData("RDO")]
        public async Task Closing_an_asn_puts_the_cartons_of_its_received_serials_as_pallets_in_the_receiving_staging_bin_and_a_serial_without_one_on_none(string asnType)
        {
            // Runs once with ASNType PO and once with RDO. One carton code is new and one already
            // exists as a pallet serial.
            string asnNumber = Unique("ASN"), newCarton = Unique("CT"), oldCarton = Unique("CT");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), printed = Bin(Unique("PRN"), warehouseId);
            // The old carton already exists as a pallet with children in the printed bin, so the
            // close must move it, not create it.
            Insert("a_item_serial", new { Serial = oldCarton, BinId = printed, Qty = 1, IsPallet = 1, HasChild = 1, IsActive = 1, CreatedBy = 1 });
            long asnId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = asnNumber, DocType = "ASN", IsActive = 1, CreatedBy = 1 });
            // Three received serials, each on its own SKU and ASN line, carry their carton code in
            // the receiving serial's Remarks: none, the new carton and the old carton.
            foreach (string carton in new[] { null, newCarton, oldCarton })
            {
                var sku = Sku(Unique("SKU"));
                long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = printed, Qty = 1, IsActive = 1, CreatedBy = 1, EntityId = 1 });
                long detailId = Insert("a_receiving_detail", new { ReceivingId = asnId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = asnId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, ReceivedBy = 1, Remarks = carton, CreatedBy = 1 });
            }

            JObject closed = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Inbound/PostOrderStatus", new { DocType = "ASN", ASNType = asnType, OrderNumber = asnNumber, Status = "CL", DeletionFlag = "0" });

            Assert.True((bool)closed["responseDetail"][0]["success"], closed.ToString());
            // All three serials end up received in the staging bin, including the one without a
            // carton.
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial r ON r.ItemSerialId = s.ItemSerialId WHERE r.ReceivingId = @asnId AND s.IsReceived = 1 AND s.BinId = @staging", new { asnId, staging }));
            // Both cartons are pallets in the staging bin: the new one was created and the old one
            // moved from the printed bin.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial IN (@newCarton, @oldCarton) AND IsPallet = 1 AND BinId = @staging", new { newCarton, oldCarton, staging }));
            // Only two pallets are in the staging bin at all, so the serial without a carton made
            // no pallet.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE IsPallet = 1 AND BinId = @staging", new { staging }));
        }

        [Fact]
        public async Task Contract_for_an_unknown_company_code_makes_its_warehouse_and_answers_with_the_work_order_it_created()
        {
            // The company code is meant to become the warehouse code and the store code the entity
            // code. Both are unique, so neither exists before the call.
            string companyCode = Unique("WH"), storeCode = Unique("EN"), orderId = Unique("WO"), code = Unique("SKU");
            Sku(code);
            var contract = new { CompanyCode = companyCode, StoreCode = storeCode, OrderId = orderId, ContractReferenceNumber = "C1", ContractStatus = "OPEN", SupplierDescription = "SUP", VendorDescription = "VEN", VendorId = "V1",
                OrderDate = "2026-12-14T00:00:00", Details = new[] { new { Sku = code, UOM = "PCS", OrderedQty = 2 } } };

            Task<JObject> call = CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/dorvanix/sap/Contract", contract);
            // The call is raced against a thirty-second delay, so a stalled contract post fails
            // the test instead of hanging it.
            Assert.Same(call, await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(30))));

            // The reference joins the order id and the contract reference number with a dash:
            // order id WOABC with C1 gives WOABC-C1.
            Assert.Equal(orderId + "-C1", (string)call.Result["data"]["cyrivelRef"]);
            // The work-order receiving is found by that reference in PO mode, inside the new
            // warehouse and entity, with ordered quantity 2 stored as ExpectedQty on the SKU's
            // line.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_warehouse w ON w.WarehouseId = r.WarehouseId JOIN a_entity e ON e.EntityId = w.EntityId
                JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId JOIN a_item_master m ON m.ItemMasterId = d.ItemMasterId
                WHERE r.ReceivingRefNo = @refNo AND r.ReceivingMode = 'PO' AND w.Code = @companyCode AND e.Code = @storeCode AND m.Code = @code AND d.ExpectedQty = 2",
                new { refNo = orderId + "-C1", companyCode, storeCode, code }));
        }
    }
}
