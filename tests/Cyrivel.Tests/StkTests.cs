using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>stk jobs: the Xilnex integration over the running ErpServer stand-in (STK:URISettings:BaseUri).</summary>
    [Collection("Cyrivel")]
    public class StkTests : JobTest
    {
        public StkTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>
        /// One static client for all tests, with no base address. Stub builds full addresses for
        /// it.
        /// </summary>
        private static readonly HttpClient Xilnex = new HttpClient();

        /// <summary>A collection of the STK stand-in: what the program sent it, or what a test puts in.</summary>
        private string Stub(string collection)
        {
            // Plain concatenation with no separator added, so a configured base ending in "/"
            // yields ".../_stub/purchaseOrders".
            return Factory.Services.GetRequiredService<IConfiguration>()["STK:URISettings:BaseUri"] + "_stub/" + collection;
        }

        private static long NoteId()
        {
            // Takes the first four Guid bytes as an unsigned int and adds 1,000,000. That gives a
            // random key from 1,000,000 up to 4,295,967,295, which fits a long but can exceed int.
            return BitConverter.ToUInt32(Guid.NewGuid().ToByteArray(), 0) + 1000000L;
        }

        [Fact]
        public async Task Goods_receiving_posts_the_received_lines_and_marks_them_and_their_serials_posted()
        {
            long poId = NoteId();
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IntegrationKey = poId, IsActive = 1, CreatedBy = 1 });
            var items = new[] { Sku(Unique("SKU")), Sku(Unique("SKU")) };
            foreach (var sku in items)
            {
                // Each line orders 2 but has received 1, backed by one received serial of Qty 1.
                // Posting should therefore post 1 per line.
                long detail = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detail, ItemSerialId = Serial(Unique("SN"), sku, bin), Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            }
            string[] codes = items.Select(s => (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @Item", new { s.Item })).ToArray();
            (await Xilnex.PostAsync(Stub("purchaseOrders"), Json(new { Id = poId, PoItems = codes.Select(c => new { ItemCode = c, EnterQuantity = 2 }) }))).EnsureSuccessStatusCode();

            JObject posted = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v1/stk/Receiving/GoodsReceiving/CreateGoodsReceiving?receiveId=" + receivingId);

            Assert.True((bool)posted["success"], posted.ToString());
            // One row per line joined to its serial, so 2 means every header, line and serial row
            // was marked posted with PostedQty 1.
            Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId JOIN a_receiving_serial s ON s.ReceivingDetailId = d.ReceivingDetailId
                WHERE r.ReceivingId = @receivingId AND r.IsPosted = 1 AND d.PostedQty = 1 AND d.IsPosted = 1 AND s.IsPosted = 1", new { receivingId }));
            var received = JArray.Parse(await Xilnex.GetStringAsync(Stub("goodsReceives"))).Single(r => (string)r["PurchaseOrderId"] == poId.ToString());
            // The codes sent must equal the local codes in the same order.
            Assert.Equal(codes, received["ReceivedItems"].Select(i => (string)i["ItemCode"]));
        }

        [Fact]
        public async Task Transfer_note_of_a_known_order_updates_its_line_and_adds_the_new_one()
        {
            long noteId = NoteId(), lineId = NoteId();
            long warehouseId = Warehouse(Unique("WH"));
            string firstCode = Unique("SKU"), secondCode = Unique("SKU"), firstUom = Unique("U"), secondUom = Unique("U");
            var first = Sku(firstCode, firstUom);
            var second = Sku(secondCode, secondUom);
            // The local order carries the note id as its IntegrationKey. Its only line carries
            // lineId with Qty 1, which is how the incoming note line is matched to it.
            long orderId = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("TN"), IntegrationKey = noteId, IsActive = 1, IsReserved = 1, CreatedBy = 1 });
            long firstLine = Insert("a_order_detail", new { OrderId = orderId, LineNo = 1, ItemMasterId = first.Item, ItemUomId = first.Uom, Qty = 1, IntegrationKey = lineId, IsActive = 1, CreatedBy = 1 });
            Insert("a_picking", new { WarehouseId = warehouseId, OrderId = orderId, RefNo = Unique("PK"), IsActive = 1, CreatedBy = 1 });
            (await Xilnex.PostAsync(Stub("transferNotes"), Json(new
            {
                Id = noteId,
                TransferItems = new[] { new { Id = lineId, ItemCode = firstCode, Uom = firstUom, EnterQuantity = 3 }, new { Id = NoteId(), ItemCode = secondCode, Uom = secondUom, EnterQuantity = 2 } }
            }))).EnsureSuccessStatusCode();
            long timestamp = (long)JArray.Parse(await Xilnex.GetStringAsync(Stub("transferNotes"))).Single(n => (long)n["Id"] == noteId)["timestamp"];

            JObject read = await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v1/stk/Picking/PickingOrder/GetTransferOrder?limit=1&lastTimeStamp=" + (timestamp - 1));

            Assert.True((bool)read["success"], read.ToString());
            // The matched line must be updated in place from 1 to 3.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderDetailId = @firstLine AND Qty = 3 AND IsActive = 1", new { firstLine }));
            // The note's second line has no local match, so it must be added as a new active line
            // with Qty 2.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order_detail WHERE OrderId = @orderId AND ItemMasterId = @Item AND ItemUomId = @Uom AND Qty = 2 AND IsActive = 1", new { orderId, second.Item, second.Uom }));
        }

        [Fact]
        public async Task Cancel_transfer_order_cancels_the_note_of_the_picking_and_refuses_an_unknown_picking()
        {
            // A picking id from int.MaxValue−999 up to int.MaxValue, used as a picking the test
            // never created.
            long noteId = NoteId(), unknown = int.MaxValue - NoteId() % 1000;
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId));
            var (orderId, pickingId, _, _) = PickingFor(warehouseId, sku, serialId, picked: true);
            // Links the picking's order to the note id that the cancellation is expected to send.
            Scalar("UPDATE a_order SET IntegrationKey = @noteId WHERE OrderId = @orderId", new { noteId, orderId });
            HttpClient client = ApiKeyClient();

            JObject refused = await CallAsync(client, HttpMethod.Get, "/api/v1/stk/Picking/PickingOrder/CancelTransferOrder?pickingId=" + unknown);
            Assert.False((bool)refused["success"]);

            JObject cancelled = await CallAsync(client, HttpMethod.Get, "/api/v1/stk/Picking/PickingOrder/CancelTransferOrder?pickingId=" + pickingId);
            Assert.True((bool)cancelled["success"], cancelled.ToString());
            // One joined row means every condition held at once. The picking is cancelled, the
            // order is reset to DocType 'Manual', the line has no picked or reserved qty left, and
            // the serial is no longer picked.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_order o ON o.OrderId = p.OrderId JOIN a_order_detail d ON d.OrderId = o.OrderId JOIN a_item_serial s ON s.ItemSerialId = @serialId
                WHERE p.PickingId = @pickingId AND p.IsCancelled = 1 AND o.DocType = 'Manual' AND d.PickedQty = 0 AND d.ReservedQty = 0 AND s.IsPicked = 0", new { pickingId, serialId }));
            var sent = JArray.Parse(await Xilnex.GetStringAsync(Stub("cancelledTransferNotes"))).Select(n => (string)n["TransferNoteId"]).ToList();
            Assert.Contains(noteId.ToString(), sent);
            Assert.DoesNotContain(unknown.ToString(), sent);
        }
    }
}
