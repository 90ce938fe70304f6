/*
 * Calls two pieces of the program's logic directly, not over HTTP, and checks in the database what
 * their bulk writes left behind. Each test first inserts its own rows through the JobTest helpers,
 * using codes from Unique. It then runs one logic call and queries the tables that call wrote.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>
    /// Bulk writes of the program's own logic through the Z.Dapper.Plus stand-in, against the local MariaDB:
    /// identities read back into parent rows and carried into the children written after them.
    /// </summary>
    [Collection("Cyrivel")]
    public class DapperPlusTests : JobTest
    {
        public DapperPlusTests(CyrivelFactory factory) : base(factory)
        {
            // The logic is called directly, so the program is started first for its settings (EF6 provider, connection).
            _ = factory.Services;
        }

        /// <summary>
        /// Pairs one scanned serial with a receiving line. The serial row has to exist before the
        /// link row in a_receiving_serial, because that link needs the serial's generated
        /// ItemSerialId.
        /// </summary>
        [Fact]
        public void Pairing_inserts_new_serials_then_their_receiving_links_with_the_generated_serial_ids()
        {
            string serial = Unique("SN");
            long warehouseId = Warehouse(Unique("WH"));
            // The bin is made as a receiving bin because the new serial is looked up below by this
            // bin, so the pairing is expected to place it there.
            long binId = Bin(Unique("BIN"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receivingId = Insert("a_receiving", new { WarehouseId = warehouseId, CompanyId, ReceivingRefNo = Unique("GR"), IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            // The scan names the order, the warehouse and one serial of quantity 1 against the
            // detail line inserted above.
            var scan = new JsonItemSerialList
            {
                OrderId = receivingId,
                Warehouse = new JsonItemSerialListWarehouse { WarehouseId = (int)warehouseId },
                ItemSerialList = new List<JsonItemSerial> { new JsonItemSerial { SerialNo = serial, Qty = 1, DetailId = detailId, ItemMasterId = (int)sku.Item, ItemUomId = (int)sku.Uom } }
            };

            JsonBatchResponse response = Receiving.UpdateDorvanixPairingSerials(StandardHelper.GetCompany(CompanyId), 1, "admin", "127.0.0.1", scan);

            Assert.True(response.Success, response.Message);
            long serialId = Convert.ToInt64(Scalar("SELECT ItemSerialId FROM a_item_serial WHERE Serial = @serial AND BinId = @binId", new { serial, binId }));
            // ReceivingSerialId > 0 checks that the link row got its own identity. Matching on
            // serialId checks that the link carries the serial's generated id rather than 0.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_serial WHERE ItemSerialId = @serialId AND ReceivingDetailId = @detailId AND ReceivingSerialId > 0", new { serialId, detailId }));
            // GeneratedQty 1 is the one serial of quantity 1 paired against the line.
            Assert.Equal(1m, Convert.ToDecimal(Scalar("SELECT GeneratedQty FROM a_receiving_detail WHERE ReceivingDetailId = @detailId", new { detailId })));
        }

        /// <summary>
        /// Updates an item master whose unit list mixes an existing unit with a new one.
        /// </summary>
        [Fact]
        public async Task Item_master_bulk_update_merges_the_existing_uom_and_inserts_the_new_one_under_its_master()
        {
            string code = Unique("SKU");
            var sku = Sku(code);
            long groupId = Insert("a_item_group", new { CompanyId, Code = Unique("GRP"), Description = "group", IsActive = 1, CreatedBy = 1 });
            long brandId = Insert("a_item_brand", new { CompanyId, Code = Unique("BRD"), Description = "brand", IsActive = 1, CreatedBy = 1 });
            // ItemMasterId is set to the existing item, so the master is matched and updated, not
            // inserted. Its description and brand change, and the first query below checks both.
            var master = new a_item_master { ItemMasterId = (int)sku.Item, Code = code, Description = "renamed", ItemGroupId = (int)groupId, ItemBrandId = (int)brandId, IsStockItem = true, CreatedBy = 1, CreatedDate = DateTime.Now };
            var piece = new a_item_uom { ItemUomId = (int)sku.Uom, ItemMasterId = (int)sku.Item, CompanyId = CompanyId, Code = "PCS", Description = "one piece", Multiplier = 1, IsBase = true, IsActive = true, CreatedBy = 1, CreatedDate = DateTime.Now };
            // box is given no ItemUomId, so it is left at 0 and has to be inserted, with the
            // database numbering it.
            var box = new a_item_uom { CompanyId = CompanyId, Code = "BOX", Description = "box of ten", Multiplier = 10, IsActive = true, CreatedBy = 1, CreatedDate = DateTime.Now };
            master.a_item_uom = new List<a_item_uom> { piece, box };

            JsonDetailedResponse response = await MasterDataItemMaster.Update_Dapper(new List<a_item_master> { master }, 1, CompanyId);

            Assert.True(response.responseDetail.All(x => x.Success), string.Join("; ", response.responseDetail.Select(x => x.Message)));
            Assert.Equal("renamed", Scalar("SELECT Description FROM a_item_master WHERE ItemMasterId = @id AND ItemBrandId = @brandId", new { id = sku.Item, brandId }));
            Assert.Equal("one piece", Scalar("SELECT Description FROM a_item_uom WHERE ItemUomId = @id", new { id = sku.Uom }));
            // box.ItemUomId is read from the object itself, which shows that the generated
            // identity was written back into it. It is larger than sku.Uom because it was numbered
            // after the existing unit.
            Assert.True(box.ItemUomId > sku.Uom);
            Assert.Equal(sku.Item, Convert.ToInt64(Scalar("SELECT ItemMasterId FROM a_item_uom WHERE ItemUomId = @id AND Code = 'BOX' AND Multiplier = 10", new { id = box.ItemUomId })));
            // Two units remain under the master: piece was updated in place, not inserted a second
            // time.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_uom WHERE ItemMasterId = @id", new { id = sku.Item }));
        }
    }
}
