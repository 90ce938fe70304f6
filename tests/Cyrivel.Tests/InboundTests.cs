/*
 * Covers the receiving path from order documents to put-away: orders are created through v1, v2
 * and integration routes, their serials are listed, received through handheld routes, and put away
 * into storage bins. Each test writes its setup rows directly, logs in, calls the endpoint, and
 * then checks rows with SQL counts or reads fields from the JSON answer. Several tests check that
 * repeat or invalid calls are refused without partial writes, and that lookups by number stay
 * within the caller's company. Summaries and history are written after the answer returns, so the
 * tests that read them poll up to 100 times at 100 ms before asserting.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Receiving jobs: orders come in, serials are received and put away.</summary>
    [Collection("Cyrivel")]
    public class InboundTests : JobTest
    {
        public InboundTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Receiving_order_doc_is_created_with_its_lines_and_refused_twice()
        {
            // The create route below runs under the Receiving / Edit right.
            Grant("Receiving", "Edit");
            string sku = Unique("SKU"), orderNo = Unique("PO");
            Sku(sku);
            HttpClient client = await LoginAsync();
            var order = new
            {
                OrderNo = orderNo,
                DocType = "Purchase",
                Warehouse = new { Code = "WH01" },
                OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 5 } }
            };

            // First create: one line of 5 units.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/CreateReceivingOrderDoc", order);
            Assert.True((bool)created["success"], created.ToString());
            // The line's Qty is the OrderQty sent, 5.
            Assert.Equal(5m, Scalar("SELECT d.Qty FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo AND r.WarehouseId = 1", new { orderNo }));

            // The same payload sent again is a duplicate order number and must be refused.
            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/CreateReceivingOrderDoc", order);
            Assert.False((bool)again["success"]);
            // Still exactly one header for this number, so the refused call wrote nothing.
            Assert.Equal(1, Count("SELECT COUNT(*) FROM a_receiving WHERE ReceivingRefNo = @orderNo", new { orderNo }));
        }
        [Fact]
        public async Task Receiving_order_docs_number_their_lines_and_keep_a_repeated_sku_on_one_line()
        {
            // Edit, View and Create together cover the three create routes and the read-back route
            // below.
            Grant("Receiving", "Edit");
            Grant("Receiving", "View");
            Grant("Receiving", "Create");
            string wh = Unique("WH"), vendor = Unique("V"), first = Unique("SKU"), second = Unique("SKU");
            long warehouseId = Warehouse(wh);
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            long firstId = Sku(first).Item, secondId = Sku(second).Item;
            // The first SKU appears twice (2, then 1) around the second SKU (3), so the merge rule
            // for a repeated SKU shows in the quantities.
            var details = new[]
            {
                new { ItemMasterCode = first, ItemUomCode = "PCS", OrderQty = 2 },
                new { ItemMasterCode = second, ItemUomCode = "PCS", OrderQty = 3 },
                new { ItemMasterCode = first, ItemUomCode = "PCS", OrderQty = 1 }
            };
            HttpClient client = await LoginAsync();

            // V1 and V2 Standard add the repeated SKU to its line; the integration keeps the last quantity sent.
            foreach (var (route, docType, firstQty) in new[] { ("/api/v1/Receiving/CreateReceivingOrderDoc", "Purchase", 3m), ("/api/v2/Receiving/CreateReceivingOrderDoc", "Generate", 3m), ("/api/v1/integration/ReceivingIntegration/CreateReceivingOrderDocIntg", "GR", 1m) })
            {
                // A new order number for each route keeps the three orders apart.
                string orderNo = Unique("PO");
                // The body carries both Warehouse.Code and WarehouseCode plus Vendor, so the same
                // body serves all three routes.
                JObject created = await CallAsync(client, HttpMethod.Post, route, new { OrderNo = orderNo, DocType = docType, Warehouse = new { Code = wh }, WarehouseCode = wh, Vendor = vendor, OrderDetails = details });

                Assert.True((bool)created["success"], route + ": " + created);
                // Matches one line by order, warehouse, line number, item and quantity.
                const string line = "SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo AND r.WarehouseId = @warehouseId AND d.LineNo = @lineNo AND d.ItemMasterId = @item AND d.Qty = @qty";
                // Two lines, not three: the repeated SKU was kept on its first line.
                Assert.Equal(2L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo", new { orderNo }));
                // firstQty is 2 + 1 = 3 on the v1 and v2 routes; on the integration route the last
                // quantity sent, 1, replaces the earlier 2.
                Assert.Equal(1L, Count(line, new { orderNo, warehouseId, lineNo = 1, item = firstId, qty = firstQty }));
                Assert.Equal(1L, Count(line, new { orderNo, warehouseId, lineNo = 2, item = secondId, qty = 3m }));
                JObject read = await CallAsync(client, HttpMethod.Get, "/api/v1/Integration/Receiving/GetReceivingOrderDetails?orderno=" + orderNo);
                // Both sides are sorted, so only the code:lineNo pairs matter, not the order the
                // API returns them in.
                Assert.Equal(new[] { first + ":1", second + ":2" }.OrderBy(x => x), read["details"].Select(x => (string)x["itemMasterCode"] + ":" + (int)x["lineNo"]).OrderBy(x => x));
            }
        }
        [Fact]
        public async Task Integration_receiving_order_batch_skips_a_line_of_an_unknown_sku_and_reports_the_order_it_skipped()
        {
            // The batch route runs under the Receiving / Create right.
            Grant("Receiving", "Create");
            // No warehouse row is ever written for missing.
            string wh = Unique("WH"), missing = Unique("WH"), vendor = Unique("V"), sku = Unique("SKU"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            Insert("a_vendor", new { CompanyId, Code = vendor, Description = vendor, IsActive = 1, CreatedBy = 1 });
            long item = Sku(sku).Item;
            HttpClient client = await LoginAsync();

            // The first order names the missing warehouse; the second names an unknown SKU (qty 5)
            // ahead of a known one (qty 2).
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/integration/ReceivingIntegration/CreateMultiReceivingOrderDoc", new
            {
                Orders = new[]
                {
                    new { OrderNo = Unique("PO"), WarehouseCode = missing, Vendor = vendor, DocType = "GR", OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 1 } } },
                    new { OrderNo = orderNo, WarehouseCode = wh, Vendor = vendor, DocType = "GR", OrderDetails = new[] { new { ItemMasterCode = Unique("SKU"), ItemUomCode = "PCS", OrderQty = 5 }, new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 2 } } }
                }
            });

            // The batch as a whole fails, and its message reports the first order's unknown
            // warehouse.
            Assert.False((bool)created["success"], created.ToString());
            Assert.Equal("Warehouse: " + missing + " not found", (string)created["message"]);
            // The second order is still written, with one line, so an error in one order does not
            // stop the others.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo AND r.WarehouseId = @warehouseId", new { orderNo, warehouseId }));
            // The kept line is the known SKU with qty 2; the unknown SKU's line was skipped.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingRefNo = @orderNo AND d.ItemMasterId = @item AND d.Qty = 2", new { orderNo, item }));
        }
        [Fact]
        public async Task Receiving_order_serials_list_the_printed_serials_still_to_receive_and_the_received_ones_to_put_away()
        {
            // The serial listing below runs under the Receiving / View right.
            Grant("Receiving", "View");
            string wh = Unique("WH"), orderNo = Unique("PO"), received = Unique("SN"), waiting = Unique("SN");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "Generate", IsActive = 1, CreatedBy = 1 });
            // Line of 2 with 1 already received, matching the one received serial below.
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            // Both serials are printed; one is already received and one is still waiting.
            foreach (var (serial, isReceived) in new[] { (received, 1), (waiting, 0) })
            {
                long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = isReceived, CreatedBy = 1, EntityId = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, IsReceived = isReceived, CreatedBy = 1 });
            }
            HttpClient client = await LoginAsync();

            // Same route twice: IsReceiving asks for serials still to receive, IsPutaway for
            // received ones still to put away.
            JObject receiving = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/GetMultiReceivingOrderSerials", new { OrderList = new[] { orderNo }, IsReceiving = true, Warehouse = new { Code = wh } });
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/GetMultiReceivingOrderSerials", new { OrderList = new[] { orderNo }, IsPutaway = true, Warehouse = new { Code = wh } });

            Assert.True((bool)receiving["success"] && (bool)putaway["success"], receiving.ToString() + putaway);
            // The receiving list holds only the waiting serial.
            Assert.Equal(new[] { waiting }, receiving["serialNos"].Select(x => (string)x["serialNo"]));
            // The putaway list holds only the received one.
            Assert.Equal(new[] { received }, putaway["serialNos"].Select(x => (string)x["serialNo"]));
        }
        [Fact]
        public async Task Receiving_order_serials_by_number_list_the_callers_order_and_not_another_companys_of_the_same_number()
        {
            // Both serial lookups below run under the Receiving / View right.
            Grant("Receiving", "View");
            string wh = Unique("WH"), orderNo = Unique("PO"), ours = Unique("SN");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long otherCompany = Insert("a_company", new { Code = Unique("CO"), Name = "other", IsActive = 1, CreatedBy = 1 });
            // The other company's order of the same number is written first.
            foreach (var (companyId, serial) in new[] { (otherCompany, Unique("SN")), (CompanyId, ours) })
            {
                // The other company's header is inserted first, so a lookup that takes the first
                // match by number alone would land on theirs.
                long receivingId = Insert("a_receiving", new { CompanyId = companyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "Generate", IsActive = 1, CreatedBy = 1 });
                long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, IsActive = 1, CreatedBy = 1 });
                long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, CreatedBy = 1, EntityId = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            }
            HttpClient client = await LoginAsync();

            // The single lookup goes by number in the query string; the multi lookup goes by
            // number and warehouse code.
            JObject single = await CallAsync(client, HttpMethod.Get, "/api/v1/Receiving/GetReceivingOrderSerials?orderNo=" + orderNo);
            JObject multi = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/GetMultiReceivingOrderSerials", new { OrderList = new[] { orderNo }, IsReceiving = true, Warehouse = new { Code = wh } });

            // Both lookups return only this company's serial.
            Assert.Equal(new[] { ours }, single["serialNos"].Select(x => (string)x["serialNo"]));
            Assert.Equal(new[] { ours }, multi["serialNos"].Select(x => (string)x["serialNo"]));
        }
        [Fact]
        public async Task Handheld_receiving_posts_generated_serials_into_the_order_stock_and_summaries_once()
        {
            string serial = Unique("SN");
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The serial starts unreceived in the staging bin, where the bin summary is expected
            // to count it after posting.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = 0, CreatedBy = 1 });
            // IsGenerated marks the order as a generated one, which this handheld route posts
            // against.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Generate", IsActive = 1, IsGenerated = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, GeneratedQty = 1, IsActive = 1, CreatedBy = 1 });
            long receivingSerialId = Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();
            // The posting names the header, its line, and the one receiving serial, flagged as
            // scanned.
            var posting = new
            {
                WarehouseId = warehouseId,
                OrderId = receivingId,
                Details = new[] { new { DetailId = detailId, OrderSerialList = new[] { new { ItemSerialId = serialId, OrderSerialId = receivingSerialId, IsScan = true } } } }
            };

            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Receiving/UpdateGenerateReceiving", posting);
            Assert.True((bool)received["success"], received.ToString());
            // The item serial and its receiving serial are both marked received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial r ON r.ItemSerialId = s.ItemSerialId WHERE s.ItemSerialId = @serialId AND s.IsReceived = 1 AND r.IsReceived = 1", new { serialId }));
            // The header is received and the line's ReceivedQty is 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receivingId AND r.IsReceived = 1 AND d.ReceivedQty = 1", new { receivingId }));
            // Exactly one stock transaction for the item in this warehouse.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran WHERE ItemMasterId = @item AND TransactionWarehouseId = @warehouseId", new { item = sku.Item, warehouseId }));
            // The staging bin summary counts the item once.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @staging AND ItemMasterId = @item AND Count = 1", new { staging, item = sku.Item }));

            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Receiving/UpdateGenerateReceiving", posting);
            // A second identical posting is refused.
            Assert.False((bool)again["success"]);
            // Still one transaction, so the stock was not posted twice.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran WHERE ItemMasterId = @item AND TransactionWarehouseId = @warehouseId", new { item = sku.Item, warehouseId }));
        }
        [Fact]
        public async Task Handheld_receiving_and_putaway_of_a_line_in_two_batches_count_both_batches_and_complete_the_order()
        {
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), shelf = Bin(Unique("A1"), warehouseId);
            var sku = Sku(Unique("SKU"));
            // Two serials of one SKU, both in staging, fill a line of Qty 2.
            long first = Serial(Unique("SN"), sku, staging), second = Serial(Unique("SN"), sku, staging);
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Generate", IsActive = 1, IsGenerated = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, GeneratedQty = 2, IsActive = 1, CreatedBy = 1 });
            foreach (long serialId in new[] { first, second })
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // One serial per call, so the line is received in two batches.
            foreach (long serialId in new[] { first, second })
            {
                JObject received = await CallAsync(client, HttpMethod.Put, "/api/v2/hht/Receiving/UpdateGenerateReceivingDetailsBySerial", new { WarehouseId = warehouseId, SerialId = new[] { serialId } });
                Assert.True((bool)received["success"], received.ToString());
            }
            // ReceivedQty 2 = 1 + 1 across both batches, and only then is the header marked
            // received.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receivingId AND r.IsReceived = 1 AND d.ReceivedQty = 2", new { receivingId }));

            // Put-away also goes one serial per call, into the shelf bin.
            foreach (long serialId in new[] { first, second })
            {
                JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v2/hht/Receiving/UpdateReceivingPutawayDetailsBySerial", new { WarehouseId = warehouseId, BinId = shelf, SerialId = new[] { serialId } });
                Assert.True((bool)putaway["success"], putaway.ToString());
            }
            // PutawayQty 2 sums both batches and the header is marked put away.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receivingId AND r.IsPutaway = 1 AND d.PutawayQty = 2", new { receivingId }));
        }
        [Fact]
        public async Task Pairing_receiving_refuses_a_tag_listed_twice_and_registers_nothing()
        {
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            string epc = Unique("EPC");
            // A pairing order with a line of 2 and no serials yet; pairing creates serials from
            // the EPCs sent.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Pairing", IsActive = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The same EPC appears twice in one line's list.
            JObject received = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Receiving/UpdatePairingReceiving", new
            {
                WarehouseId = warehouseId,
                OrderId = receivingId,
                Details = new[] { new { DetailId = detailId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, OrderSerialList = new[] { new { EPC = epc }, new { EPC = epc } } } }
            });

            // The whole call is refused.
            Assert.False((bool)received["success"], received.ToString());
            // No serial was created for the EPC, not even the first of the pair.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE EncodedEPC = @epc", new { epc }));
            // No receiving serial was attached to the line either.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_receiving_serial WHERE ReceivingDetailId = @detailId", new { detailId }));
        }
        [Fact]
        public async Task Putaway_moves_received_serials_to_the_bin_and_completes_the_order_putaway()
        {
            string serial = Unique("SN");
            long warehouseId = Warehouse(Unique("WH"));
            long shelf = Bin(Unique("A1"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, Bin(Unique("RCV"), warehouseId, receiving: true));
            // Header and line are already received, so only put-away remains.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), DocType = "Generate", IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject putaway = await CallAsync(client, HttpMethod.Post, "/api/v2/Receiving/UpdateSerialBin", new
            {
                BinCode = shelf.ToString(),
                ItemSerialList = new[] { new { ItemSerialId = serialId, SerialNo = serial } }
            });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // The serial now sits in the shelf bin and its receiving serial is marked put away.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_receiving_serial r ON r.ItemSerialId = s.ItemSerialId WHERE s.ItemSerialId = @serialId AND s.BinId = @shelf AND r.IsPutaway = 1", new { serialId, shelf }));
            // The one-unit line is fully put away, so the header is marked put away too.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving r JOIN a_receiving_detail d ON d.ReceivingId = r.ReceivingId WHERE r.ReceivingId = @receivingId AND r.IsPutaway = 1 AND d.PutawayQty = 1", new { receivingId }));
        }
        [Fact]
        public async Task Hht_putaway_refreshes_the_staging_and_destination_bin_summaries_side_by_side()
        {
            long warehouseId = Warehouse(Unique("WH"));
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), shelf = Bin(Unique("A1"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long first = Serial(Unique("SN"), sku, staging), second = Serial(Unique("SN"), sku, staging);
            // A received order with no DocType.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReceivedQty = 2, IsActive = 1, CreatedBy = 1 });
            foreach (long serialId in new[] { first, second })
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Both serials go to the shelf in one call.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v2/hht/Receiving/UpdateReceivingPutawayDetailsBySerial", new { WarehouseId = warehouseId, BinId = shelf, SerialId = new[] { first, second } });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // Both summaries are refreshed in the background, each in its own transaction.
            for (int i = 0; i < 100 && Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @shelf AND ItemMasterId = @item AND Count = 2", new { shelf, item = sku.Item }) == 0; i++)
                await Task.Delay(100);
            // Polls up to 100 times at 100 ms, then requires the shelf summary to show 2.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @shelf AND ItemMasterId = @item AND Count = 2", new { shelf, item = sku.Item }));
            // The warehouse summary also shows 2 once the shelf summary has.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_warehouse_summary WHERE WarehouseId = @warehouseId AND ItemMasterId = @item AND Count = 2", new { warehouseId, item = sku.Item }));
        }
        [Fact]
        public async Task Hht_putaway_pending_details_list_the_received_serials_of_an_order_as_a_success()
        {
            // The pending-details route runs under the StockPutawayApi / View right.
            Grant("StockPutawayApi", "View");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            string serial = Unique("SN");
            long serialId = Serial(serial, sku, Bin(Unique("RCV"), warehouseId, receiving: true));
            // A received header with a received date and a received line and serial, still not put
            // away.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = Unique("PO"), IsActive = 1, IsReceived = 1, ReceivedDate = System.DateTime.Now, CreatedBy = 1 });
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The body is a bare array of receiving ids.
            JObject pending = await CallAsync(client, HttpMethod.Put, "/api/v2/hht/Receiving/GetReceivingPutawayPendingDetails", new[] { receivingId });

            Assert.True((bool)pending["success"], pending.ToString());
            // The one order comes back as a single detail listing its serial.
            Assert.Equal(new[] { serial }, pending["details"].Single()["orderSerialList"].Select(x => (string)x["serial"]));
        }
        [Fact]
        public async Task Discrepancy_putaway_writes_the_discrepancy_history_and_the_bin_summary_that_the_bin_suggestion_reads()
        {
            string wh = Unique("WH"), serial = Unique("SN"), shelf = Unique("BIN");
            long warehouseId = Warehouse(wh);
            // The shelf's code goes in the request; its id is used in the SQL checks.
            long staging = Bin(Unique("RCV"), warehouseId, receiving: true), shelfId = Bin(shelf, warehouseId);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, staging);
            // The serial was picked and shipped from another warehouse; the discrepancy arrives at
            // this one.
            var picking = PickingFor(Warehouse(Unique("WH")), sku, serialId, picked: true);
            var delivery = DeliveryOrderFor(Unique("DO"), picking.Order, sku, serialId, picking.PickingSerial);
            long discrepancyId = Insert("a_discrepancy", new { CompanyId, WarehouseId = warehouseId, DeliveryOrderId = delivery.DeliveryOrder, DiscrepancyRefNo = Unique("DIS"), IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            // The discrepancy line points at the delivery order line looked up through the
            // delivery order serial.
            long detailId = Insert("a_discrepancy_detail", new { DiscrepancyId = discrepancyId, DeliveryOrderDetailId = Scalar("SELECT DeliveryOrderDetailId FROM a_delivery_order_serial WHERE DeliveryOrderSerialId = @id", new { id = delivery.DeliveryOrderSerial }), DiscrepancyQty = 1, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            // The discrepancy serial is already received, so only put-away remains.
            Insert("a_discrepancy_serial", new { DiscrepancyDetailId = detailId, DeliveryOrderSerialId = delivery.DeliveryOrderSerial, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // OrderId carries the discrepancy id, and BinId names the staging bin the serial
            // leaves.
            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/UpdateDiscrepancyOrderSerialBin", new
            {
                Warehouse = new { Code = wh },
                BinCode = shelf,
                ItemSerialList = new[] { new { SerialNo = serial, OrderId = discrepancyId, ItemMasterId = sku.Item, BinId = staging } }
            });

            Assert.True((bool)putaway["success"], putaway.ToString());
            // The serial's bin changes before the answer returns.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @shelfId", new { serialId, shelfId }));
            // The history, then the summaries, are written after the answer.
            for (int i = 0; i < 100 && Count("SELECT COUNT(*) FROM a_bin_summary WHERE BinId = @shelfId AND ItemMasterId = @item AND Count = 1", new { shelfId, item = sku.Item }) == 0; i++)
                await Task.Delay(100);
            // A history line for the discrepancy line is marked edited, with PutawayQty 1.0 in its
            // new JSON; the doubled quotes in the verbatim string are single quote characters.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order_tran t JOIN a_order_tran_detail d ON d.OrderTranId = t.OrderTranId
                WHERE t.DiscrepancyId = @discrepancyId AND d.DiscrepancyDetailId = @detailId AND d.IsEdited = 1 AND d.JsonNewValue LIKE '%""PutawayQty"":1.0%'", new { discrepancyId, detailId }));
            // The suggestion reads the bin summary written in the background, which the polling
            // above waited for.
            JObject suggested = await CallAsync(client, HttpMethod.Get, $"/api/v1/Receiving/GetPutawayBinSuggestion?Serial={serial}&WarehouseId={warehouseId}");
            // The only suggested bin is the shelf that now holds the serial.
            Assert.Equal(shelf, (string)suggested["bins"].Single()["code"]);
        }
        /// <summary>
        /// Each route, plain or prefixed, must apply the same duplicate-serial check.
        /// </summary>
        [Theory]
        [InlineData("/api/v1/Receiving/CreatePairingSerial")]
        [InlineData("/api/v1/garvonia/Receiving/CreatePairingSerial")]
        [InlineData("/api/v2/Receiving/CreatePairingSerial")]
        [InlineData("/api/v2/rennotra/Receiving/CreatePairingSerial")]
        [InlineData("/api/v2/valrito/Receiving/CreatePairingSerial")]
        [InlineData("/api/v2/pelvilix/Receiving/CreatePairingSerial")]
        public async Task Pairing_a_serial_number_already_in_stock_is_refused_and_adds_no_second_serial(string route)
        {
            string wh = Unique("WH"), sku = Unique("SKU"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            // A putaway bin exists in the warehouse, so the pairing fails only because of the
            // duplicate serial.
            Bin(Unique("PUT"), warehouseId, putaway: true);
            // The serial number is already in stock, in this warehouse's receiving bin.
            Serial(serial, Sku(sku), Bin(Unique("RCV"), warehouseId, receiving: true));
            HttpClient client = await LoginAsync();

            JObject paired = await CallAsync(client, HttpMethod.Post, route, new
            {
                Warehouse = new { Code = wh },
                Master = new { ItemMasterCode = sku, ItemUomCode = "PCS" },
                ItemSerialList = new[] { new { SerialNo = serial, Qty = 1 } }
            });

            // Pairing an existing serial number is refused.
            Assert.False((bool)paired["success"], paired.ToString());
            // Still one serial row with this number.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE Serial = @serial", new { serial }));
        }

        [Fact]
        public async Task Putaway_suggestion_offers_the_first_five_active_storage_bins_by_code()
        {
            // The suggestion route runs under the Receiving / ReceiveAdd right.
            Grant("Receiving", "ReceiveAdd");
            long warehouseId = Warehouse(Unique("WH"));
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = "Z", IsActive = 1, CreatedBy = 1 });
            // Six storage bins inserted out of code order, so the result must be sorted by the
            // server.
            foreach (string code in new[] { "B6", "B2", "B4", "B1", "B5", "B3" })
                Insert("a_bin", new { ZoneId = zone, BinTypeId = 1, Code = code, IsActive = 1, CreatedBy = 1 });
            // A0 sorts before every B bin but is a receiving staging bin, and A1 is inactive;
            // neither may be offered.
            Insert("a_bin", new { ZoneId = zone, BinTypeId = 1, Code = "A0", IsActive = 1, IsReceivingStaging = 1, CreatedBy = 1 });
            Insert("a_bin", new { ZoneId = zone, BinTypeId = 1, Code = "A1", IsActive = 0, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // ItemSerialId 0 asks for bins without reference to any serial.
            JObject suggested = await CallAsync(client, HttpMethod.Get, "/api/v2/hht/Putaway/GetPutawayBinSuggestion?ItemSerialId=0&IsPallet=false&WarehouseId=" + warehouseId);

            Assert.True((bool)suggested["success"], suggested.ToString());
            // The first five of B1 to B6 by code; B6 is dropped.
            Assert.Equal(new[] { "B1", "B2", "B3", "B4", "B5" }, suggested["bins"].Select(x => (string)x["code"]));
        }
        [Fact]
        public async Task Hht_pending_orders_sku_serials_serial_query_and_serial_movement_list_what_they_find()
        {
            string wh = Unique("WH"), sku = Unique("SKU"), first = Unique("S"), second = Unique("S"), orderNo = Unique("GEN");
            long warehouseId = Warehouse(wh);
            long bin = Bin(Unique("B"), warehouseId);
            var item = Sku(sku);
            long firstId = Serial(first, item, bin);
            Serial(second, item, bin);
            // A generated order with a line of 2 is the single pending Generate order in this
            // warehouse.
            long receiving = Insert("a_receiving", new { WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "Generate", IsActive = 1, CreatedBy = 1 });
            Insert("a_receiving_detail", new { ReceivingId = receiving, LineNo = 1, ItemMasterId = item.Item, ItemUomId = item.Uom, Qty = 2, GeneratedQty = 2, IsActive = 1, CreatedBy = 1 });
            // Only the first serial has a put-away transaction, so only it has movement history.
            long tran = Insert("a_item_tran", new { TranType = "Putaway", ItemMasterId = item.Item, TransactionWarehouseId = warehouseId, DestinationBinId = bin, TransactionBy = 1, TransactionDate = new System.DateTime(2026, 12, 1, 9, 30, 0), TotalQty = 1 });
            Insert("a_item_tran_detail", new { ItemTranId = tran, ItemSerialId = firstId, Qty = 1 });
            HttpClient client = await LoginAsync();

            JObject pending = await CallAsync(client, HttpMethod.Get, $"/api/v2/hht/Receiving/GetPendingReceivingOrders?WarehouseId={warehouseId}&Type=Generate");
            Assert.Equal(orderNo, (string)pending["orders"].Single()["orderNo"]);

            JObject skuSerials = await CallAsync(client, HttpMethod.Get, $"/api/v2/hht/General/QuerySkuSerialsByCode?WarehouseId={warehouseId}&Code={sku}");
            // OrderBy(x => x == second) sorts false before true, so first comes before second
            // whatever order the API returns.
            Assert.Equal(new[] { first, second }, skuSerials["details"].Single()["orderSerialList"].Select(x => (string)x["serial"]).OrderBy(x => x == second));

            JObject query = await CallAsync(client, HttpMethod.Get, "/api/v2/hht/General/QuerySerial?Serial=" + first);
            // The serial query reports the SKU and warehouse codes of the serial's bin.
            Assert.Equal(sku, (string)query["detail"]["itemMasterCode"]);
            Assert.Equal(wh, (string)query["detail"]["warehouseCode"]);
            // The transaction date comes back as a day-month-year string without the time.
            Assert.Equal("01-12-2026", (string)query["tranDetail"].Single()["tranDate"]);

            // The movement route is called with the API-key client rather than the logged-in one.
            JObject movement = await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v1/Data/GetSerialMovement?serial=" + first);
            JToken history = movement["details"].Single();
            Assert.Equal("Putaway", (string)history["tranType"]);
            Assert.Equal(wh, (string)history["transactedLoc"]);
            // The second serial has no transaction, so its movement list is empty.
            Assert.Empty((await CallAsync(ApiKeyClient(), HttpMethod.Get, "/api/v1/Data/GetSerialMovement?serial=" + second))["details"]);
        }
        [Fact]
        public async Task Putaway_transfer_orders_list_each_serial_of_a_line_once()
        {
            long warehouseId = Warehouse(Unique("WH")), bin = Bin(Unique("BIN"), warehouseId);
            // Two bin types, written into Remark fields as text: the header names the target type,
            // each serial the source type.
            long from = Insert("a_bin_type", new { Code = Unique("FB"), Description = "from", IsActive = 1, CreatedBy = 1 });
            long to = Insert("a_bin_type", new { Code = Unique("TB"), Description = "to", IsActive = 1, CreatedBy = 1 });
            string refNo = Unique("PUT"), sn1 = Unique("SN"), sn2 = Unique("SN");
            long misc = Insert("a_misc", new { WarehouseId = warehouseId, RefNo = refNo, Type = "PUTAWAY", Remark = to.ToString(), IsActive = 1, CreatedBy = 1 });
            // Two SKUs, each with its own line of two serials; both lines use LineNo 1.
            foreach (var sku in new[] { Sku(Unique("SKU")), Sku(Unique("SKU")) })
            {
                long line = Insert("a_misc_detail", new { MiscId = misc, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
                // Both lines reuse the same two supplier serials, each on serial rows of its own.
                foreach (string sn in new[] { sn1, sn2 })
                {
                    long serialId = Insert("a_item_serial", new { Serial = Unique("S"), EncodedEPC = Unique("E"), SupplierSerial = sn, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
                    Insert("a_misc_serial", new { MiscDetailId = line, ItemSerialId = serialId, Qty = 1, IsActive = 1, Remark = from.ToString(), CreatedBy = 1 });
                }
            }
            HttpClient client = await LoginAsync();

            JObject listing = await CallAsync(client, HttpMethod.Get, "/api/v1/Integration/Receiving/GetPutawayTransferOrders");

            Assert.True((bool)listing["success"], listing.ToString());
            // Other tests' orders may appear too, so this order is found by its RefNo.
            JToken details = listing["orders"].Single(o => (string)o["refNo"] == refNo)["details"];
            // One detail per line: 2.
            Assert.Equal(2, details.Count());
            // Each line lists sn1 and sn2 exactly once; a join that repeated a line's serials
            // would fail this.
            Assert.All(details, d => Assert.Equal(new[] { sn1, sn2 }, d["supplierSerial"].ToObject<string[]>()));
        }
        [Fact]
        public async Task A_receiving_order_doc_line_takes_the_callers_item_and_no_item_of_another_company()
        {
            // The update route runs under the Receiving / POST right.
            Grant("Receiving", "POST");
            string wh = Unique("WH"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh);
            var other = OtherCompany();
            string code = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @i", new { i = other.Sku.Item });
            // A second other company's SKU, whose code this company does not have.
            string theirsOnly = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @i", new { i = OtherCompany().Sku.Item });
            var sku = Sku(code);
            // An ADJ header with no lines; the update adds them.
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "ADJ", IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The update names only the foreign SKU and must find no item.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/UpdateReceivingOrderDoc", new { OrderNo = orderNo, DocType = "ADJ", UpdateType = "UPDATE", Warehouse = new { Code = wh }, OrderDetails = new[] { new { ItemMasterCode = theirsOnly, ItemUomCode = "PCS", OrderQty = 2 } } });
            // The update names the shared code and must take this company's item.
            JObject updated = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/UpdateReceivingOrderDoc", new { OrderNo = orderNo, DocType = "ADJ", UpdateType = "UPDATE", Warehouse = new { Code = wh }, OrderDetails = new[] { new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 2 } } });

            // Refused with "SKU: code not found" for the code only another company has.
            Assert.Equal("SKU: " + theirsOnly + " not found", (string)refused["message"]);
            Assert.True((bool)updated["success"], updated.ToString());
            // One line in total, so the refused call added nothing.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ReceivingId = @receivingId", new { receivingId }));
            // That line uses this company's item and unit with qty 2.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_receiving_detail WHERE ReceivingId = @receivingId AND ItemMasterId = @item AND ItemUomId = @uom AND Qty = 2", new { receivingId, item = sku.Item, uom = sku.Uom }));
        }
        [Fact]
        public async Task Closing_a_receiving_order_doc_keeps_the_received_serials_and_deactivates_the_ones_not_received()
        {
            Grant("Receiving", "POST");
            string wh = Unique("WH"), orderNo = Unique("PO");
            long warehouseId = Warehouse(wh), staging = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long receivingId = Insert("a_receiving", new { CompanyId, WarehouseId = warehouseId, ReceivingRefNo = orderNo, DocType = "ADJ", IsActive = 1, CreatedBy = 1 });
            // Line of 2, both generated, 1 received.
            long detailId = Insert("a_receiving_detail", new { ReceivingId = receivingId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, GeneratedQty = 2, ReceivedQty = 1, IsActive = 1, CreatedBy = 1 });
            // One serial is received, the other is not.
            foreach (int isReceived in new[] { 1, 0 })
            {
                long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = staging, Qty = 1, IsActive = 1, IsReceived = isReceived, CreatedBy = 1, EntityId = 1 });
                Insert("a_receiving_serial", new { ReceivingDetailId = detailId, ReceivingId = receivingId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPrinted = 1, IsReceived = isReceived, CreatedBy = 1 });
            }
            HttpClient client = await LoginAsync();

            // CLOSE carries no order lines.
            JObject closed = await CallAsync(client, HttpMethod.Post, "/api/v1/Receiving/UpdateReceivingOrderDoc", new { OrderNo = orderNo, DocType = "ADJ", UpdateType = "CLOSE", Warehouse = new { Code = wh } });

            Assert.True((bool)closed["success"], closed.ToString());
            // The rows sort received first, and each reads as "item serial active, receiving
            // serial active": "1 1" for the received serial and "0 0" for the one that was not
            // received.
            Assert.Equal("1 1,0 0", Scalar(@"SELECT GROUP_CONCAT(CONCAT_WS(' ', s.IsActive, r.IsActive) ORDER BY r.IsReceived DESC) FROM a_receiving_serial r
                JOIN a_item_serial s ON s.ItemSerialId = r.ItemSerialId WHERE r.ReceivingDetailId = @detailId", new { detailId }));
        }
    }
}
