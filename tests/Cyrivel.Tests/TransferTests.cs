/*
 * Drives the transfer, loan and picking routes end to end and checks the SQL rows they leave. A
 * transfer reservation is created, listed and rejected through the integration routes. A transfer
 * picking issues a serial from one warehouse, and the other warehouse then receives it and puts it
 * away using the delivery order the picking wrote; a loan moves a serial toward the borrowing
 * warehouse. The refusal tests (unknown destination, serials not found, a batch with one bad
 * serial) assert that no rows were written and no serial moved. Each test seeds its own
 * warehouses, bins, items and serials with codes from Unique and grants the rights its routes
 * need.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyrivel.Tests
{
    /// <summary>Stock moved between warehouses: transfer reservations pushed in by an outside system.</summary>
    [Collection("Cyrivel")]
    public class TransferTests : JobTest
    {
        public TransferTests(CyrivelFactory factory) : base(factory)
        {
        }

        [Fact]
        public async Task Transfer_reservation_is_created_between_two_warehouses_listed_without_a_customer_and_can_then_be_rejected()
        {
            Grant("IntegrationTransfer", "Update");
            string from = Unique("WH"), to = Unique("WH"), sku = Unique("SKU"), refNo = Unique("TR");
            long fromId = Warehouse(from), toId = Warehouse(to);
            Sku(sku);
            HttpClient client = await LoginAsync();

            // A Manual reservation with one line of 4 PCS, from one new warehouse to the other and
            // with no customer.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Transfer/CreateReservationOrders", new
            {
                ReservationOrders = new[]
                {
                    new
                    {
                        RefNo = refNo, DocType = "Manual", Entity = "HQ", Warehouse = from, DestinationWarehouse = to,
                        ReservationDetails = new[] { new { ItemMaster = sku, ItemUOM = "PCS", Quantity = 4 } }
                    }
                }
            });
            Assert.True((bool)created["responseDetail"].Single()["success"], created.ToString());
            // The reservation must be stored as a transfer order from fromId to toId whose active
            // detail has all 4 units reserved.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @refNo AND o.WarehouseId = @fromId AND o.DestinationWarehouseId = @toId AND o.IsTransfer = 1 AND d.Qty = 4 AND d.ReservedQty = 4 AND d.IsActive = 1",
                new { refNo, fromId, toId }));

            // The second order pairs a valid line with a line for an item that was never seeded,
            // so the whole order must be refused.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Transfer/CreateReservationOrders", new
            {
                ReservationOrders = new[] { new { RefNo = refNo + "X", DocType = "Auto", Entity = "HQ", Warehouse = from, DestinationWarehouse = to,
                    ReservationDetails = new[] { new { ItemMaster = sku, ItemUOM = "PCS", Quantity = 4 }, new { ItemMaster = Unique("SKU"), ItemUOM = "PCS", Quantity = 1 } } } }
            });
            Assert.False((bool)refused["responseDetail"].Single()["success"]);
            // The two counts are added, so 0 means neither an order nor a picking exists under the
            // refused RefNo, including its valid first line.
            Assert.Equal(0L, Count("SELECT (SELECT COUNT(*) FROM a_order WHERE RefNo = @r) + (SELECT COUNT(*) FROM a_picking WHERE RefNo = @r)", new { r = refNo + "X" }));

            JObject listed = await CallAsync(client, HttpMethod.Get, "/api/v1/Integration/Transfer/GetReservationOrders?order_number=" + refNo);
            Assert.True((bool)listed["success"], listed.ToString());
            JToken reservation = listed["reservationListing"].Single();
            // Both warehouse codes must be listed, and customer must be null because a transfer
            // has no customer.
            Assert.Equal(new[] { from, to, null }, new[] { (string)reservation["warehouse"], (string)reservation["destinationWarehouse"], (string)reservation["customer"] });

            JObject rejected = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/Transfer/RejectReservationOrders", new
            {
                RejectTransferReservationOrders = new[] { new { RefNo = refNo, RejectRemark = "no stock" } }
            });
            Assert.True((bool)rejected["responseDetail"].Single()["success"], rejected.ToString());
            // Rejecting the order flags it with the remark sent and sets its detail rows inactive.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @refNo AND o.IsRejected = 1 AND o.RejectedRemark = 'no stock' AND d.IsActive = 0", new { refNo }));
        }
        [Fact]
        public async Task Transfer_picking_sends_a_serial_out_that_the_destination_receives_and_puts_away()
        {
            // The picking, the delivery receiving and the putaway each need their own grant.
            Grant("Picking", "Edit");
            Grant("Receiving", "UpdateDeliveryOrderReceiving");
            Grant("Product", "UPDATE");
            string from = Unique("WH"), to = Unique("WH"), serial = Unique("SN"), shelf = Unique("BIN");
            long fromId = Warehouse(from), toId = Warehouse(to);
            // The source warehouse's issuance bin, where the picked serial is expected to wait in
            // transit.
            long issuanceBin = Bin(Unique("ISS"), fromId, issuance: true);
            // The destination gets a receiving bin for arrival and an ordinary shelf bin for
            // putaway.
            long arrival = Bin(Unique("RCV"), toId, receiving: true), shelfId = Bin(shelf, toId);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), fromId));
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v1/Picking/CreateTransferPicking", new
            {
                Warehouse = new { Code = from },
                DestinationLocation = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // Once picked, the serial is in transit: picked, issued, not received, flagged
            // IsTransferTransit and in the source's issuance bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND IsIssued = 1 AND IsReceived = 0 AND IsTransferTransit = 1 AND BinId = @issuanceBin", new { serialId, issuanceBin }));
            // The join checks the chain the picking has to write. The picking serial leads through
            // its detail and picking to the transfer order, and the delivery order for that same
            // order has a serial row pointing back to the same picking serial. Both the order and
            // the delivery order must be issued with a date.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId JOIN a_picking p ON p.PickingId = pd.PickingId
                JOIN a_order o ON o.OrderId = p.OrderId JOIN a_delivery_order d ON d.DeliveryOrderId = p.DeliveryOrderId AND d.OrderId = o.OrderId
                JOIN a_delivery_order_detail dd ON dd.DeliveryOrderId = d.DeliveryOrderId JOIN a_delivery_order_serial ds ON ds.DeliveryOrderDetailId = dd.DeliveryOrderDetailId AND ds.PickingSerialId = ps.PickingSerialId
                WHERE ps.ItemSerialId = @serialId AND ps.IsPicked = 1 AND ps.IsIssued = 1 AND pd.PickedQty = 1 AND o.IsTransfer = 1 AND o.WarehouseId = @fromId AND o.DestinationWarehouseId = @toId
                AND o.IssuedDate IS NOT NULL AND d.IsTransfer = 1 AND d.IsIssued = 1 AND d.IssuedDate IS NOT NULL",
                new { serialId, fromId, toId }));
            // The delivery order's id and ref number are read back because the receive and putaway
            // calls both name them.
            var delivery = (long)Scalar(@"SELECT dd.DeliveryOrderId FROM a_delivery_order_serial ds JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId WHERE ps.ItemSerialId = @serialId", new { serialId });
            string deliveryNo = (string)Scalar("SELECT DeliveryRefNo FROM a_delivery_order WHERE DeliveryOrderId = @delivery", new { delivery });

            JObject received = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/UpdateDeliveryOrderReceiving", new
            {
                Warehouse = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial, OrderNo = deliveryNo, OrderId = delivery } }
            });
            Assert.True((bool)received["success"], received.ToString());
            // Receiving ends transit: the serial is received, no longer issued, and in the
            // destination's receiving bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND IsIssued = 0 AND IsTransferTransit = 0 AND BinId = @arrival", new { serialId, arrival }));

            JObject putaway = await CallAsync(client, HttpMethod.Put, "/api/v1/Receiving/UpdateDeliveryOrderSerialBin", new
            {
                Warehouse = new { Code = to },
                BinCode = shelf,
                ItemSerialList = new[] { new { SerialNo = serial, ItemSerialId = serialId, OrderId = delivery } }
            });
            Assert.True((bool)putaway["success"], putaway.ToString());
            // The putaway names the shelf by code, and the serial must end up in that bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND BinId = @shelfId", new { serialId, shelfId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryOrderId = @delivery AND IsReceived = 1 AND IsPutaway = 1", new { delivery }));
        }
        [Fact]
        public async Task Loan_sends_a_serial_to_the_borrowing_warehouse_on_a_loan_order_and_delivery_order()
        {
            Grant("LoanReturn", "Update");
            string from = Unique("WH"), to = Unique("WH"), serial = Unique("SN");
            long fromId = Warehouse(from), toId = Warehouse(to);
            // Only a receiving bin is seeded at the destination; unlike the transfer test, the
            // source has no issuance bin.
            long arrival = Bin(Unique("RCV"), toId, receiving: true);
            long serialId = Serial(serial, Sku(Unique("SKU")), Bin(Unique("BIN"), fromId));
            HttpClient client = await LoginAsync();

            JObject loaned = await CallAsync(client, HttpMethod.Post, "/api/v1/LoanReturn/CreateLoan", new
            {
                Warehouse = new { Code = from },
                DestinationLocation = new { Code = to },
                ItemSerialList = new[] { new { SerialNo = serial } }
            });

            Assert.True((bool)loaned["success"], loaned.ToString());
            // Right after the loan, the serial already sits in the borrower's receiving bin,
            // flagged IsLoanTransit.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsLoanTransit = 1 AND BinId = @arrival", new { serialId, arrival }));
            // The chain must be flagged as a loan at every level: delivery serial, delivery order
            // and order, with LoanQty 1 on the detail.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking_serial ps JOIN a_delivery_order_serial ds ON ds.PickingSerialId = ps.PickingSerialId AND ds.IsLoan = 1
                JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId
                JOIN a_order o ON o.OrderId = d.OrderId
                WHERE ps.ItemSerialId = @serialId AND d.IsLoan = 1 AND dd.LoanQty = 1 AND o.IsLoan = 1 AND o.WarehouseId = @fromId AND o.DestinationWarehouseId = @toId",
                new { serialId, fromId, toId }));
        }
        [Fact]
        public async Task Loan_and_transfer_picking_to_an_unknown_destination_are_refused_naming_the_code_sent()
        {
            Grant("LoanReturn", "Update");
            Grant("Picking", "Edit");
            string to = Unique("WH");
            HttpClient client = await LoginAsync();
            // The five routes share this body. WH01 is not seeded here, and the destination is a
            // fresh code with no warehouse row.
            var body = new { Warehouse = new { Code = "WH01" }, DestinationLocation = new { Code = to }, ItemSerialList = new[] { new { SerialNo = Unique("SN") } } };

            foreach (var (method, route) in new[] { (HttpMethod.Post, "v1/LoanReturn/CreateLoan"), (HttpMethod.Put, "v1/LoanReturn/UpdateLoan"), (HttpMethod.Post, "v1/Picking/CreateTransferPicking"),
                (HttpMethod.Post, "v2/LoanReturn/CreateLoan"), (HttpMethod.Put, "v2/LoanReturn/UpdateLoan") })
            {
                JObject refused = await CallAsync(client, method, "/api/" + route, body);
                Assert.False((bool)refused["success"]);
                // The refusal message must quote the destination code exactly as it was sent.
                Assert.Equal("Destination warehouse: " + to + " not found", (string)refused["message"]);
            }
        }

        [Fact]
        public async Task V2_loan_and_loan_return_with_a_later_serial_not_found_move_no_serial()
        {
            Grant("LoanReturn", "Update");
            string from = Unique("WH"), to = Unique("WH"), serial = Unique("SN");
            long fromId = Warehouse(from), toId = Warehouse(to);
            // Local function that creates a new zone in the given warehouse with one bin flagged
            // IsLoan. CompanyId is the base class's property.
            long LoanBin(long warehouseId) => Insert("a_bin", new { ZoneId = Insert("a_zone", new { WarehouseId = warehouseId, Code = Unique("Z"), Description = "loan", IsActive = 1, CreatedBy = 1 }),
                BinTypeId = 1, Code = Unique("LOAN"), Description = "loan", IsActive = 1, CreatedBy = 1, CompanyId, IsLoan = 1 });
            // The destination's loan bin is where a successful loan is expected to leave the
            // serial.
            long stockBin = Bin(Unique("BIN"), fromId), transitBin = LoanBin(toId);
            // The source also gets a loan bin, though its id is not checked.
            LoanBin(fromId);
            long serialId = Serial(serial, Sku(Unique("SKU")), stockBin);
            HttpClient client = await LoginAsync();
            // Builds the loan body for any number of serial codes, between the two warehouses of
            // this test.
            object Body(params string[] serials) => new { Warehouse = new { Code = from }, DestinationLocation = new { Code = to }, ItemSerialList = serials.Select(s => new { SerialNo = s }) };

            // The known serial plus an unknown one must fail as a whole. The known serial stays in
            // its stock bin, not in loan transit, and no order is written from the source
            // warehouse.
            JObject loaned = await CallAsync(client, HttpMethod.Post, "/api/v2/LoanReturn/CreateLoan", Body(serial, Unique("SN")));
            Assert.False((bool)loaned["success"], loaned.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsLoanTransit = 0 AND BinId = @stockBin", new { serialId, stockBin }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_order WHERE WarehouseId = @fromId", new { fromId }));

            // Loaning the serial alone succeeds and moves it into the destination's loan bin,
            // which the return check below relies on.
            Assert.True((bool)(await CallAsync(client, HttpMethod.Post, "/api/v2/LoanReturn/CreateLoan", Body(serial)))["success"]);
            // A return that includes an unknown serial must fail, leaving the serial where the
            // loan put it, with no return rows among the delivery serials.
            JObject returned = await CallAsync(client, HttpMethod.Put, "/api/v2/LoanReturn/UpdateLoan", Body(serial, Unique("SN")));
            Assert.False((bool)returned["success"], returned.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsLoanTransit = 1 AND BinId = @transitBin", new { serialId, transitBin }));
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_delivery_order_serial ds JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId WHERE ps.ItemSerialId = @serialId AND ds.IsReturn = 1", new { serialId }));
        }

        [Fact]
        public async Task LorveDex_transfer_picking_of_serials_not_found_is_refused_and_writes_no_picking()
        {
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("STG"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            // The serial exists but is inactive, so the route must count it as not found.
            long inactiveId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("BIN"), warehouseId), Qty = 1, IsActive = 0, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            string orderNo = Unique("TO");
            HttpClient client = await LoginAsync();

            // The LorveDex route names the warehouse and serials by id rather than by code.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v2/Picking/CreateLorveDexTransferPicking", new
            {
                OrderNo = orderNo,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { ItemSerialId = inactiveId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 } }
            });

            Assert.False((bool)refused["success"]);
            Assert.Equal("Serials not found", (string)refused["message"]);
            // The refused order number must leave no picking behind.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_picking WHERE RefNo = @orderNo", new { orderNo }));
        }

        [Fact]
        public async Task LorveDex_transfer_picking_of_an_existing_serial_writes_its_picking_and_takes_it_out_of_its_own_bin()
        {
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("STG"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long sourceBin = Bin(Unique("BIN"), warehouseId);
            long serialId = Serial(Unique("SN"), sku, sourceBin);
            string orderNo = Unique("TO");
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/Picking/CreateLorveDexTransferPicking", new
            {
                OrderNo = orderNo,
                Warehouse = new { WarehouseId = warehouseId },
                ItemSerialList = new[] { new { ItemSerialId = serialId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId JOIN a_picking_serial s ON s.PickingDetailId = d.PickingDetailId
                WHERE p.RefNo = @orderNo AND s.ItemSerialId = @serialId", new { orderNo, serialId }));
            // An item transaction whose origin bin is the serial's former bin records that the
            // serial left its own bin.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId WHERE d.ItemSerialId = @serialId AND t.OriginBinId = @sourceBin", new { serialId, sourceBin }));
        }

        [Fact]
        public async Task V2_transfer_picking_of_one_item_in_two_units_lists_each_serial_once_and_books_it_out_of_its_own_bin()
        {
            long fromId = Warehouse(Unique("WH")), toId = Warehouse(Unique("WH"));
            Bin(Unique("STG"), fromId, receiving: true);
            long shelf = Bin(Unique("BIN"), fromId);
            var sku = Sku(Unique("SKU"));
            // A CTN unit with Multiplier 6 is added for the same item, so the item now has two
            // units.
            long carton = Insert("a_item_uom", new { CompanyId, ItemMasterId = sku.Item, Code = "CTN", Description = "CTN", Multiplier = 6, IsActive = 1, CreatedBy = 1 });
            // Serial also accepts an (item, unit) tuple, which puts the second serial in the CTN
            // unit.
            long pieceId = Serial(Unique("SN"), sku, shelf), cartonId = Serial(Unique("SN"), (sku.Item, carton), shelf);
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/Picking/CreateTransferPicking", new
            {
                Warehouse = new { WarehouseId = fromId },
                DestinationLocation = new { WarehouseId = toId },
                ItemSerialList = new[] { new { ItemSerialId = pieceId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 1 },
                    new { ItemSerialId = cartonId, ItemMasterId = sku.Item, ItemUomId = carton, Qty = 1 } }
            });

            Assert.True((bool)picked["success"], picked.ToString());
            // Two rows for two serials: each serial is listed once, even though both belong to the
            // same item.
            Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_delivery_order_serial ds JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId
                WHERE ps.ItemSerialId IN (@pieceId, @cartonId)", new { pieceId, cartonId }));
            // The two serials must fall into two distinct delivery details, one for each unit.
            Assert.Equal(2L, Count(@"SELECT COUNT(DISTINCT ds.DeliveryOrderDetailId) FROM a_delivery_order_serial ds JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId
                WHERE ps.ItemSerialId IN (@pieceId, @cartonId)", new { pieceId, cartonId }));
            // Both serials must be booked out of the shelf they were seeded in.
            Assert.Equal(2L, Count(@"SELECT COUNT(*) FROM a_item_tran t JOIN a_item_tran_detail d ON d.ItemTranId = t.ItemTranId
                WHERE d.ItemSerialId IN (@pieceId, @cartonId) AND t.OriginBinId = @shelf", new { pieceId, cartonId, shelf }));
        }
    }
}
