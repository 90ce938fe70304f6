/*
 * Turns sales-order payloads into orders, picking orders and their detail lines, and also updates
 * or cancels them. Each public entry point opens one Entity Framework context and shares its
 * connection between Dapper queries and Dapper Plus bulk writes, which run inside a
 * TransactionScope. The warehouse and the customer are resolved before any order data is touched.
 * Incoming detail lines are grouped by item code, UOM and unit price, so each group maps to one
 * order line and one picking detail. After the commit, the order and picking are re-read untracked
 * and passed through InventoryHelper's step methods to record order transactions, and the stored
 * picking is read back and returned.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Core.V2;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.APS;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.APS
{
    /// <summary>
    /// Holds no fields; every method creates its own data context or receives one, so an instance
    /// can be reused across calls.
    /// </summary>
    public class ApsSalesOrderService
    {
        /// <summary>
        /// Creates a new order with its first picking or, when an order with model.RefNo already
        /// exists, adds another picking to that order. Every ItemCode and UOM in model.Details must
        /// be present in itemMasterList with a matching a_item_uom, because the lookups use Find
        /// and First. Any exception is logged against compId and rethrown unchanged.
        /// </summary>
        public async Task<a_picking> CreateSalesOrderAsync(int compId, int userId, ApsCreateSalesOrderJson model, List<a_item_master> itemMasterList, LogHelper logger)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The context's connection serves both the Dapper queries here and the bulk
                    // writes in the helper methods, while db itself serves the EF reads, so both
                    // are passed down together.
                    using (var connection = db.Database.Connection)
                    {
                        a_warehouse existWarehouse;
                        // With a warehouse code the matching warehouse is used; without one, the
                        // first row flagged IsActive is taken. The helpers read WarehouseId from
                        // the result, so a row must be found.
                        if (!string.IsNullOrEmpty(model.WarehouseCode))
                            existWarehouse = await connection.QueryFirstOrDefaultAsync<a_warehouse>("SELECT * FROM a_warehouse WHERE Code = @Code;", new { Code = model.WarehouseCode });
                        else
                            existWarehouse = await connection.QueryFirstOrDefaultAsync<a_warehouse>("SELECT * FROM a_warehouse WHERE IsActive;");

                        // Check Customer is Exist or Not
                        int customerId = await GetCustomerIdAsync(compId, userId, model.CustomerCode, model.CustomerName, model.DeliveryAddress, model.SalesmanCode);

                        // If DocDate cannot be parsed with the invariant culture, TryParse leaves
                        // parsedDocDate at DateTime.MinValue and processing continues; the value
                        // becomes the order's ApprovalDate.
                        DateTime.TryParse(model.DocDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDocDate);

                        DateTime? deliveryDate = null;
                        // An empty ExpDeliveryDate leaves the delivery date null, while a
                        // non-empty but unparsable one yields DateTime.MinValue rather than null.
                        if (!string.IsNullOrEmpty(model.ExpDeliveryDate))
                        {
                            DateTime.TryParse(model.ExpDeliveryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedExpDeliveryDate);
                            deliveryDate = parsedExpDeliveryDate;
                        }

                        // The RefNo decides the path: a new RefNo creates the order and its
                        // picking, while a known one appends a new picking and adds its quantities
                        // to the existing order.
                        a_order existOrder = await OrderService.GetOrderByRefNoAsync(model.RefNo, true);
                        if (existOrder == null)
                            await CreateOrderAndPickingAsync(compId, userId, model, itemMasterList, logger, db, connection, existWarehouse, customerId, parsedDocDate, deliveryDate);
                        else
                            await UpdateOrderAndCreatePickingAsync(compId, userId, model, itemMasterList, logger, db, connection, existWarehouse, customerId, deliveryDate, existOrder);

                        // Re-reads the picking by RefNo and route so the caller gets the stored
                        // rows, including generated keys. The lookup returns the first picking
                        // whose order has this RefNo and whose Remark equals the route id, and it
                        // returns null if none matches.
                        return await GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId); // To ensure same as the picking order details
                    }
                }
            }
            catch (Exception ex)
            {
                // The method name is logged with the exception, and the bare throw keeps the
                // original stack trace for the caller.
                logger.ExceptionLog(compId, "CreateSalesOrderAsync", ex);
                throw;
            }
        }

        /// <summary>
        /// Builds the order, one picking and the per-group order and picking details in memory,
        /// bulk-inserts them in one transaction, then records order transactions for the new order
        /// and picking. The order is created already approved and reserved by userId, and IsSynced
        /// carries model.MultipleDo.
        /// </summary>
        private static async Task CreateOrderAndPickingAsync(int compId, int userId, ApsCreateSalesOrderJson model, List<a_item_master> itemMasterList, LogHelper logger, CyrivelDataEntities db, DbConnection connection, a_warehouse existWarehouse, int customerId, DateTime parsedDocDate, DateTime? deliveryDate)
        {
            // The order's Remark stores the route id and DestRemark the transporter. The picking
            // below also stores the route id in its Remark, which is the field
            // GetPickingByRefNoAndRoutIdAsync matches on.
            a_order newOrder = new a_order()
            {
                CompanyId = compId,
                CustomerId = customerId,
                WarehouseId = existWarehouse.WarehouseId,
                DocType = model.DocType,
                RefNo = model.RefNo,
                PORefNo = model.PORefNo,
                DeliveryDate = deliveryDate,
                ApprovalDate = parsedDocDate,
                Remark = model.RouteId,
                ShipRemark = model.DeliveryAddress,
                DestRemark = model.TransporterName,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
                IsApproved = true,
                ApprovalBy = userId,

                IsReserved = true,
                IsSynced = model.MultipleDo,
            };

            // The reference is generated before the inserts, so the new picking row carries a
            // RefNo that had no row at the time of the check.
            string pickingRefNo = await GetUniquePickingRefNo(connection);
            // OrderId is left unset here; it is filled from the generated order key during the
            // bulk insert.
            var newPicking = new a_picking()
            {
                WarehouseId = newOrder.WarehouseId,
                DocType = newOrder.DocType,
                RefNo = pickingRefNo,
                Remark = model.RouteId,
                Transporter = model.TransporterName,
                DeliveryDate = deliveryDate,
                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
            };

            // Counts groups, so the first group gets LineNo 1. The counter advances even when a
            // group is merged into a line built earlier.
            int lineNo = 0;
            // Groups payload lines by item code, UOM and unit price and sums their Qty. For
            // example, A/PCS/2.50 with Qty 3 and A/PCS/2.50 with Qty 4 form one group of 7, while
            // A/BOX/2.50 forms its own group.
            foreach (var detail in model.Details.GroupBy(s => (s.ItemCode, s.UOM, s.UnitPrice)))
            {
                lineNo++;
                // Precondition: the item code must exist in itemMasterList, otherwise itemMaster
                // is null and the next line throws. The UOM code must also exist on that item,
                // otherwise First throws.
                var itemMaster = itemMasterList.Find(s => s.Code == detail.Key.ItemCode);
                var itemUom = itemMaster.a_item_uom.First(s => s.Code == detail.Key.UOM);

                int sumQty = detail.Sum(s => s.Qty);
                // Looks for a line already built in this call with the same resolved item, UOM and
                // price, so that groups resolving to the same keys end up as one line.
                var newDetail = newOrder.a_order_detail.FirstOrDefault(s =>
                    s.ItemMasterId == itemMaster.ItemMasterId &&
                    s.ItemUomId == itemUom.ItemUomId &&
                    s.UnitPrice == detail.Key.UnitPrice);

                // Merging adds the group's quantity both to the line's Qty and to the single
                // picking detail that the else branch attached to that line.
                if (newDetail != null)
                {
                    newDetail.Qty += sumQty;
                    newDetail.a_picking_detail.First().Qty += sumQty;
                }
                else
                {
                    // New lines are reserved in full: ReservedQty starts equal to Qty. OrderId is
                    // assigned during the insert.
                    var newOrderDetail = new a_order_detail
                    {
                        LineNo = lineNo,
                        ItemMasterId = itemMaster.ItemMasterId,
                        ItemUomId = itemUom.ItemUomId,
                        Qty = sumQty,
                        ReservedQty = sumQty,
                        UnitPrice = detail.Key.UnitPrice,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    newOrder.a_order_detail.Add(newOrderDetail);

                    // Each order line gets one picking detail for the same quantity; its
                    // OrderDetailId and PickingId are set only after the parent rows are inserted.
                    var newPickingDetail = new a_picking_detail
                    {
                        Qty = sumQty,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };
                    newOrderDetail.a_picking_detail.Add(newPickingDetail);
                }
            }

            // Attaching the picking to the order lets the bulk-insert chain reach it from
            // newOrder.
            newOrder.a_picking.Add(newPicking);

            // Gives the bulk inserts up to five minutes before the transaction times out and is
            // rolled back.
            TransactionOptions options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5)
            };

            // Required joins an ambient transaction if one exists, and enabled async flow keeps
            // the scope attached across awaits. Leaving the block without calling Complete rolls
            // back every insert.
            using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                DapperPlusContext context = new DapperPlusContext(connection);

                DapperExtensions.pipeline.Execute(() =>
                {
                    // Mapping each key as an identity makes Dapper Plus read the generated key
                    // back into the entity, and the later lambdas copy those keys into the child
                    // foreign keys.
                    context.Entity<a_order>().Identity(s => s.OrderId);
                    context.Entity<a_picking>().Identity(s => s.PickingId);
                    context.Entity<a_order_detail>().Identity(s => s.OrderDetailId);
                    context.Entity<a_picking_detail>().Identity(s => s.PickingDetailId);

                    // The insert order matters. The order goes first, then its pickings (Also
                    // keeps the order as the parent), then its lines, then each line's picking
                    // details. This way every foreign key copied in a lambda already holds a
                    // generated value.
                    context.BulkInsert(newOrder)
                        .AlsoBulkInsert(s =>
                        {
                            foreach (var picking in s.a_picking)
                            {
                                // This runs after the order insert, so s.OrderId is already the
                                // new identity.
                                picking.OrderId = s.OrderId;
                            }
                            return s.a_picking;
                        })
                        .ThenBulkInsert(s =>
                        {
                            foreach (var orderDetail in s.a_order_detail)
                            {
                                // Links each order line to the generated order key, following the
                                // same pattern as the pickings.
                                orderDetail.OrderId = s.OrderId;
                            }
                            return s.a_order_detail;
                        })
                        .ThenBulkInsert(s =>
                        {
                            // Here s is an order line. Its picking details take the line's new
                            // OrderDetailId and the PickingId of the single picking inserted
                            // earlier in the chain.
                            foreach (var pickingDetail in s.a_picking_detail)
                            {
                                pickingDetail.OrderDetailId = s.OrderDetailId;
                                pickingDetail.PickingId = newOrder.a_picking.First().PickingId;
                            }
                            return s.a_picking_detail;
                        });
                });

                // Commits the four inserts together. The transaction-log calls below run after the
                // commit, outside the scope.
                trans.Complete();
            }

            List<OrderTransactionModel> dapperOrderTran = new List<OrderTransactionModel>();
            // The order and the picking are re-read untracked after the commit, and each is passed
            // to Step1 as a separate entry, so the log sees the rows as they were stored.
            var newOrderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == newOrder.OrderId);
            dapperOrderTran.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, newOrderFromDb, null));

            var pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == newPicking.PickingId);
            dapperOrderTran.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb));

            // This is true here because two entries were added just above. The list is written in
            // one call with OperationType.Create.
            if (dapperOrderTran.Any())
                await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, userId, logger.Username, logger.ClientIP, compId, OperationType.Create);

            // Start Log
            await logger.LogAsync(compId, "CreateOrderAndPickingAsync", "Sales Order (" + model.RefNo + "), Route Id (" + model.RouteId + ") is created.");
            // End Log
        }

        /// <summary>
        /// Builds "PCK" followed by the current Unix time in whole seconds, and retries until no
        /// a_picking row has that RefNo. For example, at second 1000 the candidate is PCK1000. If
        /// that exists, the loop waits 500 ms, and because the value only changes once per second,
        /// it may take two waits to reach PCK1001.
        /// </summary>
        private static async Task<string> GetUniquePickingRefNo(DbConnection connection)
        {
            string refNo;
            bool isDuplicate;
            do
            {
                // Wrapping DateTime.Now in a DateTimeOffset applies the local offset, so
                // ToUnixTimeSeconds counts real UTC seconds.
                refNo = $"PCK{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}";
                var query = "SELECT COUNT(1) FROM a_picking WHERE RefNo = @RefNo";
                var count = await connection.ExecuteScalarAsync<int>(query, new { RefNo = refNo });

                isDuplicate = count > 0;
                if (isDuplicate)
                {
                    // Add small delay to avoid hot loop
                    await Task.Delay(500);
                }
            } while (isDuplicate);

            return refNo;
        }

        /// <summary>
        /// Reopens an existing order for a new picking. Header fields are refreshed, status flags
        /// are reset, payload quantities are added on top of the order's lines, and a new picking
        /// with its own details is written. Unlike creation, the order's ApprovalDate, Remark,
        /// DestRemark and DeliveryDate are left as they were.
        /// </summary>
        private static async Task UpdateOrderAndCreatePickingAsync(int compId, int userId, ApsCreateSalesOrderJson model, List<a_item_master> itemMasterList, LogHelper logger, CyrivelDataEntities db, DbConnection connection, a_warehouse existWarehouse, int customerId, DateTime? deliveryDate, a_order existOrder)
        {
            existOrder.UpdatedBy = userId;
            existOrder.UpdatedDate = DateTime.Now;
            existOrder.ShipRemark = model.DeliveryAddress;
            existOrder.CustomerId = customerId;
            existOrder.WarehouseId = existWarehouse.WarehouseId;
            existOrder.DocType = model.DocType;
            existOrder.PORefNo = model.PORefNo;

            // Clears the picked, DO-issued and issued states along with their users and dates, and
            // marks the order reserved again, so the order reads as unpicked once another picking
            // is added.
            existOrder.IsPicked = false;
            existOrder.PickedBy = null;
            existOrder.PickedDate = null;
            existOrder.IsIssuedDO = false;
            existOrder.IssuedDOBy = null;
            existOrder.IssuedDODate = null;
            existOrder.IsIssued = false;
            existOrder.IssuedBy = null;
            existOrder.IssuedDate = null;
            existOrder.IsReserved = true;

            string pickingRefNo = await GetUniquePickingRefNo(connection);
            // Unlike the create path, OrderId is known here, so the picking can be inserted on its
            // own before the detail merge.
            var newPicking = new a_picking()
            {
                OrderId = existOrder.OrderId,
                WarehouseId = existOrder.WarehouseId,
                DocType = existOrder.DocType,
                RefNo = pickingRefNo,
                Remark = model.RouteId,
                Transporter = model.TransporterName,
                DeliveryDate = deliveryDate,

                IsActive = true,
                CreatedBy = userId,
                CreatedDate = DateTime.Now,
            };

            // Uses the same grouping as creation. Each group adds to a matching order line or
            // starts a new one, and it always gets a new picking detail.
            foreach (var detail in model.Details.GroupBy(s => (s.ItemCode, s.UOM, s.UnitPrice)))
            {
                var itemMaster = itemMasterList.Find(s => s.Code == detail.Key.ItemCode);
                var itemUom = itemMaster.a_item_uom.First(s => s.Code == detail.Key.UOM);

                int sumQty = detail.Sum(s => s.Qty);
                // The match does not filter on IsActive, so a deactivated line with the same item,
                // UOM and price is revived below instead of being duplicated.
                var existDetail = existOrder.a_order_detail.FirstOrDefault(s =>
                    s.ItemMasterId == itemMaster.ItemMasterId &&
                    s.ItemUomId == itemUom.ItemUomId &&
                    s.UnitPrice == detail.Key.UnitPrice);

                if (existDetail == null)
                {
                    int newLineNo = existOrder.a_order_detail.OrderByDescending(s => s.LineNo).First().LineNo + 1;
                    var newDetail = new a_order_detail()
                    {
                        OrderId = existOrder.OrderId,
                        LineNo = newLineNo,
                        ItemMasterId = itemMaster.ItemMasterId,
                        ItemUomId = itemUom.ItemUomId,
                        Qty = sumQty,
                        ReservedQty = sumQty,
                        UnitPrice = detail.Key.UnitPrice,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };

                    // PickingId stays zero for now; the merge step fills it in once newPicking has
                    // its key.
                    var newPickingDetail = new a_picking_detail
                    {
                        Qty = sumQty,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };

                    newDetail.a_picking_detail.Add(newPickingDetail);
                    existOrder.a_order_detail.Add(newDetail);
                }
                else
                {
                    // Revives the line if it was deactivated and adds the group quantity to both
                    // Qty and ReservedQty; for example, Qty 10 plus a group of 4 becomes 14.
                    existDetail.IsActive = true;
                    existDetail.DeactivatedBy = null;
                    existDetail.DeactivatedDate = null;
                    existDetail.Qty += sumQty;
                    existDetail.ReservedQty += sumQty;
                    existDetail.UpdatedBy = userId;
                    existDetail.UpdatedDate = DateTime.Now;
                    existDetail.UnitPrice = detail.Key.UnitPrice;

                    // OrderDetailId is already known for an existing line. PickingDetailId stays
                    // 0, which the merge below uses to tell that this detail is new.
                    var newPickingDetail = new a_picking_detail
                    {
                        OrderDetailId = existDetail.OrderDetailId,
                        Qty = sumQty,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };

                    existDetail.a_picking_detail.Add(newPickingDetail);
                }
            }

            List<OrderTransactionModel> dapperOrderTran = new List<OrderTransactionModel>();
            // The order is read untracked before any write and passed to Step1. After the commit,
            // Step2 receives that result together with a fresh read, so the record covers the
            // state before and after this update.
            var orderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);
            var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, orderFromDb);

            // Call Transaction and create new Picking order after DataBase insert success
            TransactionOptions options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(5)
            };

            using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                DapperPlusContext context = new DapperPlusContext(connection);
                // The identity mappings are registered before the pipeline runs, so generated keys
                // are read back into the entities.
                context.Entity<a_order>().Identity(s => s.OrderId);
                context.Entity<a_picking>().Identity(s => s.PickingId);
                context.Entity<a_order_detail>().Identity(s => s.OrderDetailId);
                context.Entity<a_picking_detail>().Identity(s => s.PickingDetailId);
                DapperExtensions.pipeline.Execute(() =>
                {
                    // The picking is inserted first so that newPicking.PickingId already holds its
                    // generated key when the picking details are merged.
                    context.BulkInsert(newPicking);
                    // Updates the order header, then merges its lines (existing ones are updated,
                    // new ones inserted with generated keys), then merges each line's picking
                    // details.
                    context.BulkUpdate(existOrder)
                        .ThenBulkMerge(s => s.a_order_detail)
                        .ThenBulkMerge(s =>
                        {
                            // Only picking details with PickingDetailId 0, meaning those added in
                            // this call, are pointed at their line and at the new picking; earlier
                            // picking details keep their links. The whole collection is still
                            // returned and merged.
                            foreach (var pickingDetail in s.a_picking_detail.Where(x => x.PickingDetailId == 0))
                            {
                                pickingDetail.OrderDetailId = s.OrderDetailId;
                                pickingDetail.PickingId = newPicking.PickingId;
                            }
                            return s.a_picking_detail;
                        });
                });
                // Commits the picking insert and the order merge as one unit.
                trans.Complete();
            }

            // Read after the commit, so Step2 receives the order as it was stored by the merge.
            var orderFromDbPostUpdate = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);
            orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, orderFromDbPostUpdate);
            dapperOrderTran.Add(orderTran);

            // The new picking has no earlier state, so only Step1 is used for it, as in the create
            // path.
            var pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == newPicking.PickingId);
            dapperOrderTran.Add(await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb));

            if (dapperOrderTran.Any())
                await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, userId, logger.Username, logger.ClientIP, compId, OperationType.Create);

            // Start Log
            await logger.LogAsync(compId, "UpdateOrderAndCreatePickingAsync", "Sales Order (" + model.RefNo + "), Route Id (" + model.RouteId + ") is created.");
            // End Log
        }

        /// <summary>
        /// Rewrites the picking found by RefNo and route from the payload. The header fields of the
        /// picking and its order are overwritten, picking details missing from the payload are
        /// deactivated, matching ones are set to the payload quantity, and new ones are added.
        /// Order line quantities move by the same differences, so the amounts other pickings hold
        /// on a line are kept. Exceptions are logged and rethrown.
        /// </summary>
        public async Task<a_picking> UpdateSalesOrderAsync(int compId, int userId, ApsCreateSalesOrderJson model, List<a_item_master> orderItemMasterList, LogHelper logger)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    using (var connection = db.Database.Connection)
                    {
                        a_warehouse existWarehouse;
                        // Warehouse resolution and the customer lookup work as in
                        // CreateSalesOrderAsync, and the customer may be created or updated before
                        // any order data changes.
                        if (!string.IsNullOrEmpty(model.WarehouseCode))
                            existWarehouse = await connection.QueryFirstOrDefaultAsync<a_warehouse>("SELECT * FROM a_warehouse WHERE Code = @Code;", new { Code = model.WarehouseCode });
                        else
                            existWarehouse = await connection.QueryFirstOrDefaultAsync<a_warehouse>("SELECT * FROM a_warehouse WHERE IsActive;");

                        int customerId = await GetCustomerIdAsync(compId, userId, model.CustomerCode, model.CustomerName, model.DeliveryAddress, model.SalesmanCode);

                        // Dates are parsed as in the create path, so an unparsable value becomes
                        // DateTime.MinValue.
                        DateTime.TryParse(model.DocDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedDocDate);

                        DateTime? deliveryDate = null;
                        if (!string.IsNullOrEmpty(model.ExpDeliveryDate))
                        {
                            DateTime.TryParse(model.ExpDeliveryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime parsedExpDeliveryDate);
                            deliveryDate = parsedExpDeliveryDate;
                        }

                        // Start Detail Edit Lines
                        var existPicking = await GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId, false);
                        // The order is loaded separately from existPicking.a_order, so its lines
                        // are distinct objects; it is used only to find order lines not yet linked
                        // to this picking. existPicking is expected to be found for this RefNo and
                        // route.
                        var existOrder = await OrderService.GetOrderByRefNoAsync(model.RefNo, true);

                        existPicking.DocType = model.DocType;
                        existPicking.WarehouseId = existWarehouse.WarehouseId;
                        existPicking.Remark = model.RouteId;
                        existPicking.Transporter = model.TransporterName;
                        existPicking.DeliveryDate = deliveryDate;
                        existPicking.UpdatedBy = userId;
                        existPicking.UpdatedDate = DateTime.Now;

                        // The order reached through the picking receives the same header fields as
                        // on creation, including ApprovalDate from DocDate and IsSynced from
                        // MultipleDo, and it is saved through the picking's bulk update.
                        existPicking.a_order.DocType = model.DocType;
                        existPicking.a_order.PORefNo = model.PORefNo;
                        existPicking.a_order.CustomerId = customerId;
                        existPicking.a_order.WarehouseId = existWarehouse.WarehouseId;
                        existPicking.a_order.DocType = model.DocType;
                        existPicking.a_order.RefNo = model.RefNo;
                        existPicking.a_order.PORefNo = model.PORefNo;
                        existPicking.a_order.DeliveryDate = deliveryDate;
                        existPicking.a_order.ApprovalDate = parsedDocDate;
                        existPicking.a_order.Remark = model.RouteId;
                        existPicking.a_order.ShipRemark = model.DeliveryAddress;
                        existPicking.a_order.DestRemark = model.TransporterName;
                        existPicking.a_order.UpdatedBy = userId;
                        existPicking.a_order.UpdatedDate = DateTime.Now;

                        existPicking.a_order.IsReserved = true;
                        existPicking.a_order.IsSynced = model.MultipleDo;

                        // Builds the set of (ItemMasterId, ItemUomId, UnitPrice) keys present in
                        // the payload, resolved through the item list; this set decides which
                        // current picking details are removed.
                        var detailItemSet = model.Details.GroupBy(s => (s.ItemCode, s.UOM, s.UnitPrice)).Select(s =>
                        {
                            var itemMaster = orderItemMasterList.Find(m => m.Code == s.Key.ItemCode);
                            var itemUom = itemMaster.a_item_uom.First(uom => uom.Code == s.Key.UOM);
                            return (itemMaster.ItemMasterId, itemUom.ItemUomId, s.Key.UnitPrice);
                        }).ToHashSet();

                        // Each active picking detail whose active order line is absent from the
                        // payload is deactivated, and its quantity is taken off the line. For
                        // example, a line of Qty 10 holding this picking's 4 drops to 6. If the
                        // picking held all 10, the line reaches 0 and is deactivated as well.
                        foreach (var pickingDetail in existPicking.a_picking_detail.Where(s => s.IsActive && s.a_order_detail.IsActive && !detailItemSet.Contains((s.a_order_detail.ItemMasterId, s.a_order_detail.ItemUomId, s.a_order_detail.UnitPrice))).ToList())
                        {
                            pickingDetail.IsActive = false;
                            pickingDetail.DeactivatedBy = userId;
                            pickingDetail.DeactivatedDate = DateTime.Now;
                            pickingDetail.a_order_detail.Qty -= pickingDetail.Qty;
                            pickingDetail.a_order_detail.ReservedQty -= pickingDetail.Qty;

                            if (pickingDetail.a_order_detail.Qty == 0)
                            {
                                pickingDetail.a_order_detail.IsActive = false;
                                pickingDetail.a_order_detail.DeactivatedBy = userId;
                                pickingDetail.a_order_detail.DeactivatedDate = DateTime.Now;
                            }
                        }

                        // New line numbers start after the highest LineNo among the order lines
                        // linked to this picking's details, inactive ones included. First throws
                        // if the picking has no details.
                        int lineNo = existPicking.a_picking_detail.OrderByDescending(s => s.a_order_detail.LineNo).First().a_order_detail.LineNo;

                        // Collects the order lines that need a merge: lines from the order that
                        // gain a new picking detail, and brand-new lines. Lines already linked to
                        // this picking are saved through the picking's update chain instead.
                        List<a_order_detail> dapperOrderDetail = new List<a_order_detail>();
                        foreach (var detail in model.Details.GroupBy(s => (s.ItemCode, s.UOM, s.UnitPrice)))
                        {
                            var itemMaster = orderItemMasterList.Find(s => s.Code == detail.Key.ItemCode);
                            var itemUom = itemMaster.a_item_uom.First(s => s.Code == detail.Key.UOM);

                            int sumQty = detail.Sum(s => s.Qty);
                            // Searches this picking's details, active or not, for the payload key;
                            // a match means the picking already has a detail for that key.
                            var detailExists = existPicking.a_picking_detail.FirstOrDefault(s =>
                                s.a_order_detail.ItemMasterId == itemMaster.ItemMasterId &&
                                s.a_order_detail.ItemUomId == itemUom.ItemUomId &&
                                s.a_order_detail.UnitPrice == detail.Key.UnitPrice);

                            if (detailExists != null)
                            {
                                if (detailExists.IsActive)
                                {
                                    // For an active match, the line moves by the difference
                                    // between the payload and the current picking quantity. For
                                    // example, a picking detail of 4 on a line of 10 with a
                                    // payload of 6 gives a line of 12 and a picking detail of 6; a
                                    // payload of 1 gives 7 and 1.
                                    detailExists.a_order_detail.Qty += sumQty - detailExists.Qty;
                                    detailExists.a_order_detail.ReservedQty += sumQty - detailExists.Qty;
                                }
                                else
                                {
                                    // For an inactive match, the full payload quantity is added
                                    // and the line is revived; a detail deactivated by the loop
                                    // above already had its quantity taken off the line.
                                    detailExists.a_order_detail.Qty += sumQty;
                                    detailExists.a_order_detail.ReservedQty += sumQty;
                                    detailExists.a_order_detail.IsActive = true;
                                    detailExists.a_order_detail.DeactivatedBy = null;
                                    detailExists.a_order_detail.DeactivatedDate = null;
                                }

                                // The picking detail now holds exactly the payload quantity and is
                                // active again.
                                detailExists.Qty = sumQty;
                                detailExists.a_order_detail.UnitPrice = detail.Key.UnitPrice;
                                detailExists.IsActive = true;
                                detailExists.UpdatedBy = userId;
                                detailExists.UpdatedDate = DateTime.Now;
                                detailExists.DeactivatedBy = null;
                                detailExists.DeactivatedDate = null;
                            }
                            else
                            {
                                // Create new picking detail
                                var newPickingDetail = new a_picking_detail()
                                {
                                    PickingId = existPicking.PickingId,

                                    Qty = sumQty,

                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                };

                                // If this Item exist at the existing order
                                var newDetailExists = existOrder.a_order_detail.FirstOrDefault(s =>
                                    s.ItemMasterId == itemMaster.ItemMasterId &&
                                    s.ItemUomId == itemUom.ItemUomId &&
                                    s.UnitPrice == detail.Key.UnitPrice);

                                // The key may already exist on the order through another picking.
                                // In that case the line is revived if needed, raised by the
                                // payload quantity, linked to the new picking detail and queued
                                // for the merge; for example, a line of 5 from another picking
                                // plus a payload of 3 becomes 8.
                                if (newDetailExists != null)
                                {
                                    newDetailExists.IsActive = true;
                                    newDetailExists.UpdatedBy = userId;
                                    newDetailExists.UpdatedDate = DateTime.Now;

                                    newDetailExists.DeactivatedBy = null;
                                    newDetailExists.DeactivatedDate = null;

                                    newDetailExists.Qty += sumQty;
                                    newDetailExists.ReservedQty += sumQty;
                                    newDetailExists.UnitPrice = detail.Key.UnitPrice;

                                    // Setting OrderDetailId here keeps the merge's zero check from
                                    // overwriting it.
                                    newPickingDetail.OrderDetailId = newDetailExists.OrderDetailId;
                                    newDetailExists.a_picking_detail.Add(newPickingDetail);

                                    dapperOrderDetail.Add(newDetailExists);
                                }
                                else
                                {
                                    // Create new a_order detail
                                    lineNo++;
                                    // A line the order does not have takes the next number after
                                    // lineNo and starts with Qty and ReservedQty equal to the
                                    // payload; its key, and its picking detail's OrderDetailId,
                                    // are set during the merge.
                                    var newOrderDetail = new a_order_detail()
                                    {
                                        OrderId = existPicking.OrderId,
                                        LineNo = lineNo,
                                        ItemMasterId = itemMaster.ItemMasterId,
                                        ItemUomId = itemUom.ItemUomId,
                                        Qty = sumQty,
                                        ReservedQty = sumQty,
                                        UnitPrice = detail.Key.UnitPrice,
                                        IsActive = true,

                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                    };

                                    newOrderDetail.a_picking_detail.Add(newPickingDetail);
                                    dapperOrderDetail.Add(newOrderDetail);
                                }
                            }
                        }

                        // For Order Transaction
                        List<OrderTransactionModel> dapperOrderTran = new List<OrderTransactionModel>();
                        // The order and the picking are both read untracked before the writes and
                        // passed to Step1; each result is paired with a post-commit read in Step2.
                        var orderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existPicking.OrderId);
                        var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, orderFromDb);

                        // Start Update Transaction
                        var pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);
                        var pickingTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb);

                        TransactionOptions options = new TransactionOptions
                        {
                            Timeout = TimeSpan.FromMinutes(5)
                        };

                        // One transaction covers the picking, order and detail updates and the
                        // merge of new or revived lines; without Complete, all of it rolls back.
                        using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // Update Picking Order
                            DapperPlusContext context = new DapperPlusContext(connection);

                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // Only the detail keys are mapped as identities, because the
                                // picking and the order already exist and only new details receive
                                // generated keys.
                                context.Entity<a_order_detail>().Identity(s => s.OrderDetailId);
                                context.Entity<a_picking_detail>().Identity(s => s.PickingDetailId);

                                // Updates the picking and its order, then every picking detail
                                // and, from each one, its order line, so quantity changes made
                                // through existPicking are saved. Inactive picking details are
                                // included, which persists the deactivations.
                                context.BulkUpdate(existPicking)
                                .AlsoBulkUpdate(s => s.a_order)
                                .ThenBulkUpdate(s => s.a_picking_detail)
                                .ThenBulkUpdate(s => s.a_order_detail);

                                // The merge inserts new lines and updates revived ones, then
                                // merges each line's picking details; new ones whose OrderDetailId
                                // is still 0 take the line's generated key. Their PickingId was
                                // set to existPicking.PickingId when they were built.
                                if (dapperOrderDetail.Count > 0)
                                {
                                    // Create new a_order detail
                                    context.BulkMerge(dapperOrderDetail)
                                        .ThenBulkMerge(s =>
                                        {
                                            foreach (var pickingDetail in s.a_picking_detail.Where(x => x.OrderDetailId == 0))
                                            {
                                                pickingDetail.OrderDetailId = s.OrderDetailId;
                                            }
                                            return s.a_picking_detail;
                                        });
                                }
                            });

                            // Commits the updates and merges as one unit.
                            trans.Complete();
                        }

                        // The post-commit reads give Step2 the stored order and picking, and both
                        // entries are then written with OperationType.Update.
                        var orderFromDbPostUpdate = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existPicking.OrderId);
                        orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, orderFromDbPostUpdate);
                        dapperOrderTran.Add(orderTran);

                        var pickingFromDbPostUpdate = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);
                        pickingTran = await InventoryHelper.UpdateOrderTransactionStep2Async(pickingTran, null, null, pickingFromDbPostUpdate);
                        dapperOrderTran.Add(pickingTran);

                        if (dapperOrderTran.Any())
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, userId, logger.Username, logger.ClientIP, compId, OperationType.Update);
                        // End Update Transaction
                        await logger.LogAsync(compId, "UpdateSalesOrderAsync", "Sales Order (" + model.RefNo + "), Route Id (" + model.RouteId + ") is updated.");

                        // Returns the picking as re-read after the update.
                        return await GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, "UpdateSalesOrderAsync", ex);
                throw;
            }
        }

        /// <summary>
        /// Cancels one picking of an order in a single transaction. The picking is flagged
        /// cancelled, its active details' quantities are removed from their order lines, picked
        /// serials are released, and their parent serials are unpicked. Order transaction records
        /// follow the commit. Exceptions are logged and rethrown.
        /// </summary>
        public async Task<a_picking> CancelSalesOrderAsync(int compId, int userId, ApsCancelSalesOrderJson model, LogHelper logger)
        {
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    using (var connection = db.Database.Connection)
                    {
                        // Loads the picking together with its serials, because picked serials must
                        // be reset; the picking is expected to exist for this RefNo and route.
                        var picking = await GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId, true);
                        picking.IsCancelled = true;
                        picking.CancelledBy = userId;
                        picking.CancelledDate = DateTime.Now;
                        // The reserved and picked states are cleared on the order as a whole.
                        picking.a_order.IsReserved = false;
                        picking.a_order.IsPicked = false;
                        picking.a_order.PickedBy = null;
                        picking.a_order.PickedDate = null;
                        picking.a_order.UpdatedBy = userId;
                        picking.a_order.UpdatedDate = DateTime.Now;

                        List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();
                        List<a_item_serial> dapperPalletItemSerial = new List<a_item_serial>();
                        var palletParentIds = new List<long>();
                        // For each active picking detail, its Qty, its Qty again as ReservedQty,
                        // and its PickedQty are subtracted from the order line. For example, a
                        // line with Qty 10, ReservedQty 10 and PickedQty 6, and a picking detail
                        // with Qty 4 and PickedQty 2, leaves 6, 6 and 4. The picking details
                        // themselves stay active.
                        foreach (var pickingDetail in picking.a_picking_detail.Where(s => s.IsActive))
                        {
                            pickingDetail.a_order_detail.Qty -= pickingDetail.Qty;
                            pickingDetail.a_order_detail.ReservedQty -= pickingDetail.Qty;
                            pickingDetail.a_order_detail.PickedQty -= pickingDetail.PickedQty;
                            pickingDetail.a_order_detail.UpdatedBy = userId;
                            pickingDetail.a_order_detail.UpdatedDate = DateTime.Now;

                            // Each picked serial is unpicked and its item serial unreserved and
                            // unpicked. An UnPick transaction records the serial's quantity in the
                            // picking's warehouse, with the picking serial as its TransactionId.
                            foreach (var pickingSerial in pickingDetail.a_picking_serial.Where(s => s.IsActive && s.IsPicked))
                            {
                                pickingSerial.IsPicked = false;
                                pickingSerial.PickedBy = null;
                                pickingSerial.PickedDate = null;
                                pickingSerial.a_item_serial.IsReserved = false;
                                pickingSerial.a_item_serial.IsPicked = false;

                                dapperSerialTransactions.Add(new TransactionModel
                                {
                                    ItemSerialId = pickingSerial.a_item_serial.ItemSerialId,
                                    ItemMasterId = pickingSerial.a_item_serial.ItemMasterId,
                                    Qty = pickingSerial.a_item_serial.Qty,
                                    WarehouseId = picking.WarehouseId,

                                    TransactionType = TransactionType.UnPick,
                                    TransactionId = pickingSerial.PickingSerialId,
                                });

                                // For pallet sync
                                if (pickingSerial.a_item_serial.ParentSerialId > 0)
                                {
                                    // Parent ids are kept distinct, so three serials with the same
                                    // parent add that id once.
                                    if (!palletParentIds.Exists(s => s == pickingSerial.a_item_serial.ParentSerialId))
                                    {
                                        palletParentIds.Add(pickingSerial.a_item_serial.ParentSerialId.Value);
                                    }
                                }
                            }
                        }

                        // Parent serials are loaded in one Dapper query with an IN list, and only
                        // active ones are returned. Each is marked unpicked, queued for its own
                        // bulk update, and given an UnPick transaction without a TransactionId.
                        if (palletParentIds.Count > 0)
                        {
                            var palletItemSerials = (await connection.QueryAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE IsActive AND ItemSerialId IN @Ids;", new { Ids = palletParentIds.ToArray() })).ToList();
                            foreach (var itemSerial in palletItemSerials)
                            {
                                itemSerial.IsPicked = false;
                                dapperPalletItemSerial.Add(itemSerial);

                                dapperSerialTransactions.Add(new TransactionModel
                                {
                                    ItemSerialId = itemSerial.ItemSerialId,
                                    ItemMasterId = itemSerial.ItemMasterId,
                                    Qty = itemSerial.Qty,
                                    WarehouseId = picking.WarehouseId,

                                    TransactionType = TransactionType.UnPick,
                                });
                            }
                        }

                        // Start Update Order Transaction
                        List<OrderTransactionModel> dapperOrderTran = new List<OrderTransactionModel>();
                        // Untracked reads taken before the writes; after the commit they are
                        // paired with fresh reads through Step2, as in the update path.
                        var orderFromDb = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == picking.OrderId);
                        var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, orderFromDb);
                        var pickingFromDb = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == picking.PickingId);
                        var pickingTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, pickingFromDb);

                        // Update Our Tables
                        TransactionOptions options = new TransactionOptions
                        {
                            Timeout = TimeSpan.FromMinutes(5)
                        };

                        using (TransactionScope trans = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
                        {
                            // Update Picking Order
                            DapperPlusContext context = new DapperPlusContext(connection);
                            DapperExtensions.pipeline.Execute(() =>
                            {
                                // The chain writes the picking and its order, then every picking
                                // detail with its order line, then each detail's picking serials
                                // and their item serials; serials left unchanged above are written
                                // with their loaded values.
                                context.BulkUpdate(picking)
                                .AlsoBulkUpdate(s => s.a_order)
                                .ThenBulkUpdate(s => s.a_picking_detail)
                                    .AlsoBulkUpdate(s => s.a_order_detail)
                                    .ThenBulkUpdate(s => s.a_picking_serial)
                                        .ThenBulkUpdate(s => s.a_item_serial);

                                // Serial transactions are written while the scope is open. The
                                // first argument is the current time formatted as 17 digits, down
                                // to milliseconds.
                                if (dapperSerialTransactions.Count > 0)
                                {
                                    InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId);
                                }

                                if (dapperPalletItemSerial.Count > 0)
                                {
                                    // Parent serials were loaded outside the picking graph, so
                                    // they need their own update.
                                    context.BulkUpdate(dapperPalletItemSerial);
                                }
                            });

                            trans.Complete();
                        }

                        // The post-commit reads feed Step2 for the order and the picking, and both
                        // are written with OperationType.Update.
                        var orderFromDbPostUpdate = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == picking.OrderId);
                        orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, orderFromDbPostUpdate);
                        dapperOrderTran.Add(orderTran);

                        var pickingFromDbPostUpdate = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == picking.PickingId);
                        pickingTran = await InventoryHelper.UpdateOrderTransactionStep2Async(pickingTran, null, null, pickingFromDbPostUpdate);
                        dapperOrderTran.Add(pickingTran);

                        if (dapperOrderTran.Any())
                            await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, userId, logger.Username, logger.ClientIP, compId, OperationType.Update);
                        // End Update Order Transaction

                        await logger.LogAsync(compId, "CancelSalesOrderAsync", "Picking Order (" + picking.RefNo + ") is cancelled.");
                        // Returns the cancelled picking as stored; its serials are not requested
                        // this time.
                        return await GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, "CancelSalesOrderAsync", ex);
                throw;
            }
        }

        /// <summary>
        /// Finds the customer by code within the company and refreshes the name, address and
        /// salesman when they differ. If the customer is missing, it is created under the first
        /// active customer group, and a "Default" group is created when none exists.
        /// </summary>
        private async Task<int> GetCustomerIdAsync(int compId, int userId, string customerCode, string customerName, string deliveryAddress, string salesmanCode)
        {
            // Uses its own context, and no transaction scope is open when the callers reach this
            // point, so each SaveChangesAsync commits the customer before any order data is
            // written.
            using (var db = new CyrivelDataEntities())
            {
                // Check Customer is Exist or Not
                var existCustomer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == customerCode && s.CompanyId == compId);
                if (existCustomer != null)
                {
                    // AddressLine2 carries the salesman code. If any one of the three fields
                    // differs, all three are written back.
                    if (existCustomer.AddressLine1 != deliveryAddress || existCustomer.Description != customerName || existCustomer.AddressLine2 != salesmanCode)
                    {
                        existCustomer.Description = customerName;
                        existCustomer.AddressLine1 = deliveryAddress;
                        existCustomer.AddressLine2 = salesmanCode;
                        await db.SaveChangesAsync(); // So will record as updated
                    }

                    return existCustomer.CustomerId;
                }
                else
                {
                    // If not exist then auto create
                    var defaultCustomerGroup = await db.a_customer_group.FirstOrDefaultAsync(s => s.IsActive);
                    if (defaultCustomerGroup == null)
                    {
                        defaultCustomerGroup = new a_customer_group
                        {
                            Code = "Default",
                            Description = "Default",
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                        };

                        db.a_customer_group.Add(defaultCustomerGroup);
                        await db.SaveChangesAsync(); // Save to so CustomerGroupId will auto generated later for Customer
                    }

                    // Uses the same field mapping as the update branch: the delivery address goes
                    // in AddressLine1 and the salesman code in AddressLine2.
                    var newCustomer = new a_customer
                    {
                        CustomerGroupId = defaultCustomerGroup.CustomerGroupId,

                        CompanyId = compId,
                        Code = customerCode,
                        Description = customerName,
                        AddressLine1 = deliveryAddress,
                        AddressLine2 = salesmanCode,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };

                    db.a_customer.Add(newCustomer);
                    await db.SaveChangesAsync();

                    // SaveChangesAsync fills CustomerId from the generated key.
                    return newCustomer.CustomerId;
                }
            }
        }

        /// <summary>
        /// Lists every picking of the order with this RefNo: the ids come from a Dapper join, and
        /// PickingService loads the full pickings. An unknown RefNo returns an empty sequence
        /// without calling PickingService.
        /// </summary>
        public async Task<IEnumerable<a_picking>> GetPickingByOrderRefNoAsync(string refNo, bool isIncludePickingSerial = false)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                string sql = @"
                    SELECT p.PickingId FROM a_picking p
                    INNER JOIN a_order o ON o.OrderId = p.OrderId
                    WHERE o.RefNo = @RefNo;";
                var pickingIds = await connection.QueryAsync<long>(sql, new { RefNo = refNo });

                if (!pickingIds.Any())
                    return Enumerable.Empty<a_picking>();

                return await PickingService.GetPickingListByPickingIdsAsync(pickingIds, isIncludePickingSerial);
            }
        }

        /// <summary>
        /// Finds the picking by its order's RefNo and by the route id kept in the picking's Remark.
        /// QueryFirstOrDefault on long yields 0 when no row matches, which becomes null. With
        /// several matches, the first row returned is used, as the query has no ORDER BY.
        /// </summary>
        public async Task<a_picking> GetPickingByRefNoAndRoutIdAsync(string refNo, string routeId, bool isIncludePickingSerial = false)
        {
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                string sql = @"
                    SELECT p.PickingId FROM a_picking p
                    INNER JOIN a_order o ON o.OrderId = p.OrderId
                    WHERE o.RefNo = @RefNo AND p.Remark = @Remark;";
                var pickingId = await connection.QueryFirstOrDefaultAsync<long>(sql, new { RefNo = refNo, Remark = routeId });

                if (pickingId == 0)
                    return null;

                return await PickingService.GetPickingByPickingIdAsync(pickingId, isIncludePickingSerial);
            }
        }
    }
}
