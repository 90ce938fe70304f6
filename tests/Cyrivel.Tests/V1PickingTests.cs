/*
 * Exercises the V1 picking routes against pickings seeded straight into the database. The cases
 * are picking a line's serial, unpicking it, picking from a mobile device against an outside
 * picking line, and creating a shipment order. Each test seeds warehouse, item, serial and picking
 * rows, logs in, makes its call, and checks the flags and quantities the call must change at each
 * level, from serial through picking detail and picking to order. PickingFor returns the order,
 * picking, picking-detail and picking-serial ids, which the queries use to address exact rows.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>V1 picking jobs: picking a picking order's serials by line, and unpicking them.</summary>
    [Collection("Cyrivel")]
    public class V1PickingTests : JobTest
    {
        public V1PickingTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Update_picking_order_picks_the_lines_serial_into_the_issuance_bin_and_completes_the_picking_and_its_order()
        {
            Grant("Picking", "UpdatePickingOrder");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            // The issuance bin is where the serial must end up after picking.
            long issuance = Bin(Unique("ISS"), warehouseId, issuance: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, Bin(Unique("BIN"), warehouseId));
            // picked: false leaves the picking serial open for the route to pick. The discards
            // drop the detail and picking-serial ids, which this test does not check.
            var (orderId, pickingId, _, _) = PickingFor(warehouseId, sku, serialId, picked: false);
            // The route identifies the picking by its reference, so the RefNo is read back from
            // the picking id.
            string pickingNo = (string)Scalar("SELECT RefNo FROM a_picking WHERE PickingId = @pickingId", new { pickingId });
            // GroupCode is the code of entity 1's entity group, read from the database rather than
            // written into the request.
            string group = (string)Scalar("SELECT g.Code FROM a_entity e JOIN a_entity_group g ON g.EntityGroupId = e.EntityGroupId WHERE e.EntityId = 1");
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/UpdatePickingOrder", new
            {
                WarehouseCode = wh,
                GroupCode = group,
                Details = new[] { new { TransactionNo = pickingNo, ItemMasterId = sku.Item, LineNo = 1, SerialNo = serial, EpcNo = serial, Qty = 1 } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // The serial must be flagged picked and moved from its ordinary bin into the issuance
            // bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND BinId = @issuance", new { serialId, issuance }));
            // The picking serial records user 1 as PickedBy.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND PickedBy = 1", new { serialId }));
            // The picking has a single line of quantity 1, so this one pick must complete both the
            // picking and its order with PickedQty 1 on each detail.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsPicked = 1 AND d.PickedQty = 1", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsPicked = 1 AND d.PickedQty = 1", new { orderId }));
        }

        [Fact]
        public async Task Unpick_releases_the_picked_serial_and_reopens_the_picking_and_its_order_with_an_unpicked_history_entry()
        {
            Grant("Picking", "Update");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            // The serial is inserted by hand so it can start already picked, in an issuance bin,
            // with EncodedEPC equal to its serial text.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("STG"), warehouseId, issuance: true), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
            // picked: true seeds the picking serial as already picked, which is the state the
            // unpick call undoes.
            var (orderId, pickingId, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
            string pickingNo = (string)Scalar("SELECT RefNo FROM a_picking WHERE PickingId = @pickingId", new { pickingId });
            HttpClient client = await LoginAsync();

            // The serial list's OrderId carries the picking id, not the order id, while OrderNo is
            // the picking's reference.
            JObject unpicked = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/Unpick", new
            {
                OrderNo = pickingNo,
                Warehouse = new { Code = wh, Id = warehouseId },
                ItemSerialList = new[] { new { SerialNo = serial, OrderId = pickingId } }
            });

            Assert.True((bool)unpicked["success"], unpicked.ToString());
            // Unpick deactivates the picking serial rather than deleting it, recording user 1 as
            // DeactivatedBy.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsActive = 0 AND IsPicked = 0 AND DeactivatedBy = 1", new { pickingSerialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 0", new { serialId }));
            // Both the picking and its order reopen with PickedQty back at 0 on their details.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsPicked = 0 AND d.PickedQty = 0", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsPicked = 0 AND d.PickedQty = 0", new { orderId }));
            // The history entry is polled up to 50 times, 100 ms apart (about 5 seconds), stopping
            // at the first non-zero count. The assertion after the loop fails both on a timeout
            // (0) and on a duplicate entry (2).
            long history = 0;
            for (int i = 0; i < 50 && history == 0; i++)
            {
                await Task.Delay(100);
                history = Count("SELECT COUNT(*) FROM a_order_tran t JOIN a_order_tran_detail d ON d.OrderTranId = t.OrderTranId WHERE t.PickingId = @pickingId AND t.TranType = 'Unpicked' AND d.IsEdited = 1", new { pickingId });
            }
            Assert.Equal(1L, history);

            // Repeating the same unpick must fail now that the serial is no longer picked.
            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/Unpick", new { OrderNo = pickingNo, Warehouse = new { Code = wh, Id = warehouseId }, ItemSerialList = new[] { new { SerialNo = serial, OrderId = pickingId } } });
            Assert.False((bool)again["success"], again.ToString());
        }

        [Fact]
        public async Task Update_picking_serial_picks_the_reserved_serial_completes_its_line_and_counts_it_on_the_outside_picking_line()
        {
            Grant("Picking", "UpdatePickingSerial");
            string wh = Unique("WH"), serial = Unique("SN"), device = Unique("DEV"), outsideNo = Unique("EXT");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, Bin(Unique("BIN"), warehouseId));
            var (orderId, pickingId, pickingDetailId, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: false);
            string pickingNo = (string)Scalar("SELECT RefNo FROM a_picking WHERE PickingId = @pickingId", new { pickingId });
            // A device row whose serial number the request sends as MobileDeviceSerial.
            Insert("c_device", new { SerialNo = device, IsActive = 1 });
            // An outside picking with one line: 0 picked, 1 waiting. The request's OrderNo finds
            // it by its order number.
            long outsideLine = Insert("a_external_picking_detail", new { ExternalPickingId = Insert("a_external_picking", new { OrderNo = outsideNo }), LineNo = 1, PickedQty = 0, WaitingQty = 1 });
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Put, "/api/v1/Picking/UpdatePickingSerial", new
            {
                MobileDeviceSerial = device,
                Details = new[] { new { TransactionNo = pickingNo, OrderNo = outsideNo, ItemMasterId = sku.Item, LineNo = 1, SerialNo = serial, EpcNo = serial, Qty = 1 } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // The reserved picking serial is picked by user 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsPicked = 1 AND PickedBy = 1", new { pickingSerialId }));
            // The line of quantity 1 reaches PickedQty 1 and is flagged completed.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_detail WHERE PickingDetailId = @pickingDetailId AND PickedQty = 1 AND IsCompleted = 1", new { pickingDetailId }));
            // With its only line complete, the order is flagged completed too.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE OrderId = @orderId AND IsCompleted = 1", new { orderId }));
            // On the outside line, the one unit moves from waiting to picked: PickedQty 0→1 and
            // WaitingQty 1→0.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_external_picking_detail WHERE ExternalPickingDetailId = @outsideLine AND PickedQty = 1 AND WaitingQty = 0", new { outsideLine }));
        }

        [Fact]
        public async Task Create_shipment_order_makes_an_order_of_the_warehouses_company_with_its_lines()
        {
            Grant("Picking", "CreateShipmentOrder");
            string wh = Unique("WH"), sku = Unique("SKU"), orderNo = Unique("SO");
            long warehouseId = Warehouse(wh);
            Sku(sku);
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/CreateShipmentOrder", new
            {
                OrderNo = orderNo,
                Warehouse = new { Code = wh },
                OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 3 } }
            });

            Assert.True((bool)created["success"], created.ToString());
            // The order must be in the warehouse given by code, under CompanyId, with DocType
            // 'Generate' and a single detail numbered 1 carrying the OrderQty of 3.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId
                WHERE o.RefNo = @orderNo AND o.WarehouseId = @warehouseId AND o.CompanyId = @CompanyId AND o.DocType = 'Generate' AND d.Qty = 3 AND d.LineNo = 1",
                new { orderNo, warehouseId, CompanyId }));
        }
    }
}
