/*
 * Drives the receiving, putaway and serial-registration routes for several customers, mostly
 * pelvilix. `Tag` builds a random SGTIN-96 EPC and decodes it with `epcDecoder`, so tests can seed
 * items whose code matches the tag's GTIN. Each test seeds receiving documents, bins and serials
 * with direct inserts, logs in and calls a route. It then checks the `success` flag and counts
 * rows with SQL. Many tests seed a receiving bin and a sub warehouse coded `M1APRV`, because the
 * asserts expect received serials to land there.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>The V2 Pelvilix receiving and the Valrito register-serial jobs.</summary>
    [Collection("Cyrivel")]
    public class PelvilixReceivingTests : JobTest
    {
        public PelvilixReceivingTests(CyrivelFactory factory) : base(factory)
        {
        }

        /// <summary>A new SGTIN-96 tag (filter 1, partition 5) and the GTIN it decodes to.</summary>
        private static (string Epc, string Gtin) Tag()
        {
            // The bits are built into a `BigInteger` because 96 bits do not fit in any built-in
            // integer type.
            var random = new Random();
            // The value starts from the 8-bit header 0x30.
            BigInteger bits = new BigInteger(0x30);
            // Next come 3 filter bits holding the value 1.
            bits = (bits << 3) | 1;
            // Then 3 partition bits holding 5. Partition 5 splits the company prefix and the item
            // reference into 24 and 20 bits, as below.
            bits = (bits << 3) | 5;
            // The company prefix is a 7-digit number from 1000000 to 9999998, below 2^24, so it
            // fits the 24 bits.
            bits = (bits << 24) | random.Next(1000000, 9999999);
            // The item reference is a 6-digit number, at most 999998, below 2^20 = 1048576, so it
            // fits the 20 bits.
            bits = (bits << 20) | random.Next(100000, 999999);
            // The serial is a positive int, below 2^31, so it fits the 38 bits. In total 8 + 3 + 3
            // + 24 + 20 + 38 = 96 bits, which is 24 hex digits.
            bits = (bits << 38) | random.Next(1, int.MaxValue);
            // `X24` pads to at least 24 digits, and taking the last 24 keeps the string at exactly
            // the tag's length.
            string epc = bits.ToString("X24").Substring(bits.ToString("X24").Length - 24);
            // The GTIN comes from decoding the EPC just built, so it matches what the job itself
            // will decode.
            return (epc, new epcDecoder(epc).gtinSerial);
        }

        [Fact]
        public async Task Pelvilix_do_dn_receiving_puts_a_new_tag_and_its_item_serial_in_the_staging_bin_and_logs_the_wrong_scans()
        {
            Grant("Receiving", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            // The receiving bin is the staging bin where received serials are expected to land.
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            // The sub warehouse's id is kept because the tag's row must end up in it.
            long sub = Insert("a_sub_warehouse", new { WarehouseId = warehouseId, Code = "M1APRV", Description = "M1APRV", IsActive = 1, CreatedBy = 1 });
            string code = Unique("SKU"), epc = Tag().Epc;
            var sku = Sku(code);
            // A DN receiving document with one line for 2 units.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, DocType = "DN", ReceivingRefNo = Unique("DN"), IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // One RFID scan of a new tag, linked to the line by `DetailId`, plus one wrong scan of
            // quantity 2 for the same item code.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateReceivingOrder", new
            {
                Warehouse = new { WarehouseId = warehouseId },
                DoDnId = receivingId,
                ItemSerialList = new[] { new { IsRfid = true, EpcNo = epc, SerialNo = epc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, ItemMasterCode = code, Qty = 1, DetailId = detailId } },
                WrongSerialList = new[] { new { IsRfid = false, EpcNo = "WRONG", SerialNo = "WRONG", ItemMasterCode = code, Qty = 2 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // The answer's `syncSerial` list reports the received item by its code.
            Assert.Equal(code, (string)received["syncSerial"][0]["itemMasterCode"]);
            // The new tag is registered in the staging bin and the `M1APRV` sub warehouse, marked
            // received and reserved.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc AND ItemMasterId = @item AND BinId = @staging AND SubWarehouseId = @sub AND IsReceived = 1 AND ReservedFlag = 1",
                new { epc, item = sku.Item, staging, sub }));
            // Besides the tag, a bulk serial named after the item code holds quantity 1 in the
            // staging bin, one for the one tag.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @code AND BinId = @staging AND Qty = 1", new { code, staging }));
            // The single wrong entry, with quantity 2, is expected to leave two invalid-scan rows
            // typed `Non-VSFA Receiving`.
            Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_invalid_scan WHERE ReceivingId = @receivingId AND TranType = 'Non-VSFA Receiving' AND Serial = 'WRONG'", new { receivingId }));
        }

        [Fact]
        public async Task Pelvilix_do_dn_receiving_counts_each_tag_once_in_the_items_aggregate_and_links_each_tag_to_its_line()
        {
            Grant("Receiving", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            // A shelf bin lets one tag start somewhere other than staging.
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), shelf = Bin(Unique("A1"), warehouseId);
            string code = Unique("SKU"), known = Tag().Epc, first = Tag().Epc, second = Tag().Epc;
            var sku = Sku(code);
            // The known tag already exists on the shelf; the other two tags are new.
            long knownId = Serial(known, sku, shelf);
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, DocType = "DN", ReceivingRefNo = Unique("DN"), IsActive = 1, CreatedBy = 1 });
            // The line expects 3, one for each scanned tag.
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 3, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateReceivingOrder", new
            {
                Warehouse = new { WarehouseId = warehouseId },
                DoDnId = receivingId,
                ItemSerialList = new[] { known, first, second }.Select(epc => new { IsRfid = true, EpcNo = epc, SerialNo = epc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, ItemMasterCode = code, Qty = 1, DetailId = detailId }).ToArray()
            });

            Assert.True((bool)received["success"], received.ToString());
            // The known tag is reused, not duplicated: it moves to staging with quantity 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @knownId AND BinId = @staging AND Qty = 1", new { knownId, staging }));
            // Only one bulk serial exists for the item code, however many tags arrive …
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @code", new { code }));
            // … and it counts each tag once: 1 + 1 + 1 = 3 in the staging bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @code AND BinId = @staging AND Qty = 3", new { code, staging }));
            // All three tags, including the known one, are linked to the receiving line.
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM a_receiving_serial r JOIN a_item_serial s ON s.ItemSerialId = r.ItemSerialId WHERE r.ReceivingDetailId = @detailId AND s.EncodedEPC IN (@known, @first, @second)",
                new { detailId, known, first, second }));
        }

        [Fact]
        public async Task Pelvilix_normal_pairing_gives_an_untagged_items_new_bulk_serial_the_scanned_quantity()
        {
            Grant("Receiving", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            Insert("a_sub_warehouse", new { WarehouseId = warehouseId, Code = "M1APRV", Description = "M1APRV", IsActive = 1, CreatedBy = 1 });
            string code = Unique("SKU");
            var sku = Sku(code);
            // Normal pairing runs on a PO with a vendor, so a vendor is seeded and linked.
            long vendor = Insert("a_vendor", new { CompanyId, Code = Unique("VEN"), Description = "vendor", IsActive = 1, CreatedBy = 1 });
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, VendorId = vendor, DocType = "PO", ReceivingRefNo = Unique("PO"), IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 5, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The submission id is taken from the clock. The scan is a non-RFID entry whose serial
            // is the item code, with quantity 3.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateReceivingOrder", new
            {
                IsNormalPairing = true,
                SubmissionId = DateTime.Now.Ticks,
                OrderId = receivingId,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { IsRfid = false, SerialNo = code, EpcNo = code, ItemMasterId = sku.Item, ItemUomId = sku.Uom, ItemMasterCode = code, Qty = 3 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // The bulk serial created for the untagged item takes the scanned 3, not 1.
            Assert.Equal(3m, Convert.ToDecimal(Scalar("SELECT Qty FROM a_item_serial WHERE Serial = @code AND BinId = @staging", new { code, staging })));
        }

        [Fact]
        public async Task Pelvilix_order_receiving_v2_finds_the_order_by_its_code_and_logs_its_wrong_scans()
        {
            Grant("Receiving", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            Insert("a_sub_warehouse", new { WarehouseId = warehouseId, Code = "M1APRV", Description = "M1APRV", IsActive = 1, CreatedBy = 1 });
            string code = Unique("SKU"), orderNo = Unique("PO");
            var sku = Sku(code);
            // The order number is used both as the code and as the reference, so the V2 route can
            // find the document by `OrderNo`.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, Code = orderNo, DocType = "PO", ReceivingRefNo = orderNo, IsActive = 1, CreatedBy = 1 });
            // The line is half received, 1 of 2, with a received serial already linked.
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ItemSerialId = Serial(Unique("SN"), sku, staging), Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // No good scans at all, only one wrong RFID scan.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateReceivingOrder_V2", new
            {
                SubmissionId = DateTime.Now.Ticks,
                OrderNo = orderNo,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new object[0],
                WrongSerialList = new[] { new { IsRfid = true, EpcNo = "WRONG", SerialNo = "WRONG", ItemMasterCode = code, Qty = 1 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // Wrong scans here are typed `Normal Receiving`, unlike the `Non-VSFA Receiving` type
            // of the DN case.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_invalid_scan WHERE ReceivingId = @receivingId AND TranType = 'Normal Receiving' AND Serial = 'WRONG'", new { receivingId }));
        }

        [Fact]
        public async Task Pelvilix_serial_bin_update_takes_each_known_tag_off_its_bin_once_and_gives_a_new_tag_the_items_uom()
        {
            Grant("SalesReturn", "SalesReturn");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            long shelf = Bin(Unique("BIN"), warehouseId);
            string code = Unique("SKU"), first = Tag().Epc, second = Tag().Epc, fresh = Tag().Epc;
            // The item starts with a BOX unit. That unit is then demoted and a new PCS unit
            // becomes the base.
            var sku = Sku(code, "BOX");
            Scalar("UPDATE a_item_uom SET IsBase = 0 WHERE ItemUomId = @uom", new { uom = sku.Uom });
            // `sku.Uom` is repointed to the new base unit so that the assert on the fresh tag
            // compares against PCS.
            sku.Uom = Insert("a_item_uom", new { CompanyId, ItemMasterId = sku.Item, Code = "PCS", Description = "PCS", Multiplier = 1, IsBase = 1, IsActive = 1, CreatedBy = 1 });
            // Two known tags sit on the shelf; the third, fresh tag is not seeded.
            Serial(first, sku, shelf);
            Serial(second, sku, shelf);
            HttpClient client = await LoginAsync();

            JObject moved = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/Receiving/UpdatePelvilixSerialBin", new
            {
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { first, second, fresh }.Select(epc => new { SerialNo = epc, EpcNo = epc, ItemMasterCode = code, Qty = 1 })
            });

            Assert.True((bool)moved["success"], moved.ToString());
            // Each known tag is taken off the shelf once, −1 each, so the shelf's summary for the
            // item sums to −2.
            Assert.Equal(-2m, Convert.ToDecimal(Scalar("SELECT SUM(Count) FROM a_bin_summary WHERE BinId = @shelf AND ItemMasterId = @item", new { shelf, item = sku.Item })));
            // The fresh tag is created with the item's base unit, PCS, not the item's first unit.
            Assert.Equal(sku.Uom, Convert.ToInt64(Scalar("SELECT ItemUomId FROM a_item_serial WHERE Serial = @fresh", new { fresh })));
        }

        [Fact]
        public async Task Pelvilix_delivery_order_receiving_finds_the_scanned_serial_in_transit_and_stamps_it_received()
        {
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            string epc = Tag().Epc, upc = Unique("U");
            // The serial is seeded as picked, issued and in transit, at a bin of its own. Its old
            // `UpdatedDate` makes the new receiving stamp visible.
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), EncodedEPC = epc, UPC11 = upc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("ISS")),
                Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, IsIssued = 1, IsTransferTransit = 1, UpdatedDate = new System.DateTime(2020, 1, 1), CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The scan names the tag by both its EPC and its UPC value.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { IsRfid = true, EpcNo = epc, Upc11 = upc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // The serials the job works on are stamped with the receiving time.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND UpdatedDate > '2020-01-02'", new { serialId }));
        }

        [Fact]
        public async Task Valrito_register_serial_puts_decoded_tags_on_the_open_migration_document_with_one_bulk_serial_per_item()
        {
            Grant("Migration", "Migrate");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            long sub = Insert("a_sub_warehouse", new { WarehouseId = warehouseId, Code = "M1APRV", Description = "M1APRV", IsActive = 1, CreatedBy = 1 });
            // A brand is attached to the warehouse before the registration runs.
            long brand = Insert("a_item_brand", new { CompanyId, Code = Unique("BR"), Description = "Other", IsActive = 1, CreatedBy = 1 });
            Scalar("UPDATE a_warehouse SET ItemBrandId = @brand WHERE WarehouseId = @warehouseId", new { brand, warehouseId });
            var tag = Tag();
            // The item's code is the tag's GTIN, so the decoded tag resolves to this item.
            var sku = Sku(tag.Gtin);
            HttpClient client = await LoginAsync();

            // One real tag and one string that is not a tag.
            JObject registered = await CallAsync(client, HttpMethod.Put, "/api/v2/valrito/Receiving/RegisterSerial",
                new { Warehouse = new { WarehouseId = warehouseId }, ItemSerialList = new[] { new { EpcNo = tag.Epc, Qty = 1 }, new { EpcNo = "NOT-A-TAG", Qty = 1 } } });

            Assert.True((bool)registered["success"], registered.ToString());
            // The tag lands on a `Migration` document for the warehouse: the item's line shows 1
            // received, and the tag sits in staging in the `M1APRV` sub warehouse.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId
                JOIN a_receiving_serial rs ON rs.ReceivingDetailId = d.ReceivingDetailId JOIN a_item_serial s ON s.ItemSerialId = rs.ItemSerialId
                WHERE r.DocType = 'Migration' AND r.WarehouseId = @warehouseId AND d.ItemMasterId = @item AND d.ReceivedQty = 1
                  AND s.EncodedEPC = @epc AND s.BinId = @staging AND s.SubWarehouseId = @sub AND s.IsReceived = 1", new { warehouseId, item = sku.Item, epc = tag.Epc, staging, sub }));
            // A bulk serial named by the GTIN is expected in staging with quantity 100.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @gtin AND BinId = @staging AND Qty = 100", new { gtin = tag.Gtin, staging }));
            // The entry that is not a tag leaves no serial in staging.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = 'NOT-A-TAG' AND BinId = @staging", new { staging }));
        }

        [Fact]
        public async Task Pelvilix_register_serial_gives_new_migration_lines_and_serials_the_items_base_uom()
        {
            Grant("Migration", "Migration");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            string code = Unique("SKU"), first = Tag().Epc, second = Tag().Epc;
            // Same BOX-to-PCS swap as the serial-bin test, so the asserts can tell the base unit
            // from the first unit.
            var sku = Sku(code, "BOX");
            Scalar("UPDATE a_item_uom SET IsBase = 0 WHERE ItemUomId = @uom", new { uom = sku.Uom });
            sku.Uom = Insert("a_item_uom", new { CompanyId, ItemMasterId = sku.Item, Code = "PCS", Description = "PCS", Multiplier = 1, IsBase = 1, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject registered = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/Receiving/RegisterSerial",
                new { Warehouse = new { WarehouseId = warehouseId }, ItemSerialList = new[] { first, second }.Select(epc => new { SerialNo = epc, EpcNo = epc, ItemMasterCode = code, Qty = 1 }) });

            Assert.True((bool)registered["success"], registered.ToString());
            // Three rows carry PCS: the two tags and the item's bulk serial.
            Assert.Equal(3L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemMasterId = @item AND BinId = @staging AND ItemUomId = @uom", new { item = sku.Item, staging, uom = sku.Uom }));
            // One migration line, in the base unit, has received 2, one per tag.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ItemMasterId = @item AND ItemUomId = @uom AND ReceivedQty = 2", new { item = sku.Item, uom = sku.Uom }));
        }

        [Fact]
        public async Task Pairing_receive_of_an_asn_from_the_erp_registers_each_new_tag_and_links_it_to_the_asn_line()
        {
            Grant("POASNReceipt", "Create");
            Grant("Receiving", "Update");
            string warehouse = Unique("WH"), asnNo = Unique("ASN"), code = Unique("SKU"), epc = Tag().Epc;
            long warehouseId = Warehouse(warehouse);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            Insert("a_sub_warehouse", new { WarehouseId = warehouseId, Code = "M1APRV", Description = "M1APRV", IsActive = 1, CreatedBy = 1 });
            var sku = Sku(code);
            HttpClient client = await LoginAsync();
            // The v1 route creates the ASN from an ERP-style payload. It names the warehouse and
            // item by code and passes the dates as `yyyyMMdd` strings.
            JObject asn = await CallAsync(client, HttpMethod.Post, "/api/v1/pelvilix/Receiving/ReceivingOrder", new { WarehouseId = warehouse, DocType = "ASN", ReceivingRefNo = asnNo, DocDate = "20261214", OrderDate = "20261214",
                VendorId = Unique("VEN"), Details = new[] { new { LineNo = "1", ItemCode = code, Qty = 1, SupplierRefNo = Unique("PO"), CtnNumber = "CTN1" } } });
            // The v1 answer reports per document inside `responseDetail`.
            Assert.True((bool)asn["responseDetail"][0]["success"], asn.ToString());
            // The ASN's id is read back by its reference number for the receive call.
            long receivingId = (long)Scalar("SELECT ReceivingId FROM a_receiving WHERE ReceivingRefNo = @asnNo", new { asnNo });

            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateReceivingOrder", new
            {
                IsPairing = true,
                SubmissionId = DateTime.Now.Ticks,
                ReceivingId = receivingId,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { IsRfid = true, EpcNo = epc, SerialNo = epc, ItemMasterId = sku.Item, ItemUomId = sku.Uom, ItemMasterCode = code, Qty = 1 } }
            });

            Assert.True((bool)received["success"], received.ToString());
            // The ASN is received as a whole; its line shows 1, and the new tag is linked to it,
            // received, in staging.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId JOIN a_receiving_serial rs ON rs.ReceivingDetailId = d.ReceivingDetailId
                JOIN a_item_serial s ON s.ItemSerialId = rs.ItemSerialId
                WHERE r.ReceivingId = @receivingId AND r.IsReceived = 1 AND d.ReceivedQty = 1 AND s.EncodedEPC = @epc AND s.BinId = @staging AND s.IsReceived = 1", new { receivingId, epc, staging }));
        }

        [Fact]
        public async Task Putaway_of_pelvilix_valrito_and_rennotra_moves_the_serial_into_the_given_bin()
        {
            Grant("Putaway", "Putaway");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), shelf = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            HttpClient client = await LoginAsync();

            // The same putaway is repeated for each customer prefix, each time with a fresh serial
            // starting in staging.
            foreach (string customer in new[] { "pelvilix", "valrito", "rennotra" })
            {
                long serialId = Serial(Unique("SN"), sku, staging);
                // `BinCode` carries the shelf's numeric id as text.
                JObject putaway = await CallAsync(client, HttpMethod.Post, "/api/v2/" + customer + "/Receiving/UpdateSerialBin",
                    new { BinCode = shelf.ToString(), Warehouse = new { WarehouseId = warehouseId }, ItemSerialList = new[] { new { ItemSerialId = serialId } } });

                Assert.True((bool)putaway["success"], customer + ": " + putaway);
                Assert.Equal(shelf, Convert.ToInt64(Scalar("SELECT BinId FROM a_item_serial WHERE ItemSerialId = @serialId", new { serialId })));
            }
        }

        [Fact]
        public async Task An_asn_line_takes_the_item_of_the_users_company_when_another_company_has_the_same_code()
        {
            Grant("POASNReceipt", "Create");
            string asnNo = Unique("ASN"), code = Unique("SKU");
            // An item with the same code is inserted first with no `CompanyId`, and its unit
            // belongs to `CompanyId + 1`.
            long other = Insert("a_item_master", new { Code = code, Description = code, IsActive = 1, IsStockItem = 1, CreatedBy = 1 });
            Insert("a_item_uom", new { CompanyId = CompanyId + 1, ItemMasterId = other, Code = "PCS", Description = "PCS", Multiplier = 1, IsBase = 1, IsActive = 1, CreatedBy = 1 });
            // The user's own item, sharing the code, is seeded second.
            var sku = Sku(code);
            JObject asn = await CallAsync(await LoginAsync(), HttpMethod.Post, "/api/v1/pelvilix/Receiving/ReceivingOrder", new { WarehouseId = "WH01", DocType = "ASN", ReceivingRefNo = asnNo, DocDate = "20261214", OrderDate = "20261214",
                VendorId = Unique("VEN"), Details = new[] { new { LineNo = "1", ItemCode = code, Qty = 1, SupplierRefNo = Unique("PO"), CtnNumber = "CTN1" } } });

            Assert.True((bool)asn["responseDetail"][0]["success"], asn.ToString());
            // The ASN line must resolve to the user's item, not the one inserted first.
            Assert.Equal(sku.Item, Convert.ToInt64(Scalar("SELECT d.ItemMasterId FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @asnNo", new { asnNo })));
        }

        [Fact]
        public async Task Pelvilix_transfer_putaway_of_a_loose_serial_beside_a_packed_one_counts_it_in_the_shelfs_zone()
        {
            Grant("Putaway", "Putaway");
            string to = Unique("WH"), serial = Unique("SN"), deliveryNo = Unique("DO"), shelfCode = Unique("SHF");
            long toId = Warehouse(to), staging = Bin(Unique("RCV"), toId, receiving: true), shelf = Bin(shelfCode, toId);
            var sku = Sku(Unique("SKU"));
            // Two serials in staging: one stays loose and one will be packed.
            long looseId = Serial(serial, sku, staging), packedId = Serial(Unique("SN"), sku, staging);
            // The loose serial gets a picked picking, and its order is then flagged as a transfer.
            var picking = PickingFor(toId, sku, looseId, picked: true);
            Scalar("UPDATE a_order SET IsTransfer = 1 WHERE OrderId = @order", new { order = picking.Order });
            // The packed serial gets its own picking serial on the same detail, wrapped in a
            // packing serial.
            long packedPicking = Insert("a_picking_serial", new { PickingDetailId = picking.PickingDetail, ItemSerialId = packedId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            long packing = Insert("a_packing_serial", new { PackingId = Insert("a_packing", new { PackingSerial = Unique("PKG"), TotalPackages = 1, IsActive = 1, CreatedBy = 1 }), PickingSerialId = packedPicking, IsActive = 1, CreatedBy = 1 });
            // A received delivery order carries both serials on one detail of 2: one through the
            // packing, one through the picking.
            long deliveryOrder = Insert("a_delivery_order", new { OrderId = picking.Order, DeliveryRefNo = deliveryNo, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long detail = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrder, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 2 });
            Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, PackingSerialId = packing, ItemSerialId = packedId, IsReceived = 1 });
            Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = detail, PickingSerialId = picking.PickingSerial, ItemSerialId = looseId, IsReceived = 1 });
            HttpClient client = await LoginAsync();

            // The warehouse is named by code, and the serial is found through its text and the
            // delivery number.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v2/pelvilix/Receiving/UpdateDeliveryOrderSerialBin", new { Warehouse = new { Code = to }, BinCode = shelfCode, ItemSerialList = new[] { new { SerialNo = serial, OrderNo = deliveryNo } } });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // Only the loose serial is checked, and it must now sit on the shelf.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @looseId AND BinId = @shelf", new { looseId, shelf }));
            // The shelf's zone summary must count 1 for the item, the loose serial alone.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_zone_summary z JOIN a_bin b ON b.ZoneId = z.ZoneId WHERE b.BinId = @shelf AND z.ItemMasterId = @item AND z.Count = 1", new { shelf, item = sku.Item }));
        }

        [Theory]
        [InlineData(false, "1,2")]
        [InlineData(true, "1,1")]
        public async Task Pairing_receive_fills_each_open_line_of_the_item_before_putting_the_rest_on_the_last(bool rfid, string received)
        {
            Grant("Receiving", "Update");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            Insert("a_sub_warehouse", new { WarehouseId = warehouseId, Code = "M1APRV", Description = "M1APRV", IsActive = 1, CreatedBy = 1 });
            string code = Unique("SKU");
            var sku = Sku(code);
            // A PO from a vendor, with the source bin set to `RECEIVING`.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, VendorId = Insert("a_vendor", new { CompanyId, Code = Unique("VEN"), Description = "vendor", IsActive = 1, CreatedBy = 1 }),
                DocType = "PO", ReceivingRefNo = Unique("PO"), SourceBin = "RECEIVING", IsActive = 1, CreatedBy = 1 });
            // Two open lines for the same item, each for 1.
            foreach (int line in new[] { 1, 2 })
                Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
            // In RFID mode, two new tags of quantity 1; otherwise a single scan of the item code
            // with quantity 3.
            var scans = (rfid ? new[] { Tag().Epc, Tag().Epc } : new[] { code }).Select(serial => new { IsRfid = rfid, SerialNo = serial, EpcNo = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, ItemMasterCode = code, Qty = rfid ? 1 : 3 });
            HttpClient client = await LoginAsync();

            // The call runs as a separate task so that the time limit below can be raced against
            // it.
            Task<JObject> call = Task.Run(() => CallAsync(client, HttpMethod.Post, "/api/v2/pelvilix/Receiving/UpdateReceivingOrder", new
            {
                IsPairing = true, SubmissionId = DateTime.Now.Ticks, ReceivingId = receivingId, Warehouse = new { WarehouseId = warehouseId }, ItemSerialList = scans
            }));

            Assert.Same(call, await Task.WhenAny(call, Task.Delay(TimeSpan.FromSeconds(30)))); // the job ends
            JObject answer = await call;
            Assert.True((bool)answer["success"], answer.ToString());
            // `GROUP_CONCAT` lists each active line's received quantity, floored and in line
            // order, for example "1,2".
            Assert.Equal(received, (string)Scalar("SELECT GROUP_CONCAT(FLOOR(ReceivedQty) ORDER BY LineNo) FROM a_receiving_detail WHERE ReceivingId = @receivingId AND IsActive = 1", new { receivingId }));
            // Once both lines are filled, the receiving header is marked received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingId = @receivingId AND IsReceived = 1", new { receivingId }));
        }
    }
}
