/*
 * Runs outbound stock flows end to end over HTTP: mark sold, picking and unpicking, packing,
 * issuance, truck loading, sales returns, and the integration endpoints that create or change
 * sales, reservation, picking and delivery orders. Most tests follow the same path. They seed rows
 * with the base class helpers and direct inserts, log in, and send one or more anonymous-object
 * bodies to an endpoint. They then check the response's success flag or message and count rows
 * queried straight from the tables. Refusal cases also check that the rows the call would have
 * touched are unchanged. PickedSerialOnDeliveryOrder builds the shared starting state for several
 * issuance and truck tests, and the carton test turns a system parameter on and removes it in a
 * finally block.
 */
using System.Linq;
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

        /// <summary>
        /// Two serials of the same item share one ordinary stock bin, and a separate bin created
        /// with issuance: true sits in the same warehouse. The first serial should move into that
        /// bin when sold, while the second should stay where it is.
        /// </summary>
        [Fact]
        public async Task Mark_sold_moves_the_serial_to_the_issuance_bin_and_refuses_an_unknown_serial()
        {
            Grant("Bin", "IsApiAccess");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            // Target bin for the sold serial; the first assertion requires the serial's BinId to
            // equal this id afterwards.
            long issuanceBin = Bin(Unique("ISS"), warehouseId, issuance: true);
            long stockBin = Bin(Unique("BIN"), warehouseId);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, stockBin);
            // A second serial of the same item in the same stock bin, inserted directly. No
            // request names it, so its unchanged state after the refused call shows the refusal
            // moved nothing else out of that bin.
            long other = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = stockBin, Qty = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            HttpClient client = await LoginAsync();

            // The first request names the serial together with its item and its current bin.
            JObject sold = await CallAsync(client, HttpMethod.Put, "/api/V1/MarkSold/UpdateMarkSoldBySerials", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial, ItemMasterId = sku.Item, BinId = stockBin } }
            });
            Assert.True((bool)sold["success"], sold.ToString());
            // Counts 1 only when the one serial row is at once issued, picked and in the issuance
            // bin. A sale that flagged the serial but left it in the stock bin gives 0.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsIssued = 1 AND IsPicked = 1 AND BinId = @issuanceBin", new { serialId, issuanceBin }));

            // Repeats the serial that was just sold, this time without item or bin; this call must
            // be refused.
            JObject unknown = await CallAsync(client, HttpMethod.Put, "/api/V1/MarkSold/UpdateMarkSoldBySerials", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial } }
            });
            Assert.False((bool)unknown["success"]);
            // Checks the untouched second serial, still unissued in the stock bin, rather than the
            // one already sold.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @other AND IsIssued = 0 AND BinId = @stockBin", new { other, stockBin }));
        }
        /// <summary>
        /// The serial starts in an ordinary bin with an unpicked picking order (picked: false). The
        /// bin created with issuance: true is where the serial must end up after the pick.
        /// </summary>
        [Fact]
        public async Task Picking_a_reserved_serial_moves_it_to_staging_and_completes_the_picking_and_its_order()
        {
            Grant("Picking", "Read");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("STG"), warehouseId, issuance: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, Bin(Unique("BIN"), warehouseId));
            // Only the order and picking ids are kept. The picking detail and picking serial rows
            // are found later by serial or picking id, so their tuple elements are discarded.
            var (orderId, pickingId, _, _) = PickingFor(warehouseId, sku, serialId, picked: false);
            HttpClient client = await LoginAsync();

            // OrderId carries the picking id, not the sales order id: this body is keyed on the
            // picking order.
            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/Picking/UpdatePickingOrder", new
            {
                IsSerial = true,
                OrderId = pickingId,
                Warehouse = new { Code = wh, WarehouseId = warehouseId },
                ItemSerialList = new[] { new { ItemSerialId = serialId, SerialNo = serial } }
            });

            // The response text is the failure message, so a refused call shows the server's own
            // reason in the test output.
            Assert.True((bool)picked["success"], picked.ToString());
            // These four counts follow the pick up the document chain: the serial row, its picking
            // serial with PickedBy 1, the picking header with its detail at PickedQty 1, then the
            // sales order header with its line at PickedQty 1.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND BinId = @staging", new { serialId, staging }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE ItemSerialId = @serialId AND IsPicked = 1 AND PickedBy = 1", new { serialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsPicked = 1 AND d.PickedQty = 1", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsPicked = 1 AND d.PickedQty = 1", new { orderId }));
        }
        /// <summary>
        /// The serial is inserted already picked in an ordinary bin, and its picking order is also
        /// created picked. Unpicking must then clear IsPicked and put the serial in the bin created
        /// with issuance: true.
        /// </summary>
        [Fact]
        public async Task V2_unpick_puts_the_serial_in_the_staging_bin_its_stock_transaction_names()
        {
            Grant("Picking", "Read");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            long staging = Bin(Unique("STG"), warehouseId, issuance: true);
            var sku = Sku(Unique("SKU"));
            // Inserted directly rather than through Serial so the row can start with IsPicked = 1
            // and an EncodedEPC equal to its serial number.
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("BIN"), warehouseId), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
            long pickingId = PickingFor(warehouseId, sku, serialId, picked: true).Picking;
            HttpClient client = await LoginAsync();

            // Same body shape as the v2 pick, with no IsSerial flag; OrderId again carries the
            // picking id.
            JObject unpicked = await CallAsync(client, HttpMethod.Put, "/api/v2/Picking/UpdatePickingSerial", new
            {
                OrderId = pickingId,
                Warehouse = new { Code = wh, WarehouseId = warehouseId },
                ItemSerialList = new[] { new { ItemSerialId = serialId, SerialNo = serial } }
            });

            Assert.True((bool)unpicked["success"], unpicked.ToString());
            // Passes only if the serial is both unpicked and now in the staging bin; a serial left
            // in its old bin counts 0.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsPicked = 0 AND BinId = @staging", new { serialId, staging }));
        }
        /// <summary>
        /// One order line of 3 units, fully reserved, a picking line for those 3, and one serial
        /// record holding a quantity of 3. The company's EnableCarton parameter is then switched
        /// on, and under it the non-serial pick is expected to produce a delivery order line.
        /// </summary>
        [Fact]
        public async Task Carton_picking_with_delivery_order_puts_the_scanned_quantity_on_the_delivery_order_line()
        {
            Grant("Picking", "Read");
            long warehouseId = Warehouse(Unique("WH"));
            // A staging bin is created for the warehouse, but its id is not needed by any
            // assertion.
            Bin(Unique("STG"), warehouseId, issuance: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("BIN"), warehouseId), Qty = 3, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            long orderId = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, CreatedBy = 1 });
            long orderDetail = Insert("a_order_detail", new { OrderId = orderId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 3, ReservedQty = 3, IsActive = 1, CreatedBy = 1 });
            long pickingId = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = orderId, RefNo = Unique("PK"), IsActive = 1, CreatedBy = 1 });
            long pickingDetail = Insert("a_picking_detail", new { PickingId = pickingId, OrderDetailId = orderDetail, Qty = 3, IsActive = 1, CreatedBy = 1 });
            // The parameter row belongs to the shared company. The finally block deletes it by id,
            // so it is removed even when an assertion throws and later tests in the collection do
            // not run with it switched on.
            long parameter = Insert("a_system_parameter", new { CompanyId, Name = "EnableCarton", Type = 1, BitValue = 1 });
            try
            {
                HttpClient client = await LoginAsync();

                // IsSerial is false, and a single entry carries the picking detail id with Qty 3,
                // so the whole carton quantity is scanned at once rather than serial by serial.
                JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/Picking/UpdatePickingOrder", new
                {
                    IsSerial = false,
                    OrderId = pickingId,
                    Warehouse = new { WarehouseId = warehouseId },
                    ItemSerialList = new[] { new { ItemSerialId = serialId, DetailId = pickingDetail, Qty = 3 } }
                });

                Assert.True((bool)picked["success"], picked.ToString());
                // Exactly one delivery order line must exist for this order with this item and the
                // full scanned quantity of 3.
                Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_delivery_order o JOIN a_delivery_order_detail d ON d.DeliveryOrderId = o.DeliveryOrderId
                    WHERE o.OrderId = @orderId AND d.ItemMasterId = @item AND d.Qty = 3", new { orderId, item = sku.Item }));
            }
            finally
            {
                // Scalar is used only to run the DELETE; its result is ignored.
                Scalar("DELETE FROM a_system_parameter WHERE SystemParameterId = @parameter", new { parameter });
            }
        }
        /// <summary>
        /// The serial is already picked and sits in a bin created with issuance: true.
        /// DeliveryOrderFor ties it to a delivery order numbered doNo through its picking serial,
        /// so issuing by serial number and order number has a full chain to update.
        /// </summary>
        [Fact]
        public async Task Issuing_a_picked_serial_on_its_delivery_order_issues_the_serial_picking_order_and_delivery_order()
        {
            Grant("issuance", "Update");
            string wh = Unique("WH"), serial = Unique("SN"), doNo = Unique("DO");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("STG"), warehouseId, issuance: true), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
            var (orderId, pickingId, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
            // Only the delivery order id is kept from the tuple; the serial is addressed in the
            // body by number, not by delivery order serial id.
            long deliveryOrderId = DeliveryOrderFor(doNo, orderId, sku, serialId, pickingSerialId).DeliveryOrder;
            HttpClient client = await LoginAsync();

            JObject issued = await CallAsync(client, HttpMethod.Put, "/api/v1/Issuance/UpdateDeliveryOrderBySerials", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial, OrderNo = doNo, OrderId = deliveryOrderId, PickingId = pickingId } }
            });

            // Only an explicit false fails this check. A response with no success field casts to
            // null, which is not equal to false, so in that case the outcome rests on the row
            // counts below.
            Assert.NotEqual(false, (bool?)issued["success"]);
            // Issuance is checked on every level in turn: the serial, its picking serial with
            // IssuedBy 1, the picking header and detail at IssuedQty 1, the order header and line,
            // and the delivery order header.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsIssued = 1", new { serialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsIssued = 1 AND IssuedBy = 1", new { pickingSerialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsIssued = 1 AND d.IssuedQty = 1", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsIssued = 1 AND d.IssuedQty = 1", new { orderId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryOrderId = @deliveryOrderId AND IsIssued = 1 AND IssuedBy = 1", new { deliveryOrderId }));
        }
        /// <summary>
        /// The same picked serial is packed twice. The first try mixes it with an unknown serial
        /// and must be refused with nothing packed. The second sends it alone and must create one
        /// numbered package.
        /// </summary>
        [Fact]
        public async Task Packing_picked_serials_makes_a_numbered_package_holding_them()
        {
            Grant("Standard", "Change");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("STG"), warehouseId, issuance: true), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
            long pickingSerialId = PickingFor(warehouseId, sku, serialId, picked: true).PickingSerial;
            HttpClient client = await LoginAsync();

            // The second serial number is generated but never inserted, so it cannot match any
            // row.
            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v1/Packing/CreatePacking", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = serial }, new { SerialNo = Unique("SN") } } });
            Assert.False((bool)refused["success"]);
            // The known serial's picking serial row must still be unpacked, so the refusal applied
            // to the whole list rather than packing the serials it found.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsPacked = 1", new { pickingSerialId }));

            JObject packed = await CallAsync(client, HttpMethod.Post, "/api/v1/Packing/CreatePacking", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial } }
            });

            Assert.True((bool)packed["success"], packed.ToString());
            // The new package is found through the picking serial. The (long) cast unboxes the
            // value, so the column must come back as a 64-bit integer or the cast throws before
            // any assertion runs.
            long packingId = (long)Scalar("SELECT PackingId FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsPacked = 1", new { pickingSerialId });
            // Expected package number is PACK# followed by the id left-padded with zeros to seven
            // characters; for example, id 42 gives PACK#0000042. PadLeft never shortens, so an id
            // of eight or more digits appears in full.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_packing p JOIN a_packing_serial s ON s.PackingId = p.PackingId WHERE p.PackingId = @packingId AND p.TotalPackages = 1 AND p.PackingSerial = @no AND s.PickingSerialId = @pickingSerialId",
                new { packingId, pickingSerialId, no = "PACK#" + packingId.ToString().PadLeft(7, '0') }));
        }
        /// <summary>
        /// Same mixed list as the refused v1 packing, sent to the v2 route. This test also checks
        /// the packing table as a whole.
        /// </summary>
        [Fact]
        public async Task V2_packing_with_a_serial_not_found_packs_nothing()
        {
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("STG"), warehouseId, issuance: true), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
            long pickingSerialId = PickingFor(warehouseId, sku, serialId, picked: true).PickingSerial;
            // Counts every packing row before the call. An equal count afterwards shows no package
            // header was created at all, not only none linked to this serial.
            long packings = Count("SELECT COUNT(*) FROM a_packing");
            HttpClient client = await LoginAsync();

            JObject packed = await CallAsync(client, HttpMethod.Post, "/api/v2/Packing/CreatePacking", new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = serial }, new { SerialNo = Unique("SN") } } });

            Assert.False((bool)packed["success"], packed.ToString());
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsPacked = 1", new { pickingSerialId }));
            Assert.Equal(packings, Count("SELECT COUNT(*) FROM a_packing"));
        }
        /// <summary>
        /// The warehouse, customer and item are created first, then referred to in the body only by
        /// code: WarehouseCode, Customer, ItemMasterCode, with unit code PCS.
        /// </summary>
        [Fact]
        public async Task Integration_sales_order_becomes_a_reserved_order_with_its_picking_order()
        {
            Grant("DeliveryOrder", "Create");
            string wh = Unique("WH"), customer = Unique("C"), sku = Unique("SKU"), orderNo = Unique("SO");
            long warehouseId = Warehouse(wh);
            // The customer belongs to the caller's CompanyId; its id is kept to match the order's
            // CustomerId.
            long customerId = Insert("a_customer", new { CompanyId, CustomerGroupId = 1, Code = customer, Description = customer, IsActive = 1, CreatedBy = 1 });
            // The returned ids are not needed, because the request names the item by its code.
            Sku(sku);
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/CreateDeliveryOrderDocIntg", new
            {
                OrderNo = orderNo, WarehouseCode = wh, Customer = customer, DocType = "DO",
                OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 3 } }
            });

            Assert.True((bool)created["success"], created.ToString());
            // Gives one row only if all of these hold: the order was created reserved for this
            // warehouse and customer, its line has Qty and ReservedQty 3, and a picking order in
            // the same warehouse has a detail linked to that same order line with Qty 3.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId
                JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_picking_detail pd ON pd.PickingId = p.PickingId AND pd.OrderDetailId = d.OrderDetailId
                WHERE o.RefNo = @orderNo AND o.WarehouseId = @warehouseId AND o.CustomerId = @customerId AND o.IsReserved = 1 AND d.Qty = 3 AND d.ReservedQty = 3 AND pd.Qty = 3 AND p.WarehouseId = @warehouseId",
                new { orderNo, warehouseId, customerId }));
        }
        /// <summary>
        /// The batch holds two orders. The first names a warehouse code that was generated but
        /// never created; the second names a real warehouse.
        /// </summary>
        [Fact]
        public async Task Integration_sales_order_batch_reports_the_order_it_skipped_though_a_later_one_is_created()
        {
            Grant("DeliveryOrder", "Create");
            // missing is never passed to Warehouse, so no warehouse row carries that code.
            string wh = Unique("WH"), missing = Unique("WH"), customer = Unique("C"), sku = Unique("SKU"), orderNo = Unique("SO");
            long warehouseId = Warehouse(wh);
            Insert("a_customer", new { CompanyId, CustomerGroupId = 1, Code = customer, Description = customer, IsActive = 1, CreatedBy = 1 });
            Sku(sku);
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/CreateMultiDeliveryOrderDoc", new
            {
                Orders = new[]
                {
                    new { OrderNo = Unique("SO"), WarehouseCode = missing, Customer = customer, DocType = "DO", OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 1 } } },
                    new { OrderNo = orderNo, WarehouseCode = wh, Customer = customer, DocType = "DO", OrderDetails = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 2 } } }
                }
            });

            // The batch as a whole reports failure, and its message names the first order's
            // warehouse. Even so, the count below expects the second order and its line of 2 to
            // have been written, so the batch is not all-or-nothing.
            Assert.False((bool)created["success"], created.ToString());
            Assert.Equal("Warehouse: " + missing + " not found", (string)created["message"]);
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.RefNo = @orderNo AND o.WarehouseId = @warehouseId AND d.Qty = 2", new { orderNo, warehouseId }));
        }
        /// <summary>
        /// OtherCompany supplies a company with its own warehouse and item. The test reads their
        /// codes and seeds that company's customer, an order and an issued delivery order, then
        /// sends five integration calls that all name that warehouse.
        /// </summary>
        [Fact]
        public async Task Integration_sales_orders_take_no_warehouse_of_another_company_and_write_nothing_there()
        {
            Grant("DeliveryOrder", "Create");
            Grant("StockMovement", "MobileView");
            var other = OtherCompany();
            // The warehouse code is read back from the row, so the calls use exactly the code the
            // other company's warehouse carries.
            string theirWh = (string)Scalar("SELECT Code FROM a_warehouse WHERE WarehouseId = @w", new { w = other.Warehouse });
            string customer = Unique("C"), sku = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @i", new { i = other.Sku.Item }), single = Unique("SO"), multi = Unique("SO"), theirRef = Unique("SO"), theirDo = Unique("DO");
            Insert("a_customer", new { CompanyId = other.Company, CustomerGroupId = 1, Code = customer, Description = customer, IsActive = 1, CreatedBy = 1 });
            // The other company's order has no Remark set, so a null Remark afterwards shows the
            // header update did not land.
            long theirOrder = Insert("a_order", new { CompanyId = other.Company, WarehouseId = other.Warehouse, RefNo = theirRef, DocType = "DO", IsActive = 1, CreatedBy = 1 });
            // The delivery order is issued but is given no IsPosted value, so the posting call is
            // the only thing in this test that could set it.
            Insert("a_delivery_order", new { OrderId = theirOrder, DeliveryRefNo = theirDo, IsActive = 1, IsIssued = 1, CreatedBy = 1 });
            var line = new[] { new { ItemMasterCode = sku, ItemUomCode = "PCS", OrderQty = 1 } };
            HttpClient client = await LoginAsync();

            // Each call is awaited in turn inside the array initializer, so the five requests run
            // one after another in the listed order.
            JObject[] answers =
            {
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/CreateDeliveryOrderDocIntg", new { OrderNo = single, WarehouseCode = theirWh, Customer = customer, DocType = "DO", OrderDetails = line }),
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/CreateMultiDeliveryOrderDoc", new { Orders = new[] { new { OrderNo = multi, WarehouseCode = theirWh, Customer = customer, DocType = "DO", OrderDetails = line } } }),
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/UpdateDeliveryOrderDocIntg", new { OrderNo = theirRef, WarehouseCode = theirWh, DocType = "DO", UpdateType = "OrderHeader", Remark = "ours" }),
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/UpdateDeliveryOrderPosting", new { OrderNo = theirDo, WarehouseCode = theirWh, DocType = "DO", UpdateType = "Posting", IsPosted = true }),
                await CallAsync(client, HttpMethod.Get, "/api/v1/integration/IssuanceIntegration/GetAllDeliveryOrdersIntg?warehouseCode=" + theirWh)
            };

            // Every call, including the read-only GET, must answer as if the warehouse did not
            // exist for this caller.
            Assert.All(answers, a => Assert.Equal("Warehouse: " + theirWh + " not found", (string)a["message"]));
            // Neither create call may have written an order under the refs it sent.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_order WHERE RefNo IN (@single, @multi)", new { single, multi }));
            // The update calls asked for Remark "ours" and IsPosted true. The other company's
            // order must still have a null Remark, and its delivery order must still read 0 for
            // IsPosted.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_delivery_order d ON d.OrderId = o.OrderId WHERE o.OrderId = @theirOrder AND o.Remark IS NULL AND d.IsPosted = 0", new { theirOrder }));
        }
        /// <summary>
        /// The other company is given orders with the same refs this test is about to create, and
        /// the caller gets an item with the same code as the other company's item. A lookup by
        /// number or code that ignored the company would therefore land on the other company's
        /// rows.
        /// </summary>
        [Fact]
        public async Task Integration_sales_orders_make_and_change_the_callers_order_and_item_though_another_company_uses_the_same_numbers_and_code()
        {
            Grant("DeliveryOrder", "Create");
            string wh = Unique("WH"), customer = Unique("C"), single = Unique("SO"), multi = Unique("SO"), ours = Unique("SO");
            long warehouseId = Warehouse(wh);
            long customerId = Insert("a_customer", new { CompanyId, CustomerGroupId = 1, Code = customer, Description = customer, IsActive = 1, CreatedBy = 1 });
            var other = OtherCompany();
            string code = (string)Scalar("SELECT Code FROM a_item_master WHERE ItemMasterId = @i", new { i = other.Sku.Item });
            // The caller's own item, created under the code just read from the other company's
            // item.
            var sku = Sku(code);
            foreach (string refNo in new[] { single, multi })
                Insert("a_order", new { CompanyId = other.Company, WarehouseId = other.Warehouse, RefNo = refNo, DocType = "DO", IsActive = 1, CreatedBy = 1 });
            // The caller's own order under ref ours has no lines. The update call sends an
            // OrderDetails line for it.
            Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = ours, DocType = "DO", IsActive = 1, CreatedBy = 1 });
            var line = new[] { new { ItemMasterCode = code, ItemUomCode = "PCS", OrderQty = 2 } };
            HttpClient client = await LoginAsync();

            JObject[] answers =
            {
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/CreateDeliveryOrderDocIntg", new { OrderNo = single, WarehouseCode = wh, Customer = customer, DocType = "DO", OrderDetails = line }),
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/CreateMultiDeliveryOrderDoc", new { Orders = new[] { new { OrderNo = multi, WarehouseCode = wh, Customer = customer, DocType = "DO", OrderDetails = line } } }),
                await CallAsync(client, HttpMethod.Post, "/api/v1/integration/IssuanceIntegration/UpdateDeliveryOrderDocIntg", new { OrderNo = ours, WarehouseCode = wh, DocType = "DO", UpdateType = "OrderHeader", OrderDetails = line })
            };

            Assert.All(answers, a => Assert.True((bool)a["success"], a.ToString()));
            // Three rows are expected, one per ref, each with a line in the caller's company and
            // warehouse carrying the caller's item, unit and Qty 2. The order under ours had no
            // line before, so the update call must have added one.
            Assert.Equal(3L, Count(@"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId
                WHERE o.RefNo IN (@single, @multi, @ours) AND o.CompanyId = @CompanyId AND o.WarehouseId = @warehouseId AND d.ItemMasterId = @item AND d.ItemUomId = @uom AND d.Qty = 2",
                new { single, multi, ours, CompanyId, warehouseId, item = sku.Item, uom = sku.Uom }));
            // The LEFT JOIN keeps the other company's orders even when they have no lines. Any of
            // those orders that gained a customer or a detail row is counted, so 0 means no call
            // wrote into that company.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_order o LEFT JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.CompanyId = @company AND (o.CustomerId IS NOT NULL OR d.OrderDetailId IS NOT NULL)", new { company = other.Company }));
        }
        /// <summary>
        /// One reservation order with two lines for two different items, sent in one request.
        /// </summary>
        [Fact]
        public async Task Integration_reservation_of_two_lines_makes_the_order_and_its_picking_order_line_by_line()
        {
            Grant("PICKING", "INTEGRATION");
            string wh = Unique("WH"), customer = Unique("C"), first = Unique("SKU"), second = Unique("SKU"), refNo = Unique("RS");
            long warehouseId = Warehouse(wh);
            Insert("a_customer", new { CompanyId, CustomerGroupId = 1, Code = customer, Description = customer, IsActive = 1, CreatedBy = 1 });
            // Only the item ids are kept; the request names both items by code with unit PCS.
            long firstId = Sku(first).Item, secondId = Sku(second).Item;
            HttpClient client = await LoginAsync();

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Picking/CreateReservationOrders", new
            {
                ReservationOrders = new[]
                {
                    new
                    {
                        // DocType "reserve" and Entity "HQ" are sent as plain text in the body.
                        RefNo = refNo, DocType = "reserve", Entity = "HQ", Warehouse = wh, Customer = customer,
                        ReservationDetails = new[] { new { ItemMaster = first, ItemUOM = "PCS", Quantity = 2 }, new { ItemMaster = second, ItemUOM = "PCS", Quantity = 1 } }
                    }
                }
            });

            // Single throws unless responseDetail holds exactly one entry, which matches the one
            // reservation order sent.
            Assert.True((bool)created["responseDetail"].Single()["success"], created.ToString());
            // One parameterised query serves both lines. It matches an order line by line number,
            // item and quantity only when a picking line linked to that same order line carries
            // the same quantity.
            const string line = @"SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId
                JOIN a_picking p ON p.OrderId = o.OrderId JOIN a_picking_detail pd ON pd.PickingId = p.PickingId AND pd.OrderDetailId = d.OrderDetailId
                WHERE o.RefNo = @refNo AND o.WarehouseId = @warehouseId AND d.LineNo = @lineNo AND d.ItemMasterId = @item AND d.Qty = @qty AND pd.Qty = @qty";
            Assert.Equal(1L, Count(line, new { refNo, warehouseId, lineNo = 1, item = firstId, qty = 2 }));
            Assert.Equal(1L, Count(line, new { refNo, warehouseId, lineNo = 2, item = secondId, qty = 1 }));
        }
        /// <summary>
        /// A bin created with picking: true is added to the warehouse. The serial itself sits in an
        /// ordinary bin, and its picking order starts unpicked. The same body is posted twice.
        /// </summary>
        [Fact]
        public async Task Handheld_picking_of_a_reserved_serial_completes_the_picking_and_refuses_a_second_post()
        {
            string serial = Unique("SN");
            long warehouseId = Warehouse(Unique("WH"));
            Bin(Unique("PST"), warehouseId, picking: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, Bin(Unique("BIN"), warehouseId));
            var (orderId, pickingId, pickingDetailId, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: false);
            HttpClient client = await LoginAsync();
            // OrderSerialId carries the picking serial id. IsScan, IsReserved and BaseQty 1
            // describe the single scanned serial on the one picking detail.
            var posting = new
            {
                WarehouseId = warehouseId,
                PickingId = pickingId,
                Details = new[] { new { DetailId = pickingDetailId, OrderSerialList = new[] { new { ItemSerialId = serialId, OrderSerialId = pickingSerialId, IsScan = true, IsReserved = true, BaseQty = 1 } } } }
            };

            JObject picked = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Picking/UpdatePicking", posting);
            Assert.True((bool)picked["success"], picked.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking_serial WHERE PickingSerialId = @pickingSerialId AND IsPicked = 1 AND PickedBy = 1", new { pickingSerialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsPicked = 1 AND d.PickedQty = 1", new { pickingId }));
            // The order header must also be marked picked once its only picking line is complete.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order WHERE OrderId = @orderId AND IsPicked = 1", new { orderId }));

            // Replaying the identical body after the picking is complete must be refused.
            JObject again = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Picking/UpdatePicking", posting);
            Assert.False((bool)again["success"]);
        }
        /// <summary>A picked serial in a picking staging bin, on its order, picking order and delivery order.</summary>
        private static (string Serial, long WarehouseId, long SerialId, long OrderId, long PickingId, long DeliveryOrderId, long DeliveryOrderSerialId) PickedSerialOnDeliveryOrder()
        {
            // The callers deconstruct the returned tuple by position, so its element order
            // matters. The truck loading test takes the third element as the pallet's child
            // serial. Unlike the earlier issuance tests, the serial here sits in a bin created
            // with picking: true.
            string serial = Unique("SN");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("STG"), warehouseId, picking: true), Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
            var (orderId, pickingId, _, pickingSerialId) = PickingFor(warehouseId, sku, serialId, picked: true);
            // The second tuple element is the delivery order serial row, which the handheld and
            // bulk issuance bodies use to address the serial.
            var (deliveryOrderId, deliveryOrderSerialId) = DeliveryOrderFor(Unique("DO"), orderId, sku, serialId, pickingSerialId);
            return (serial, warehouseId, serialId, orderId, pickingId, deliveryOrderId, deliveryOrderSerialId);
        }

        [Fact]
        public async Task Handheld_issuance_issues_the_scanned_serial_its_picking_order_and_delivery_order()
        {
            // The serial number is not needed here; the handheld body addresses the serial by ids
            // only.
            var (serial, warehouseId, serialId, orderId, pickingId, deliveryOrderId, deliveryOrderSerialId) = PickedSerialOnDeliveryOrder();
            HttpClient client = await LoginAsync();

            // IssuanceId carries the delivery order id, and OrderSerialId carries the delivery
            // order serial id from the helper.
            JObject issued = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Issuance/UpdateIssuance", new
            {
                WarehouseId = warehouseId,
                IssuanceId = deliveryOrderId,
                Details = new[] { new { OrderSerialList = new[] { new { ItemSerialId = serialId, OrderSerialId = deliveryOrderSerialId, IsScan = true } } } }
            });

            Assert.True((bool)issued["success"], issued.ToString());
            // Joining on ItemSerialId checks, in one count, that the serial row and its picking
            // serial are both issued.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_picking_serial p ON p.ItemSerialId = s.ItemSerialId WHERE s.ItemSerialId = @serialId AND s.IsIssued = 1 AND p.IsIssued = 1", new { serialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsIssued = 1 AND d.IssuedQty = 1", new { pickingId }));
            // The order and its delivery order must both be issued, and the delivery order must be
            // the one from the helper.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_delivery_order d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsIssued = 1 AND d.DeliveryOrderId = @deliveryOrderId AND d.IsIssued = 1", new { orderId, deliveryOrderId }));
        }
        [Fact]
        public async Task Bulk_issuance_by_delivery_order_serial_issues_the_serial_its_picking_order_and_delivery_order()
        {
            var (serial, warehouseId, serialId, orderId, pickingId, deliveryOrderId, deliveryOrderSerialId) = PickedSerialOnDeliveryOrder();
            HttpClient client = await LoginAsync();

            // The body gives only the delivery order serial id and the serial number, with no
            // warehouse.
            JObject issued = await CallAsync(client, HttpMethod.Put, "/api/v2/Issuance/UpdateDeliveryOrderBySerials", new
            {
                ItemSerialList = new[] { new { DeliveryOrderSerialId = deliveryOrderSerialId, SerialNo = serial } }
            });

            Assert.True((bool)issued["success"], issued.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial s JOIN a_picking_serial p ON p.ItemSerialId = s.ItemSerialId WHERE s.ItemSerialId = @serialId AND s.IsIssued = 1 AND p.IsIssued = 1 AND p.IssuedBy = 1", new { serialId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking WHERE PickingId = @pickingId AND IsIssued = 1", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_delivery_order d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsIssued = 1 AND d.DeliveryOrderId = @deliveryOrderId AND d.IsIssued = 1", new { orderId, deliveryOrderId }));
        }
        /// <summary>
        /// The serial is inserted in its sold state: not received, picked and issued, in a bin
        /// created with issuance: true. The bin created with receiving: true is where the return
        /// must place it.
        /// </summary>
        [Fact]
        public async Task Sales_return_brings_a_sold_serial_back_into_stock_at_the_receiving_bin()
        {
            Grant("MarkSold", "Sales");
            string wh = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh);
            long receivingBin = Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = serial, EncodedEPC = serial, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("ISS"), warehouseId, issuance: true), Qty = 1, IsActive = 1, IsReceived = 0, IsPicked = 1, IsIssued = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            JObject returned = await CallAsync(client, HttpMethod.Put, "/api/v2/MarkSold/UpdateSalesReturnBySerials", new
            {
                Warehouse = new { Code = wh },
                ItemSerialList = new[] { new { SerialNo = serial } }
            });

            Assert.True((bool)returned["success"], returned.ToString());
            // The return must reverse all three flags, setting received to 1 and picked and issued
            // to 0, and move the serial into the receiving bin, all on the one row.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReceived = 1 AND IsPicked = 0 AND IsIssued = 0 AND BinId = @receivingBin", new { serialId, receivingBin }));
            // An item transaction of type 'Sales Return' must exist for this item in this
            // warehouse.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran WHERE TranType = 'Sales Return' AND ItemMasterId = @item AND TransactionWarehouseId = @warehouseId", new { item = sku.Item, warehouseId }));
        }
        /// <summary>
        /// Each route gets one serial in the state it acts on, followed by an unknown serial. Mark
        /// sold gets an in-stock serial, and sales return gets a serial already sold. Both calls
        /// must be refused without moving the first serial.
        /// </summary>
        [Fact]
        public async Task V2_mark_sold_and_sales_return_with_a_later_serial_not_found_move_no_serial()
        {
            Grant("MarkSold", "Sales");
            string wh = Unique("WH"), inStock = Unique("SN"), sold = Unique("SN");
            long warehouseId = Warehouse(wh);
            long stockBin = Bin(Unique("BIN"), warehouseId), issuanceBin = Bin(Unique("ISS"), warehouseId, issuance: true);
            // A receiving bin exists, so the sales return refusal cannot come from the warehouse
            // having nowhere to put a returned serial.
            Bin(Unique("RCV"), warehouseId, receiving: true);
            var sku = Sku(Unique("SKU"));
            long inStockId = Serial(inStock, sku, stockBin);
            long soldId = Insert("a_item_serial", new { Serial = sold, EncodedEPC = sold, ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = issuanceBin, Qty = 1, IsActive = 1, IsReceived = 0, IsPicked = 1, IsIssued = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Pairs each route with the serial suited to it; each request adds a freshly generated
            // unknown serial after it.
            foreach (var (route, serial) in new[] { ("UpdateMarkSoldBySerials", inStock), ("UpdateSalesReturnBySerials", sold) })
            {
                JObject refused = await CallAsync(client, HttpMethod.Put, "/api/v2/MarkSold/" + route, new { Warehouse = new { Code = wh }, ItemSerialList = new[] { new { SerialNo = serial }, new { SerialNo = Unique("SN") } } });
                Assert.False((bool)refused["success"], refused.ToString());
            }

            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @inStockId AND IsIssued = 0 AND BinId = @stockBin", new { inStockId, stockBin }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @soldId AND IsIssued = 1 AND BinId = @issuanceBin", new { soldId, issuanceBin }));
            // No item transaction of any type exists for the item, so neither refused call wrote a
            // movement.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_tran WHERE ItemMasterId = @item", new { item = sku.Item }));
        }
        /// <summary>
        /// The serial sits in its stock bin with a bin summary count of 1. Both the named warehouse
        /// and a second warehouse have issuance bins.
        /// </summary>
        [Fact]
        public async Task Integration_mark_sold_takes_the_serial_off_its_own_bin_and_only_in_the_named_warehouse()
        {
            Grant("Integration", "Write");
            string wh = Unique("WH"), other = Unique("WH"), serial = Unique("SN");
            long warehouseId = Warehouse(wh), stockBin = Bin(Unique("BIN"), warehouseId);
            Bin(Unique("ISS"), warehouseId, issuance: true);
            // The other warehouse gets an issuance bin too. A refusal there must then come from
            // the serial not being in that warehouse, not from a missing issuance bin.
            Bin(Unique("ISS"), Warehouse(other), issuance: true);
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(serial, sku, stockBin);
            // Starting tally of 1 for this item in the stock bin; the sale must bring it to 0.
            Insert("a_bin_summary", new { BinId = stockBin, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Count = 1, IsActive = 1 });
            // The entity code is read from the row with EntityId 1 and sent as EntityCode.
            string entity = (string)Scalar("SELECT Code FROM a_entity WHERE EntityId = 1");
            HttpClient client = await LoginAsync();

            // Listing carries a warehouse code, an entity code and plain serial strings. Here it
            // names the other warehouse.
            JObject elsewhere = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/MarkSold/UpdateMarkSoldBySerials", new { Listing = new[] { new { WarehouseCode = other, EntityCode = entity, Serials = new[] { serial } } } });
            Assert.False((bool)elsewhere["responseDetail"][0]["success"], elsewhere.ToString());
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsIssued = 0 AND BinId = @stockBin", new { serialId, stockBin }));

            JObject sold = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/MarkSold/UpdateMarkSoldBySerials", new { Listing = new[] { new { WarehouseCode = wh, EntityCode = entity, Serials = new[] { serial } } } });
            Assert.True((bool)sold["responseDetail"][0]["success"], sold.ToString());
            // The stock bin's summary Count must drop from 1 to 0. Assert.Equal compares 0m with
            // the boxed query result as objects, so this also needs the column to come back as a
            // decimal.
            Assert.Equal(0m, Scalar("SELECT Count FROM a_bin_summary WHERE BinId = @stockBin AND ItemMasterId = @item", new { stockBin, item = sku.Item }));
        }
        /// <summary>
        /// The same delivery number is used twice: first with an unknown serial, which is refused,
        /// then alone, which must succeed.
        /// </summary>
        [Fact]
        public async Task Integration_delivery_order_refused_for_an_unknown_serial_leaves_its_number_free()
        {
            Grant("Issuance", "Create");
            string serial = Unique("SN"), deliveryNo = Unique("DO");
            var sku = Sku(Unique("SKU"));
            // The bin is created without a warehouse argument. The picking below uses the base
            // class WarehouseId.
            long serialId = Serial(serial, sku, Bin(Unique("BIN")));
            // The serial is set reserved and picked directly before PickingFor builds its picked
            // picking order.
            Scalar("UPDATE a_item_serial SET IsReserved = 1, IsPicked = 1 WHERE ItemSerialId = @serialId", new { serialId });
            var picking = PickingFor(WarehouseId, sku, serialId, picked: true);
            // The order and picking refs are read back as objects and passed on untyped into the
            // request body.
            object orderNo = Scalar("SELECT RefNo FROM a_order WHERE OrderId = @Order", new { picking.Order }), pickingNo = Scalar("SELECT RefNo FROM a_picking WHERE PickingId = @Picking", new { picking.Picking });
            // Each serial string becomes its own IssuanceSerials entry of the form { Serials = s
            // }. Every body shares deliveryNo, orderNo and pickingNo.
            object Body(params string[] serials) => new { IssuanceOrders = new[] { new { DeliveryRefNo = deliveryNo, ReservationRefNo = orderNo, IssuanceDetails = new[] { new { PickingRefNo = pickingNo, IssuanceSerials = serials.Select(s => new { Serials = s }) } } } } };
            HttpClient client = await LoginAsync();

            JObject refused = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Issuance/CreateDeliveryOrders", Body(serial, Unique("SN")));
            Assert.False((bool)refused["responseDetail"][0]["success"], refused.ToString());
            // No delivery order header may carry the number after the refusal, so the number is
            // still free for the retry.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryRefNo = @deliveryNo", new { deliveryNo }));

            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Issuance/CreateDeliveryOrders", Body(serial));
            Assert.True((bool)created["responseDetail"][0]["success"], created.ToString());
            // The retry must create the delivery order with one line of quantity 1 under the same
            // number.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order d JOIN a_delivery_order_detail t ON t.DeliveryOrderId = d.DeliveryOrderId WHERE d.DeliveryRefNo = @deliveryNo AND t.Qty = 1", new { deliveryNo }));
        }
        /// <summary>
        /// The order line starts with Qty 2 and no ReservedQty, and the order is not flagged
        /// reserved. Creating a picking order for it must set both.
        /// </summary>
        [Fact]
        public async Task Integration_picking_order_sent_without_remarks_reserves_its_order_line()
        {
            Grant("PICKING", "INTEGRATION");
            string code = Unique("SKU"), orderNo = Unique("SO"), pickingNo = Unique("PK");
            var sku = Sku(code);
            // The order uses the base class WarehouseId and DocType "reserve", and it is found by
            // the integration call through its RefNo.
            long orderId = Insert("a_order", new { CompanyId, WarehouseId, RefNo = orderNo, DocType = "reserve", IsActive = 1, CreatedBy = 1 });
            Insert("a_order_detail", new { OrderId = orderId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, IsActive = 1, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // The body has no remarks field; each picking line names the item by code with unit
            // PCS.
            JObject created = await CallAsync(client, HttpMethod.Post, "/api/v1/Integration/Picking/CreatePickingOrders", new
            {
                PickingOrders = new[] { new { ReservationOrderRefNo = orderNo, PickingOrderRefNo = pickingNo, PickingDetails = new[] { new { ItemMaster = code, ItemUOM = "PCS", Quantity = 2 } } } }
            });

            Assert.True((bool)created["responseDetail"].Single()["success"], created.ToString());
            // Walks from the picking order by its ref, through its detail, to the order line and
            // order header. It requires picking Qty 2, ReservedQty 2 on the line, and the order
            // flagged reserved.
            Assert.Equal(1L, Count(@"SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId JOIN a_order_detail od ON od.OrderDetailId = d.OrderDetailId
                JOIN a_order o ON o.OrderId = od.OrderId WHERE p.RefNo = @pickingNo AND o.OrderId = @orderId AND d.Qty = 2 AND od.ReservedQty = 2 AND o.IsReserved = 1", new { pickingNo, orderId }));
        }
        /// <summary>
        /// The serial is reserved and picked in a bin created with picking: true, with a picked
        /// picking order. Cancelling must clear the serial's flags and the order line's quantities.
        /// </summary>
        [Fact]
        public async Task Integration_cancel_of_a_picked_picking_order_releases_its_order_line()
        {
            Grant("PICKING", "INTEGRATION");
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = Bin(Unique("STG"), warehouseId, picking: true), Qty = 1, IsActive = 1, IsReceived = 1, IsReserved = 1, IsPicked = 1, CreatedBy = 1 });
            var (orderId, pickingId, _, _) = PickingFor(warehouseId, sku, serialId, picked: true);
            HttpClient client = await LoginAsync();

            // The picking order is cancelled by its RefNo, read back from the row PickingFor
            // created.
            JObject cancelled = await CallAsync(client, HttpMethod.Put, "/api/v1/Integration/Picking/CancelPickingOrders", new
            {
                CancelPickingOrders = new[] { new { RefNo = (string)Scalar("SELECT RefNo FROM a_picking WHERE PickingId = @pickingId", new { pickingId }) } }
            });

            Assert.True((bool)cancelled["responseDetail"].Single()["success"], cancelled.ToString());
            // The serial must be neither reserved nor picked after the cancel.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsReserved = 0 AND IsPicked = 0", new { serialId }));
            // The order line's PickedQty and ReservedQty must both be 0, and the order header must
            // be flagged neither reserved nor picked.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND d.PickedQty = 0 AND d.ReservedQty = 0 AND o.IsReserved = 0 AND o.IsPicked = 0", new { orderId }));
        }
        /// <summary>
        /// After the helper's picked line is in place, a second picked serial from another picking
        /// bin is attached to the same picking detail, and PickedQty is forced to 2.
        /// </summary>
        [Fact]
        public async Task Handheld_unpick_details_of_an_over_picked_line_succeed_with_the_extra_quantity()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long serialId = Serial(Unique("SN"), sku, Bin(Unique("STG"), warehouseId, picking: true));
            var (_, pickingId, pickingDetailId, _) = PickingFor(warehouseId, sku, serialId, picked: true);
            // The second serial goes into its own picking-flagged bin, and its picking serial row
            // is added to the existing picking detail.
            Insert("a_picking_serial", new { PickingDetailId = pickingDetailId, ItemSerialId = Serial(Unique("SN"), sku, Bin(Unique("STG"), warehouseId, picking: true)), Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            Scalar("UPDATE a_picking_detail SET PickedQty = 2 WHERE PickingDetailId = @pickingDetailId", new { pickingDetailId });
            HttpClient client = await LoginAsync();

            JObject details = await CallAsync(client, HttpMethod.Get, "/api/v2/hht/Picking/GetUnpickDetails?OrderId=" + pickingId);

            Assert.True((bool)details["success"], details.ToString());
            // The response must list exactly one detail, and that detail's pendingQty must be 1;
            // Single throws on any other number of details.
            Assert.Equal(1m, (decimal)details["details"].Single()["pendingQty"]);
        }
        /// <summary>
        /// One serial record holds 3 units in a bin of a bin type coded ECOMM. Two order lines of
        /// the same item ask for 2 each. Either line alone fits (2 of 3), but together they need 4,
        /// which exceeds 3.
        /// </summary>
        [Fact]
        public async Task Ecomm_picking_refuses_two_lines_of_one_item_that_together_exceed_its_stock()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            // The bin, its ECOMM bin type and its zone are inserted directly rather than through
            // Bin, so the bin can carry that bin type.
            long binType = Insert("a_bin_type", new { Code = "ECOMM", Description = "ECOMM", IsActive = 1, CreatedBy = 1 });
            long zone = Insert("a_zone", new { WarehouseId = warehouseId, Code = Unique("EZ"), Description = "ECOMM", IsActive = 1, CreatedBy = 1 });
            long bin = Insert("a_bin", new { ZoneId = zone, BinTypeId = binType, Code = Unique("EB"), Description = "ECOMM", IsActive = 1, CreatedBy = 1, CompanyId });
            // Stock for the ecomm pick: one serial row with Qty 3 and ReservedFlag set.
            Insert("a_item_serial", new { Serial = Unique("SN"), EncodedEPC = Unique("EPC"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = bin, Qty = 3, ReservedFlag = 1, IsActive = 1, IsReceived = 1, CreatedBy = 1, EntityId = 1 });
            long order = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, CreatedBy = 1 });
            long picking = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = order, RefNo = Unique("PK"), IsActive = 1, CreatedBy = 1 });
            // Builds two order lines (numbered 1 and 2) of Qty 2, each with a picking detail of
            // Qty 2. ToArray keeps the two picking detail ids in line order.
            long[] details = new[] { 1, 2 }.Select(line => Insert("a_picking_detail", new { PickingId = picking, Qty = 2, IsActive = 1, CreatedBy = 1,
                OrderDetailId = Insert("a_order_detail", new { OrderId = order, LineNo = line, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReservedQty = 2, IsActive = 1, CreatedBy = 1 }) })).ToArray();
            HttpClient client = await LoginAsync();

            JObject picked = await CallAsync(client, HttpMethod.Put, "/api/v2/aps/Picking/UpdateEcommPicking", new
            {
                PickingId = picking,
                WarehouseId = warehouseId,
                Details = details.Select(detail => new { DetailId = detail, ItemMasterId = sku.Item, ItemUomId = sku.Uom, ItemMasterCode = "SKU", ScannedQty = 2 })
            });

            Assert.False((bool)picked["success"], picked.ToString());
            // The message names the code sent in the request.
            Assert.Equal("SKU does not have enough qty for Ecomm", (string)picked["message"]);
            // No picking serial exists for any line of this picking. The first line, which would
            // fit alone, was not picked either.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_picking_serial ps JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId WHERE pd.PickingId = @picking", new { picking }));
        }
        /// <summary>
        /// Everything up to issuance is set as complete: the order, its line of 2 reserved and
        /// picked, the picking order and detail, and a delivery order line of 2. Two picked
        /// serials, each with a picking serial and a delivery order serial, are then issued one
        /// call at a time.
        /// </summary>
        [Fact]
        public async Task Issuing_an_order_line_serial_by_serial_adds_up_its_issued_quantity_and_completes_the_order()
        {
            long warehouseId = Warehouse(Unique("WH"));
            var sku = Sku(Unique("SKU"));
            long binId = Bin(Unique("STG"), warehouseId, picking: true);
            long orderId = Insert("a_order", new { CompanyId, WarehouseId = warehouseId, RefNo = Unique("SO"), IsActive = 1, IsReserved = 1, IsPicked = 1, CreatedBy = 1 });
            long orderDetailId = Insert("a_order_detail", new { OrderId = orderId, LineNo = 1, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2, ReservedQty = 2, PickedQty = 2, IsActive = 1, CreatedBy = 1 });
            long pickingId = Insert("a_picking", new { WarehouseId = warehouseId, OrderId = orderId, RefNo = Unique("PK"), IsActive = 1, IsPicked = 1, CreatedBy = 1 });
            long pickingDetailId = Insert("a_picking_detail", new { PickingId = pickingId, OrderDetailId = orderDetailId, Qty = 2, PickedQty = 2, IsActive = 1, CreatedBy = 1 });
            long deliveryOrderId = Insert("a_delivery_order", new { OrderId = orderId, DeliveryRefNo = Unique("DO"), IsActive = 1, CreatedBy = 1 });
            long deliveryDetailId = Insert("a_delivery_order_detail", new { DeliveryOrderId = deliveryOrderId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, Qty = 2 });
            // ToList runs the inserts at once, before login. It also means the foreach below reads
            // the stored ids rather than running the inserts again.
            var deliverySerialIds = Enumerable.Range(0, 2).Select(_ =>
            {
                long serialId = Insert("a_item_serial", new { Serial = Unique("SN"), ItemMasterId = sku.Item, ItemUomId = sku.Uom, BinId = binId, Qty = 1, IsActive = 1, IsReceived = 1, IsPicked = 1, CreatedBy = 1 });
                long pickingSerialId = Insert("a_picking_serial", new { PickingDetailId = pickingDetailId, ItemSerialId = serialId, Qty = 1, IsActive = 1, IsPicked = 1, CreatedBy = 1 });
                return Insert("a_delivery_order_serial", new { DeliveryOrderDetailId = deliveryDetailId, PickingSerialId = pickingSerialId, ItemSerialId = serialId });
            }).ToList();
            HttpClient client = await LoginAsync();

            foreach (long deliverySerialId in deliverySerialIds)
            {
                // Each call names one delivery order serial. After the first call only 1 of the 2
                // units is issued; the second call must bring the line to 2.
                JObject issued = await CallAsync(client, HttpMethod.Post, "/api/v2/Issuance/UpdateDeliveryOrderBySerialsOld", new { ItemSerialList = new[] { new { DeliveryOrderSerialId = deliverySerialId } } });
                Assert.True((bool)issued["success"], issued.ToString());
            }

            // IssuedQty 2 on both the picking detail and the order line shows the two calls added
            // up rather than overwrote each other.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_picking p JOIN a_picking_detail d ON d.PickingId = p.PickingId WHERE p.PickingId = @pickingId AND p.IsIssued = 1 AND d.IssuedQty = 2", new { pickingId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_order o JOIN a_order_detail d ON d.OrderId = o.OrderId WHERE o.OrderId = @orderId AND o.IsIssued = 1 AND d.IssuedQty = 2", new { orderId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryOrderId = @deliveryOrderId AND IsIssued = 1", new { deliveryOrderId }));
        }
        /// <summary>
        /// The chain from PickedSerialOnDeliveryOrder is complete except that its delivery order is
        /// flagged cancelled.
        /// </summary>
        [Fact]
        public async Task Handheld_issuance_refuses_a_cancelled_delivery_order_and_issues_nothing()
        {
            var (serial, warehouseId, serialId, orderId, pickingId, deliveryOrderId, deliveryOrderSerialId) = PickedSerialOnDeliveryOrder();
            Scalar("UPDATE a_delivery_order SET IsCancelled = 1 WHERE DeliveryOrderId = @deliveryOrderId", new { deliveryOrderId });
            HttpClient client = await LoginAsync();

            JObject issued = await CallAsync(client, HttpMethod.Post, "/api/v2/hht/Issuance/UpdateIssuance", new
            {
                WarehouseId = warehouseId,
                IssuanceId = deliveryOrderId,
                Details = new[] { new { OrderSerialList = new[] { new { ItemSerialId = serialId, OrderSerialId = deliveryOrderSerialId, IsScan = true } } } }
            });

            Assert.False((bool)issued["success"], issued.ToString());
            // The serial must not be issued after the refusal.
            Assert.Equal(0L, Count("SELECT COUNT(*) FROM a_item_serial WHERE ItemSerialId = @serialId AND IsIssued = 1", new { serialId }));
        }
        /// <summary>
        /// A pallet row is made the parent of the helper's picked serial, and its delivery order is
        /// assigned to a vehicle. The pallet is then loaded twice.
        /// </summary>
        [Fact]
        public async Task Truck_loading_a_pallet_twice_records_its_child_serial_leaving_stock_once()
        {
            var (serial, warehouseId, childId, orderId, pickingId, deliveryOrderId, deliveryOrderSerialId) = PickedSerialOnDeliveryOrder();
            // The pallet takes its item and bin from the child row. The Scalar results go into the
            // insert unconverted, and HasChild is set.
            long palletId = Insert("a_item_serial", new { Serial = Unique("PLT"), ItemMasterId = Scalar("SELECT ItemMasterId FROM a_item_serial WHERE ItemSerialId = @childId", new { childId }), BinId = Scalar("SELECT BinId FROM a_item_serial WHERE ItemSerialId = @childId", new { childId }), Qty = 1, IsActive = 1, IsReceived = 1, HasChild = 1, CreatedBy = 1 });
            // Links the child to the pallet. The load request names only the pallet, so the child
            // is reached through this link.
            Scalar("UPDATE a_item_serial SET ParentSerialId = @palletId WHERE ItemSerialId = @childId", new { palletId, childId });
            long vehicleId = Insert("a_vehicle", new { CompanyId, Code = Unique("VH"), IsActive = 1, CreatedBy = 1 });
            Insert("a_delivery_order_vehicle", new { DeliveryOrderId = deliveryOrderId, VehicleId = vehicleId, CreatedBy = 1 });
            HttpClient client = await LoginAsync();

            // Both loads must report success, including the repeat.
            foreach (int _ in Enumerable.Range(0, 2))
            {
                JObject loaded = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/Issuance/UpdateTruckLoading", new { SerialIdDetails = new[] { palletId }, VehicleId = vehicleId, WarehouseId = warehouseId });
                Assert.True((bool)loaded["success"], loaded.ToString());
            }

            // Exactly one transaction detail for the child shows the second load did not record
            // its departure again.
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_item_tran_detail WHERE ItemSerialId = @childId", new { childId }));
            Assert.Equal(1L, Count("SELECT COUNT(*) FROM a_delivery_order WHERE DeliveryOrderId = @deliveryOrderId AND IsIssued = 1", new { deliveryOrderId }));
        }

        [Fact]
        public async Task Loose_sales_returns_posted_together_each_add_their_quantity_to_the_virtual_carton()
        {
            // Five returns of one unit each are posted for one item into a bin of type
            // SALES_RETURN. The first is sent alone and the other four at the same time, and every
            // unit must reach the total.
            Grant("SalesReturn", "Update");
            // Reuses an active SALES_RETURN bin type when the query finds one and creates one
            // otherwise. The pattern match treats a null result as no row. Convert.ToInt64 accepts
            // whatever numeric type the id comes back as.
            long returnType = Scalar("SELECT BinTypeId FROM a_bin_type WHERE Code = 'SALES_RETURN' AND IsActive = 1 LIMIT 1") is object found
                ? System.Convert.ToInt64(found) : Insert("a_bin_type", new { Code = "SALES_RETURN", Description = "Sales return", IsActive = 1, CreatedBy = 1 });
            long warehouseId = Warehouse(Unique("WH"));
            long returnBin = Bin(Unique("BIN"), warehouseId);
            // The new bin is switched to the sales return type after creation, since it is made as
            // an ordinary bin.
            Scalar("UPDATE a_bin SET BinTypeId = @returnType WHERE BinId = @returnBin", new { returnType, returnBin });
            // The warehouse also gets a bin created with putaway: true.
            Bin(Unique("BIN"), warehouseId, putaway: true);
            var sku = Sku(Unique("SKU"));
            HttpClient client = await LoginAsync();
            // Builds a fresh body for each post: one unit of the item in this warehouse.
            object Return() => new { WarehouseId = warehouseId, ItemMasterId = sku.Item, ItemUomId = sku.Uom, NewQty = 1 };

            // One return is posted alone before the concurrent ones.
            JObject first = await CallAsync(client, HttpMethod.Post, "/api/v2/aps/SalesReturn/UpdateLooseNormalSalesReturn", Return());
            Assert.True((bool)first["success"], first.ToString());
            // Four posts are started together on the same client, so each must add its unit while
            // the others are in flight.
            JObject[] together = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => CallAsync(client, HttpMethod.Post, "/api/v2/aps/SalesReturn/UpdateLooseNormalSalesReturn", Return())));

            Assert.All(together, r => Assert.True((bool)r["success"], r.ToString()));
            // Sums Qty over this item's flagged serial rows in the return bin and expects 1 + 4 ×
            // 1 = 5. If no row matches, SUM yields null and the decimal cast throws before the
            // comparison.
            Assert.Equal(5m, (decimal)Scalar("SELECT SUM(Qty) FROM a_item_serial WHERE ItemMasterId = @item AND BinId = @returnBin AND ReservedFlag", new { item = sku.Item, returnBin }));
        }
    }
}
