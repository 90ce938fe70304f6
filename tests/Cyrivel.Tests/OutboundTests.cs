using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Outbound jobs: stock leaves the warehouse (picked, issued, sold).</summary>
    [Collection("Cyrivel")]
    public class OutboundTests : JobTest
    {
        public OutboundTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Mark_sold_moves_the_serial_to_the_issuance_bin_and_refuses_an_unknown_serial()
        {
            Grant("Bin", "IsApiAccess");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            long issuanceBin = Bin(Unique("ISS"), warehouseId, issuance: true);
            long stockBin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, stockBin);
            HttpClient client = await LoginAsync();

            JObject sold = await CallAsync(client, HttpMethod.Put, "/api/V1/MarkSold/UpdateMarkSoldBySerials", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial, ItemMasterId = sku.Item, BinId = stockBin } }
            });
            Assert.True((bool)sold["success"], sold.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsIssued = 1 AND IsPicked = 1 AND BinId = @issuanceBin", new { serialId, issuanceBin }));

            JObject unknown = await CallAsync(client, HttpMethod.Put, "/api/V1/MarkSold/UpdateMarkSoldBySerials", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial } }
            });
            Assert.False((bool)unknown["success"]);
        }
        [Fact]
        public async Task Picking_a_reserved_serial_moves_it_to_staging_and_completes_the_picking_and_its_order()
        {
            Grant("Picking", "Read");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("STG"), warehouseId, issuance: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, Bin(Unique("BIN"), warehouseId));
            long orderId = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, CreatedBy = 1 });
            long orderDetailId = Insert("a_order_detail", new { OrderId = orderId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, ReservedQty = 1, IsActive = 1, CreatedBy = 1 });
            long pickingId = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = orderId, RefNo = Unique("PK"), IsActive = 1, CreatedBy = 1 });
            long pickingDetailId = Insert("a_picking_detail", new { PickingId = pickingId, OrderDetailId = orderDetailId, Qty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_picking_serial", new { PickingDetailId = pickingDetailId, ItemSerialId = serialId, Qty = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/Picking/UpdatePickingOrder", new
            {
                IsSerial = true,
                OrderId = pickingId,
                Warehouse = new { Code = wh, WarehouseId = warehouseId },
                ItemSerialList = new[] { new { ItemSerialId = serialId, SerialNo = serial } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND BinId = @staging", new { serialId, staging }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND PickedBy = 1", new { serialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsPicked = 1 AND d.PickedQty = 1", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsPicked = 1 AND d.PickedQty = 1", new { orderId }));
        }
    }
}
