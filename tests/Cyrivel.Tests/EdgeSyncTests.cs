/*
 * Tests the edge side of sync with one running app that plays both roles. A Remote Get action is
 * called for the master's answer, and the chosen rows are edited. One of those rows is deleted
 * locally, and the batch is posted, gzip-compressed and base64-encoded, to the matching Local
 * upsert action. SyncDatabase.IsMaster and AllowOverride are static and shared, so each upsert
 * sets them to edge values and puts the saved values back in a finally block. The last test only
 * reads Remote Gets and checks that rows keyed above the int range come back.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Edge sync: rows that the master's Remote Get actions give are pushed into an edge database through LocalController.</summary>
    [Collection("Cyrivel")]
    public class EdgeSyncTests : JobTest
    {
        public EdgeSyncTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Local_upsert_merges_the_rows_a_remote_get_gave_as_gzip_base64()
        {
            // The codes from Unique are what the filter below uses to pick these two brands out of
            // every brand the Get returns.
            string first = Unique("BR"), second = Unique("BR");
            long firstId = Insert("a_item_brand", new { CompanyId, Code = first, Description = "old", IsActive = 1, CreatedBy = 1 });
            long secondId = Insert("a_item_brand", new { CompanyId, Code = second, Description = "old", IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The master's answer: its two newest brands, changed there after this edge last synced.
            JObject remote = await CallAsync(client, HttpMethod.Get, "/edge/sync/Remote/GetItemBrand?lastSyncDate=2000-01-01&fullSync=true");
            // The Get answers with camelCase keys. Only the two brands made here are kept, so
            // other brands in the database are not pushed back through the upsert.
            JArray rows = new JArray(remote["brands"].Where(x => (string)x["code"] == first || (string)x["code"] == second));
            Assert.Equal(2, rows.Count);
            foreach (JToken row in rows)
                row["description"] = "from master " + row["code"];
            // Deleting the second row gives the upsert one row to update (first) and one it must
            // insert again (second). The asserts expect the second back under its old ItemBrandId,
            // so the id carried in the batch is kept.
            Scalar("DELETE FROM a_item_brand WHERE ItemBrandId = @secondId", new { secondId });
            // The rows go under the key Brands, are compressed by CompressJson, base64-encoded and
            // sent as CompressedBase64Str; UpsertAsEdge builds the same shape for the other tests.
            string batch = Convert.ToBase64String(CompressionHelper.CompressJson(new JObject { ["Brands"] = rows }));

            // The current values are saved so the finally block restores what the other tests in
            // the collection see, even when the assert inside the try throws.
            bool isMaster = SyncDatabase.IsMaster, allowOverride = SyncDatabase.AllowOverride;
            SyncDatabase.IsMaster = false;
            SyncDatabase.AllowOverride = true;
            try
            {
                JObject merged = await CallAsync(client, HttpMethod.Post, "/edge/sync/Local/UpsertItemBrand", new { CompressedBase64Str = batch });
                Assert.True((bool)merged["success"], merged.ToString());
            }
            finally
            {
                SyncDatabase.IsMaster = isMaster;
                SyncDatabase.AllowOverride = allowOverride;
            }
            // Both rows must carry the master's description. Matching on ItemBrandId shows the
            // first was updated in place and the second came back under its old id, not a new one.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_brand WHERE ItemBrandId = @firstId AND Code = @first AND Description = CONCAT('from master ', @first)", new { firstId, first }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_brand WHERE ItemBrandId = @secondId AND Code = @second AND Description = CONCAT('from master ', @second)", new { secondId, second }));
        }

        [Fact]
        public async Task Remote_rfid_settings_hand_the_settings_rows_that_the_edge_upsert_merges()
        {
            long station = Insert("a_rfid_station", new { Name = Unique("ST"), IsActive = 1, CreatedBy = 1 });
            long first = Insert("a_rfid_settings", new { RfidStationId = station, ConfigName = "Power", StringValue = "old" });
            long second = Insert("a_rfid_settings", new { RfidStationId = station, ConfigName = "Mode", StringValue = "old" });
            HttpClient client = await LoginAsync();

            JObject remote = await CallAsync(client, HttpMethod.Get, "/edge/sync/Remote/GetRfidSettings?lastSyncDate=2000-01-01&fullSync=true");
            // Both settings share RfidStationId = station, which picks exactly these two out of
            // all the settings the Get returns.
            JArray rows = new JArray(remote["rfidSettings"].Where(x => (long)x["rfidStationId"] == station));
            Assert.Equal(2, rows.Count);
            foreach (JToken row in rows)
                row["stringValue"] = "from master";
            // As in the brand test, one setting is removed so the upsert updates one row and
            // inserts the other again under its ConfigId.
            Scalar("DELETE FROM a_rfid_settings WHERE ConfigId = @second", new { second });

            await UpsertAsEdge(client, "UpsertRfidSetting", "RfidSettings", rows);
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_rfid_settings WHERE ConfigId IN (@first, @second) AND RfidStationId = @station AND StringValue = 'from master'", new { first, second, station }));
        }

        [Fact]
        public async Task Remote_order_tran_detail_hands_the_detail_rows_with_their_ids_to_the_edge_upsert()
        {
            long tran = Insert("a_order_tran", new { TransactionDate = DateTime.Now, TransactionBy = 1 });
            long first = Insert("a_order_tran_detail", new { OrderTranId = tran, JsonNewValue = "old" });
            long second = Insert("a_order_tran_detail", new { OrderTranId = tran, JsonNewValue = "old" });
            HttpClient client = await LoginAsync();

            JObject remote = await CallAsync(client, HttpMethod.Get, "/edge/sync/Remote/GetOrderTranDetail?lastSyncDate=2000-01-01&fullSync=true");
            JArray rows = new JArray(remote["orderTranDtls"].Where(x => (long)x["orderTranId"] == tran));
            // The Get must hand both detail rows with their own OrderTranDetailId; sorted, these
            // must equal the ids Insert returned.
            Assert.Equal(new[] { first, second }, rows.Select(x => (long)x["orderTranDetailId"]).OrderBy(x => x));
            foreach (JToken row in rows)
                row["jsonNewValue"] = "from master";
            Scalar("DELETE FROM a_order_tran_detail WHERE OrderTranDetailId = @second", new { second });

            await UpsertAsEdge(client, "UpsertOrderTranDetail", "OrderTranDtls", rows);
            // Exactly two details remain for the transaction: the deleted one came back under its
            // id, and no third row was added.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_order_tran_detail WHERE OrderTranId = @tran", new { tran }));
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_order_tran_detail WHERE OrderTranDetailId IN (@first, @second) AND JsonNewValue = 'from master'", new { first, second }));
        }

        [Fact]
        public async Task Remote_gets_hand_the_rows_whose_integration_key_is_above_int_range()
        {
            // 3000000001 is above int.MaxValue (2147483647), so it does not fit in a 32-bit int.
            // Every table read below carries it in IntegrationKey.
            const long key = 3000000001;
            var sku = Sku(Unique("SKU"));
            long order = Insert("a_order", new { CompanyId, WarehouseId, RefNo = Unique("SO"), IsActive = 1, CreatedBy = 1, IntegrationKey = key, IntegrationKey2 = key });
            Insert("a_order_detail", new { OrderId = order, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1, IntegrationKey = key, IntegrationKey2 = key });
            Insert("a_receiving", new { CompanyId, WarehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1, IntegrationKey = key });
            long bin = Bin(Unique("BIN"));
            long pallet = Insert("a_item_serial", new { Serial = Unique("PL"), EncodedEPC = Unique("PL"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, IsPallet = 1, HasChild = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            // A piece put on a pallet: ParentSerialId and OriginSerialId both name the pallet, the serials GetItemSerial gives.
            long serial = Insert("a_item_serial", new { Serial = Unique("S"), EncodedEPC = Unique("E"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 1, ParentSerialId = pallet, OriginSerialId = pallet, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            // Sku makes the item master and UOM without this key, so one update through the joins
            // sets it on the serial, its UOM and its item master together.
            Scalar("UPDATE a_item_serial s JOIN a_item_uom u ON u.ItemUomId = s.ItemUomId JOIN a_item_master m ON m.ItemMasterId = u.ItemMasterId SET s.IntegrationKey = @key, u.IntegrationKey = @key, m.IntegrationKey = @key WHERE s.ItemSerialId = @serial", new { key, serial });
            HttpClient client = await LoginAsync();

            // Each pair is a Remote Get action and the member of its answer that holds the rows.
            foreach (var (action, member) in new[] { ("GetOrder", "orders"), ("GetOrderDetail", "orderDetails"), ("GetReceiving", "receivings"), ("GetItemMaster", "itemMasters"), ("GetItemUom", "uoms"), ("GetItemSerial", "itemSerials") })
            {
                JObject remote = await CallAsync(client, HttpMethod.Get, "/edge/sync/Remote/" + action + "?lastSyncDate=2000-01-01&fullSync=true");
                Assert.True((bool)remote["success"], action + ": " + remote);
                // The (long?) cast lets rows with no key compare as false instead of throwing. One
                // row with the large key is enough.
                Assert.Contains(remote[member], x => (long?)x["integrationKey"] == key);
            }
        }

        /// <summary>Posts the rows gzip/base64 to the Local upsert action as an edge (not master, override allowed) does.</summary>
        private static async Task UpsertAsEdge(HttpClient client, string action, string member, JArray rows)
        {
            // member is the key the rows go under in the compressed object, such as RfidSettings
            // or OrderTranDtls.
            string batch = Convert.ToBase64String(CompressionHelper.CompressJson(new JObject { [member] = rows }));
            bool isMaster = SyncDatabase.IsMaster, allowOverride = SyncDatabase.AllowOverride;
            SyncDatabase.IsMaster = false;
            SyncDatabase.AllowOverride = true;
            try
            {
                JObject merged = await CallAsync(client, HttpMethod.Post, "/edge/sync/Local/" + action, new { CompressedBase64Str = batch });
                Assert.True((bool)merged["success"], merged.ToString());
            }
            finally
            {
                SyncDatabase.IsMaster = isMaster;
                SyncDatabase.AllowOverride = allowOverride;
            }
        }
    }
}
