using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Dorvanix jobs.</summary>
    [Collection("Cyrivel")]
    public class DorvanixTests : JobTest
    {
        public DorvanixTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Write_off_by_epc_makes_an_adjustment_to_zero_and_an_inventory_transaction_for_the_serial()
        {
            Grant("WriteOff", "Update");
            if (Scalar("SELECT AdjustmentTypeId FROM a_adjustment_type WHERE Code = 'Write Off'") == null)
                Insert("a_adjustment_type", new { Code = "Write Off", Description = "Write Off", ApprovalLevel = 0, IsActive = 1, CreatedBy = 1 });
            string epc = Unique("EPC");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("BIN"), warehouseId), epc);
            HttpClient client = await LoginAsync();

            JObject written = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/Adjustment/UpdateWriteOff", new { WarehouseId = warehouseId, EpcDetails = new[] { epc } });

            Assert.True((bool)written["success"], written.ToString());
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_adjustment a JOIN a_adjustment_serial s ON s.AdjustmentId = a.AdjustmentId
                WHERE a.WarehouseId = @warehouseId AND s.ItemSerialId = @serialId AND s.OriginalQty = 1 AND s.NewQty = 0", new { warehouseId, serialId }));
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId
                WHERE d.ItemSerialId = @serialId AND t.TranType = 'Writeoff' AND t.TotalQty = 1 AND t.ItemMasterId = @item AND t.TransactionWarehouseId = @warehouseId", new { serialId, item = sku.Item, warehouseId }));
        }

        [Fact]
        public async Task Stock_count_scan_records_each_serial_once_and_a_closed_count_is_refused()
        {
            Grant("StockCount", "Access");
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            long serialId = Serial(Unique("SN"), Sku(Unique("SKU")), bin);
            long countId = Insert("a_stock_count", new { WarehouseId = warehouseId, RefNo = Unique("SC"), IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();
            var scan = new { StockCountId = countId, WarehouseId = warehouseId, EpcDetails = new[] { serialId.ToString() } };

            JObject first = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/StockCount/UpdateStockCount", scan);
            JObject again = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/StockCount/UpdateStockCount", scan);
            Assert.True((bool)first["success"] && (bool)again["success"], first.ToString() + again);
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_stock_count_entry WHERE StockCountId = @countId AND ItemSerialId = @serialId AND BinId = @bin AND Count = 1 AND IsRFID = 1 AND ScannedBy = 1", new { countId, serialId, bin }));

            Scalar("UPDATE a_stock_count SET IsCompleted = 1 WHERE StockCountId = @countId", new { countId });
            JObject closed = await CallAsync(client, HttpMethod.Put, "/api/v2/dorvanix/StockCount/UpdateStockCount", scan);
            Assert.False((bool)closed["success"]);
        }
    }
}
