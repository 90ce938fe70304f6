/*
 * Drives the pallet, packing and split endpoints over HTTP, then checks the stored a_item_serial
 * rows with direct SQL. Each test builds its own rows before it calls the API: a warehouse, a bin,
 * an item, serials and sometimes a printing template, all with codes from Unique. It then asserts
 * the JSON success flag and the stored parent links, quantities, package counts and flags. Tests
 * that log in grant the permission first and only then call LoginAsync. Later requests use the
 * client that call returns.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Serials grouped into pallets, split and packed.</summary>
    [Collection("Cyrivel")]
    public class PalletTests : JobTest
    {
        /// <summary>
        /// The "Cyrivel" collection puts this class in the same xUnit collection as the other
        /// classes marked with it, so their tests never run in parallel with each other against the
        /// shared database.
        /// </summary>
        public PalletTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Palletizing_two_serials_makes_one_pallet_serial_with_their_qty_and_an_sgtin_epc()
        {
            Grant("Standard", "Upd");
            string wh = Unique("WH"), first = Unique("SN"), second = Unique("SN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            long template = Insert("a_printing_template", new { CompanyId, Code = Unique("TPL"), EPCPrefix = "1234567", EPCRef = "123456", EPCDigit = 10, IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            Scalar("UPDATE a_item_master SET PrintingTemplateId = @template WHERE ItemMasterId = @item", new { template, item = sku.Item });
            long firstId = Serial(first, sku, bin), secondId = Serial(second, sku, bin);
            HttpClient client = await LoginAsync();

            // The second serial here is a fresh code that no row holds. The request must be
            // refused as a whole: the next assertion checks that the known first serial was not
            // given a parent.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v1/Pallet/CreatePallet", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = first }, new { SerialNo = Unique("SN") } } });
            Assert.False((bool)refused["success"]);
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @firstId AND ParentSerialId IS NOT NULL", new { firstId }));

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Pallet/CreatePallet", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = first }, new { SerialNo = second } }
            });

            Assert.True((bool)created["success"], created.ToString());
            // The pallet's id is found through the first serial's new parent link. The next line
            // requires the second serial to point to the same parent.
            long palletId = (long)Scalar("SELECT ParentSerialId FROM a_item_serial WHERE ItemSerialId = @firstId", new { firstId });
            Assert.Equal(palletId, (long)Scalar("SELECT ParentSerialId FROM a_item_serial WHERE ItemSerialId = @secondId", new { secondId }));
            // Two serials give Qty 2 and Packages 2. A 24-character hex EPC is 96 bits. The serial
            // code is "A" plus the id padded to seven digits, so pallet id 42 must be stored as
            // "A0000042".
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @palletId AND IsPallet = 1 AND Qty = 2 AND Packages = 2 AND BinId = @bin AND Serial = @serial AND EncodedEPC LIKE '3014%' AND LENGTH(EncodedEPC) = 24",
                new { palletId, bin, serial = "A" + palletId.ToString().PadLeft(7, '0') }));
        }
        [Fact]
        public async Task Taking_a_serial_off_a_pallet_inside_another_pallet_leaves_the_outer_pallet_its_one_package()
        {
            Grant("Standard", "Upd");
            string wh = Unique("WH"), first = Unique("SN"), second = Unique("SN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            long template = Insert("a_printing_template", new { CompanyId, Code = Unique("TPL"), EPCPrefix = "1234567", EPCRef = "123456", EPCDigit = 10, IsActive = 1, CreatedBy = 1 });
            var sku = Sku(Unique("SKU"));
            Scalar("UPDATE a_item_master SET PrintingTemplateId = @template WHERE ItemMasterId = @item", new { template, item = sku.Item });
            long firstId = Serial(first, sku, bin);
            Serial(second, sku, bin);
            HttpClient client = await LoginAsync();
            await CallAsync(client, HttpMethod.Post, "/api/v1/Pallet/CreatePallet", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = first }, new { SerialNo = second } } });
            // The pallet id is not taken from the response. It is read back from the first
            // serial's parent link, and its code from that row.
            long innerId = (long)Scalar("SELECT ParentSerialId FROM a_item_serial WHERE ItemSerialId = @firstId", new { firstId });
            string inner = (string)Scalar("SELECT Serial FROM a_item_serial WHERE ItemSerialId = @innerId", new { innerId });
            await CallAsync(client, HttpMethod.Post, "/api/v1/Pallet/CreatePallet", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = inner } } });

            // IsPalletize false asks UpdatePallet to take the listed serial off the named pallet
            // rather than add it.
            JObject taken = await CallAsync(client, HttpMethod.Put, "/api/v1/Pallet/UpdatePallet", new { Warehouse = new { Code = wh }, IsPalletize = false, Serial = inner, ItemSerialList = new[] { new { SerialNo = first } } });

            Assert.True((bool)taken["success"], taken.ToString());
            // Joins the inner pallet to its parent, the outer pallet. After removal the inner
            // pallet holds one package. The outer still counts the inner pallet as its single
            // package, and its Qty must be 1, the one serial left.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial o JOIN a_item_serial i ON i.ParentSerialId = o.ItemSerialId WHERE i.ItemSerialId = @innerId AND i.Packages = 1 AND i.IsActive = 1 AND o.Packages = 1 AND o.IsActive = 1 AND o.Qty = 1", new { innerId }));
        }

        [Fact]
        public async Task Aps_generate_pallet_inserts_the_pallet_and_its_print_job_and_links_the_scanned_cartons_to_it()
        {
            Grant("Receiving", "POST");
            // Inserts an active Pallet-type printer only when none exists, so repeated runs do not
            // keep adding printers.
            if (Scalar("SELECT PrinterId FROM a_printer WHERE Type = 'Pallet' AND IsActive LIMIT 1") == null)
                Insert("a_printer", new { CompanyId, Code = Unique("PRN"), Description = "pallet printer", Type = "Pallet", IsActive = 1, CreatedBy = 1 });
            long warehouseId = Warehouse(Unique("WH"));
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long first = Serial(Unique("CTN"), sku, bin), second = Serial(Unique("CTN"), sku, bin);

            // This v2 route takes serial ids rather than codes and authenticates with the API key
            // client instead of a login.
            JObject made = await CallAsync(ApiKeyClient(), HttpMethod.Post, "/api/v2/aps/Receiving/GeneratePallet", new { SerialList = new[] { first, second }, WarehouseId = warehouseId });

            Assert.True((bool)made["success"], made.ToString());
            string pallet = (string)made["serial"];
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @pallet AND IsPallet = 1 AND BinId = @bin", new { pallet, bin }));
            // Both cartons must carry the pallet's code in ParentSerial, the code column checked
            // here rather than the id column, and keep their item and Qty 1.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId IN (@first, @second) AND ParentSerial = @pallet AND ItemMasterId = @item AND Qty = 1", new { first, second, pallet, item = sku.Item }));
            // Exactly one unprinted queue row must point at the new pallet serial.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_printing_queue q JOIN a_item_serial s ON s.ItemSerialId = q.ItemSerialId WHERE s.Serial = @pallet AND q.IsPrinted = 0", new { pallet }));
        }

        [Fact]
        public async Task V2_pallet_update_adds_and_takes_off_the_stored_serial_qty_up_the_pallets_when_only_the_epc_is_sent()
        {
            Grant("Pallet", "C");
            string wh = Unique("WH"), inner = Unique("PL"), epc = Unique("EPC");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            // The outer pallet starts at Qty 0 with one package, and the inner pallet sits inside
            // it at Qty 0. The loose serial holds Qty 3 and is later found only by its EPC.
            long outerId = Insert("a_item_serial", new { Serial = Unique("PL"), EncodedEPC = Unique("PL"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 0, Packages = 1, IsPallet = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            long innerId = Insert("a_item_serial", new { Serial = inner, EncodedEPC = inner, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 0, Packages = 0, IsPallet = 1, ParentSerialId = outerId, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), EncodedEPC = epc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 3, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();
            // One count over both pallets at a given Qty. A result of 2 means both the inner and
            // the outer pallet hold that Qty.
            const string pallets = "SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId IN (@innerId, @outerId) AND Qty = @qty";

            JObject palletized = await CallAsync(client, HttpMethod.Put, "/api/v2/Pallet/UpdatePallet", new { Warehouse = new { Code = wh }, IsPalletize = true, Serial = inner, ItemSerialList = new[] { new { EpcNo = epc } } });
            Assert.True((bool)palletized["success"], palletized.ToString());
            // Adding the serial by EPC alone must raise both levels by its stored 3: inner 0→3,
            // and outer 0→3 as well.
            Assert.Equal(2L, Count(pallets, new { innerId, outerId, qty = 3 }));

            JObject depalletized = await CallAsync(client, HttpMethod.Put, "/api/v2/Pallet/UpdatePallet", new { Warehouse = new { Code = wh }, IsPalletize = false, Serial = inner, ItemSerialList = new[] { new { EpcNo = epc } } });
            Assert.True((bool)depalletized["success"], depalletized.ToString());
            // Taking it off must bring both pallets back to 0. The serial itself is left with no
            // parent and keeps its own Qty of 3.
            Assert.Equal(2L, Count(pallets, new { innerId, outerId, qty = 0 }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND ParentSerialId IS NULL AND Qty = 3", new { serialId }));
        }

        [Fact]
        public async Task Split_takes_the_qty_off_the_mother_serial_into_the_paired_serial_and_refuses_more_than_it_holds()
        {
            Grant("Split", "C");
            string wh = Unique("WH"), mother = Unique("SN"), paired = Unique("SN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long motherId = Insert("a_item_serial", new { Serial = mother, EncodedEPC = mother, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 10, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject tooMuch = await CallAsync(client, HttpMethod.Post, "/api/v1/MergeSplit/CreateSplitSerial", new
            {
                Warehouse = new { Code = wh }, Serial = mother, IsPairing = true, PairingSerial = paired, Qty = 11
            });
            // The mother holds 10, so asking for 11 must fail before anything is written.
            Assert.False((bool)tooMuch["success"]);

            JObject split = await CallAsync(client, HttpMethod.Post, "/api/v1/MergeSplit/CreateSplitSerial", new
            {
                Warehouse = new { Code = wh }, Serial = mother, IsPairing = true, PairingSerial = paired, Qty = 3
            });
            Assert.True((bool)split["success"], split.ToString());
            // A valid split of 3 takes 10 down to 7 on the mother.
            Assert.Equal(7m, Scalar("SELECT Qty FROM a_item_serial WHERE ItemSerialId = @motherId", new { motherId }));
            // The paired serial is a new row with the split Qty of 3. It records the mother as its
            // origin and stays in the same bin, marked received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @paired AND Qty = 3 AND OriginSerialId = @motherId AND BinId = @bin AND IsReceived = 1", new { paired, motherId, bin }));
        }
    }
}
