/*
 * Integration tests for the V1 receiving endpoint: each test seeds warehouse, bin, item and order
 * rows straight into the database, logs in, posts a receiving request, then checks the stored rows
 * with counting queries. Each test builds its own warehouse, bin and codes from Unique, and its
 * queries filter on those values or on ids returned by Insert. The cases are receiving serials
 * already linked to an order, a batch holding one unknown serial, and pairing mode, where the
 * endpoint creates the serials from an order number and item code. A small polling helper waits
 * for history rows that appear after the response.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>V1 receiving of serials into their receiving orders (api/v1/Receiving/UpdateReceivingOrder).</summary>
    [Collection("Cyrivel")]
    public class V1ReceivingUpdateTests : JobTest
    {
        public V1ReceivingUpdateTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Receiving_serials_receives_the_order_and_records_its_transactions()
        {
            // Grant runs before LoginAsync in every test here, so the client's session is created
            // after the rights are set.
            Grant("Receiving", "W");
            string warehouseCode = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(warehouseCode);
            // The serial is placed in this bin, and the test later expects the receiving
            // transaction to name it as its destination bin.
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The serial starts with IsReceived = 0, so the later checks for IsReceived = 1 show
            // that the endpoint changed it.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = 0, CreatedBy = 1 });
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Purchase", IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            // This row ties the serial to both the order line and the order; the endpoint is
            // expected to mark it received.
            long receivingSerialId = Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The warehouse is named by code, while each serial is named by its number together
            // with the order id it belongs to.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/UpdateReceivingOrder", new
            {
                Warehouse = new { Code = warehouseCode },
                ItemSerialList = new[] { new { SerialNo = serial, OrderId = receivingId } }
            });

            Assert.True((bool)received["success"], received.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND ReceivedBy = 1", new { serialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_serial WHERE ReceivingSerialId = @receivingSerialId AND IsReceived = 1", new { receivingSerialId }));
            // With one line of Qty 1 and one serial received, the line's ReceivedQty must reach 1
            // and the order header must be flagged as received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receivingId AND r.IsReceived = 1 AND d.ReceivedQty = 1", new { receivingId }));
            // Exactly one transaction detail row must exist for the serial, under a Receiving
            // transaction in the test's warehouse and staging bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE t.TranType = 'Receiving' AND t.TransactionWarehouseId = @warehouseId AND t.DestinationBinId = @staging AND d.ItemSerialId = @serialId", new { warehouseId, staging, serialId }));
            // The order's lines as they were before the receiving are kept in its history (written after the answer).
            Assert.True(await EventuallyAsync(() => Count("SELECT COUNT(*) FROM a_order_tran t JOIN a_order_tran_detail d ON d.OrderTranId = t.OrderTranId WHERE t.ReceivingId = @receivingId AND d.ReceivingDetailId = @detailId AND d.JsonOldValue LIKE '%\"ReceivedQty\":0.0%'", new { receivingId, detailId }) == 1));
        }

        [Fact]
        public async Task A_batch_with_an_unknown_serial_receives_none_of_its_serials()
        {
            Grant("Receiving", "W");
            // The second code is never inserted anywhere, so the endpoint cannot find it.
            string warehouseCode = Unique("WH"), serial = Unique("SN"), unknown = Unique("SN");
            long warehouseId = Warehouse(warehouseCode);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = 0, CreatedBy = 1 });
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Purchase", IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            long receivingSerialId = Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The unknown serial comes after the valid one, so a pass shows that the valid serial
            // was not committed even though it was handled first.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/UpdateReceivingOrder", new
            {
                Warehouse = new { Code = warehouseCode },
                ItemSerialList = new[] { new { SerialNo = serial, OrderId = receivingId }, new { SerialNo = unknown, OrderId = receivingId } }
            });

            Assert.False((bool)received["success"], received.ToString());
            // The message text is matched exactly, including the unknown serial number.
            Assert.Equal("Serial: " + unknown + " not found", (string)received["message"]);
            // The valid serial stays open on its order, so the corrected batch can be received again.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_serial WHERE ReceivingSerialId = @receivingSerialId AND IsReceived = 0", new { receivingSerialId }));
            // No transaction detail row may exist for the valid serial, meaning no stock movement
            // was written for it.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_tran_detail WHERE ItemSerialId = @serialId", new { serialId }));
        }

        [Fact]
        public async Task Pairing_receiving_creates_the_serials_on_the_order_line()
        {
            Grant("Receiving", "W");
            // The order number serves as the order's ReceivingRefNo here and as OrderNo in the
            // request; the item code is used both for the item and for ItemMasterCode.
            string warehouseCode = Unique("WH"), orderNo = Unique("PO"), itemCode = Unique("SKU");
            // These serials are never inserted; in pairing mode the endpoint has to create them.
            string[] serials = { Unique("SN"), Unique("SN") };
            long warehouseId = Warehouse(warehouseCode);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(itemCode);
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "Purchase", IsActive = 1, CreatedBy = 1 });
            // The line quantity of 2 matches the two serials sent, so both ReceivedQty and
            // GeneratedQty are expected to end at 2.
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/UpdateReceivingOrder", new
            {
                IsPairing = true,
                OrderNo = orderNo,
                Warehouse = new { Code = warehouseCode },
                ReceivingDetail = new { ItemMasterCode = itemCode, ItemUomCode = "PCS" },
                ItemSerialList = new[] { new { SerialNo = serials[0], Qty = 1 }, new { SerialNo = serials[1], Qty = 1 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // Both created serials must be received, sit in the staging bin, carry the item, and
            // be linked and received on this order line.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial r ON r.ItemSerialId = s.ItemSerialId WHERE s.Serial IN (@a, @b) AND s.IsReceived = 1 AND s.BinId = @staging AND s.ItemMasterId = @item AND r.ReceivingDetailId = @detailId AND r.IsReceived = 1", new { a = serials[0], b = serials[1], staging, item = sku.Item, detailId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receivingId AND r.IsReceived = 1 AND r.IsGenerated = 1 AND d.ReceivedQty = 2 AND d.GeneratedQty = 2", new { receivingId }));
            // The count is filtered only by warehouse and bin, which belong to this test alone, so
            // 2 means one transaction detail row per serial.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE t.TranType = 'Receiving' AND t.TransactionWarehouseId = @warehouseId AND t.DestinationBinId = @staging", new { warehouseId, staging }));
        }

        /// <summary>
        /// Polls a condition for roughly ten seconds and returns its final result, for rows written
        /// after the endpoint has already answered.
        /// </summary>
        private static async Task<bool> EventuallyAsync(Func<bool> condition)
        {
            // The loop stops as soon as the condition holds; if it first holds on the third check,
            // two 200 ms delays pass and the last line checks it once more.
            for (int i = 0; i < 50 && !condition(); i++)
                await Task.Delay(200);
            return condition();
        }
    }
}
