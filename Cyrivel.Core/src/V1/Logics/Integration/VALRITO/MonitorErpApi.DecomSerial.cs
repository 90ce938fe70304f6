/*
 * Decommissions a set of item serials by issuing them out of stock through one automatically
 * generated order that is created already completed. DecomSerial loads the serial rows and builds
 * an order in memory. The order gets one order line, picking line and delivery order line per item
 * master, plus a picking serial and a delivery order serial per serial, and each serial is marked
 * issued and inactive. It then bulk inserts that object graph, bulk merges the changed serials,
 * posts negative bin summary changes and writes one general issue transaction per serial, all
 * within one transaction scope. Failures are logged and returned as an unsuccessful response
 * rather than thrown.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        /// <summary>
        /// Issues every serial whose id is in itemSerialIdList out of warehouseId for company
        /// compId, on behalf of userId. Any exception raised inside the outer try is caught and
        /// becomes Success = false with the exception message. A null list fails at its Count and
        /// is reported this way. An empty list still creates and inserts an order with no lines.
        /// </summary>
        public async Task<JsonDefaultResponse> DecomSerial(int compId, int userId, int warehouseId, List<long> itemSerialIdList)
        {
            var userName = AclHelper.GetUserName(userId);
            // One logger serves both the commit and rollback messages inside the transaction and
            // the outer error message.
            LogHelper logger = new LogHelper
            {
                Controller = "MonitorErpApi",
                Username = userName,
                Action = "DecomSerial"
            };

            // This context loads the serials, so the serial entities changed later are ones it
            // tracks. It is also used to read back the inserted delivery order serials.
            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            try
            {
                // Ids are read in slices of 100, so each Contains list becomes an IN list of at
                // most 100 values. For example, 250 ids run three queries of 100, 100 and 50. Ids
                // with no matching row are simply dropped, and an id repeated within one slice
                // yields one row.
                int batchIdSize = 100;
                List<a_item_serial> itemSerialList = new List<a_item_serial>();
                for (int i = 0; i < itemSerialIdList.Count; i += batchIdSize)
                {
                    List<long> batchIds = itemSerialIdList.Skip(i).Take(batchIdSize).ToList();

                    itemSerialList.AddRange(db.a_item_serial.Where(s=>batchIds.Contains(s.ItemSerialId)).ToList());
                }
                // The same number becomes the RefNo of the order and the picking and the
                // DeliveryRefNo of the delivery order.
                string orderNumber = GetOrderNumber(compId);
                // Captured once, so every transaction written at the end gets the same 17-digit
                // local timestamp down to milliseconds.
                string currentTime = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                // Holds the single order, because BulkInsert is given a collection as the root of
                // the graph.
                List<a_order> orderList = new List<a_order>();
                List<a_item_serial> updateSerialList = new List<a_item_serial>();
                List<SummaryModel> updateSummaryList = new List<SummaryModel>();
                List<TransactionModel> trxList = new List<TransactionModel>();
                // All stage flags (reserved, approved, picked, delivery order issued, issued) are
                // set at creation, so the order is recorded as finished without going through
                // those steps.
                a_order order = new a_order
                {
                    CompanyId = compId,
                    WarehouseId = warehouseId,
                    RefNo = orderNumber,
                    DocType = "Auto",
                    IsTransfer = false,
                    IsActive = true,
                    IsReserved = true,
                    IsApproved = true,
                    CreatedDate = DateTime.Now,
                    CreatedBy = userId,
                    IsPicked = true,
                    PickedDate = DateTime.Now,
                    PickedBy = userId,
                    IsIssuedDO = true,
                    IssuedDODate = DateTime.Now,
                    IssuedDOBy = userId,
                    IsIssued = true,
                    IssuedDate = DateTime.Now,
                    IssuedBy = userId
                };
                // OrderId is still the default value here because the order has not been inserted.
                // The a_order AfterAction callback copies the real key in after the insert.
                a_delivery_order deliveryOrder = new a_delivery_order
                {
                    OrderId = order.OrderId,
                    DeliveryRefNo = orderNumber,
                    IsTransfer = false,
                    IsActive = true,
                    IsIssued = true,
                    CreatedDate = DateTime.Now,
                    CreatedBy = userId,
                    IssuedDate = DateTime.Now,
                    IssuedBy = userId
                };
                // As with the delivery order, OrderId is a default value here and is filled in by
                // the a_order callback after insert.
                a_picking picking = new a_picking
                {
                    WarehouseId = warehouseId,
                    OrderId = order.OrderId,
                    DocType = "Auto",
                    RefNo = orderNumber,
                    IsActive = true,
                    IsPicked = true,
                    IsIssuedDO = true,
                    IsIssued = true,
                    CreatedDate = DateTime.Now,
                    CreatedBy = userId,
                    PickedDate = DateTime.Now,
                    PickedBy = userId,
                    IssuedDODate = DateTime.Now,
                    IssuedDOBy = userId,
                    IssuedDate = DateTime.Now,
                    IssuedBy = userId
                };
                // Order lines are numbered from 1 in the order the groups are produced.
                int lineNo = 0;
                foreach (var groupData in itemSerialList.GroupBy(s => s.ItemMasterId))
                {
                    ++lineNo;
                    var total = groupData.Sum(s => s.Qty);
                    // Reserved, picked, issued-DO and issued quantities all equal the full group
                    // total. The item and unit of measure come from the group's first serial, and
                    // a serial with a null ItemMasterId or ItemUomId makes .Value throw, which
                    // fails the whole call.
                    a_order_detail orderDetail = new a_order_detail
                    {
                        OrderId = order.OrderId,
                        LineNo = lineNo,
                        ItemMasterId = groupData.First().ItemMasterId.Value,
                        ItemUomId = groupData.First().ItemUomId.Value,
                        Qty = groupData.Sum(s => s.Qty),
                        ReservedQty = total,
                        PickedQty = total,
                        IssuedDOQty = total,
                        IssuedQty = total,
                        IsActive = true,
                        CreatedDate = DateTime.Now,
                        CreatedBy = userId,
                    };
                    // PickingId and OrderDetailId are default values at this point. The a_picking
                    // and a_order_detail callbacks fill them in after their parents are inserted.
                    a_picking_detail pickingDetail = new a_picking_detail
                    {
                        PickingId = picking.PickingId,
                        OrderDetailId = orderDetail.OrderDetailId,
                        Qty = total,
                        PickedQty = total,
                        IssuedDOQty = total,
                        IssuedQty = total,
                        IsActive = true,
                        CreatedDate = DateTime.Now,
                        CreatedBy = userId
                    };
                    // Adding to this collection is what lets the a_order_detail callback copy its
                    // new OrderDetailId into the picking line.
                    orderDetail.a_picking_detail.Add(pickingDetail);
                    a_delivery_order_detail doDetail = new a_delivery_order_detail
                    {
                        DeliveryOrderId = deliveryOrder.DeliveryOrderId,
                        ItemMasterId = groupData.First().ItemMasterId.Value,
                        Qty = total,
                    };
                    foreach (var serial in groupData)
                    {
                        // One picking serial per serial, carrying that serial's own quantity, with
                        // all its stage flags already set.
                        a_picking_serial pickingSerail = new a_picking_serial
                        {
                            PickingDetailId = pickingDetail.PickingDetailId,
                            ItemSerialId = serial.ItemSerialId,
                            Qty = serial.Qty,
                            IsActive = true,
                            IsPicked = true,
                            IsIssuedDO = true,
                            IsIssued = true,
                            CreatedDate = DateTime.Now,
                            CreatedBy = userId,
                            PickedDate = DateTime.Now,
                            PickedBy = userId,
                            IssuedDODate = DateTime.Now,
                            IssuedDOBy = userId,
                            IssuedDate = DateTime.Now,
                            IssuedBy = userId
                        };
                        // Needed so the a_picking_detail callback can copy PickingDetailId into
                        // this row, and so the picking serial SelectMany in the bulk insert
                        // reaches it.
                        pickingDetail.a_picking_serial.Add(pickingSerail);

                        // Both foreign keys are default values here. Each is filled by a different
                        // callback, which is why the row is linked from both sides below.
                        a_delivery_order_serial doSerial = new a_delivery_order_serial
                        {
                            DeliveryOrderDetailId = doDetail.DeliveryOrderDetailId,
                            PickingSerialId = pickingSerail.PickingSerialId,
                            a_picking_serial = pickingSerail
                        };
                        // This link lets the delivery order detail callback set
                        // DeliveryOrderDetailId, and lets the final AlsoBulkInsert find the row.
                        doDetail.a_delivery_order_serial.Add(doSerial);
                        // This link lets the picking serial callback set PickingSerialId on the
                        // delivery order serial.
                        pickingSerail.a_delivery_order_serial.Add(doSerial);
                        // These changes reach the database only through the BulkMerge of
                        // updateSerialList.
                        serial.IsIssued = true;
                        serial.IsActive = false;
                        serial.EncodedEPC = null;
                        updateSerialList.Add(serial);

                        // Quantities are accumulated as negative deltas per bin object and item
                        // master. For example, two serials of item 5 in the same bin with qty 1
                        // and 2 give one entry with TotalQty -3.
                        SummaryModel tmpSummary = updateSummaryList.Find(s => s.Bin == serial.a_bin && s.ItemMasterId == serial.ItemMasterId);
                        if(tmpSummary== null)
                        {
                            SummaryModel tmpS = new SummaryModel
                            {
                                Bin = serial.a_bin,
                                ItemMasterId = serial.ItemMasterId,
                                TotalQty = -serial.Qty
                            };
                            updateSummaryList.Add(tmpS);
                        }
                        else
                        {
                            tmpSummary.TotalQty = tmpSummary.TotalQty - serial.Qty;
                        }

                        // TransactionId is left unset here and is filled in from the inserted
                        // delivery order serials after the bulk insert.
                        TransactionModel tmpTrx = new TransactionModel
                        {
                            ItemSerialId = serial.ItemSerialId,
                            ItemMasterId = serial.ItemMasterId,
                            Qty = serial.Qty,
                            WarehouseId = warehouseId,
                            TransactionType = TransactionType.GeneralIssue
                        };
                        trxList.Add(tmpTrx);
                    }
                    // These adds build the parent-to-child collections that the AlsoBulkInsert
                    // selectors walk and the AfterAction callbacks use to copy new keys downward.
                    deliveryOrder.a_delivery_order_detail.Add(doDetail);
                    picking.a_picking_detail.Add(pickingDetail);
                    order.a_order_detail.Add(orderDetail);
                }
                // The picking and delivery order hang off the order, so inserting orderList
                // reaches the whole graph.
                order.a_picking.Add(picking);
                order.a_delivery_order.Add(deliveryOrder);
                orderList.Add(order);

                // The bulk operations run on the connection of a separate context instance, not on
                // db.
                using (DbConnection conn = new CyrivelDataEntities().Database.Connection)
                {
                    try
                    {
                        // Async flow is enabled so the ambient transaction stays in effect across
                        // the await before Complete. Leaving the block without reaching Complete
                        // rolls the work back.
                        using (var scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        {
                            var context = new DapperPlusContext(conn);
                            // Each mapping follows the same pattern. Identity marks the generated
                            // key column so the inserted key is written back to the entity, Ignore
                            // keeps the child collection out of the column mapping, and
                            // AfterAction copies the new key into each child after an insert or
                            // merge.
                            context.Entity<a_picking_serial>()
                                .Identity(x => x.PickingSerialId)
                                .Ignore(x => x.a_delivery_order_serial)
                                .AfterAction((DapperPlusActionKind ActionType, a_picking_serial x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_delivery_order_serial.ToList().ForEach(s =>
                                        {
                                            s.PickingSerialId = x.PickingSerialId;
                                        });
                                    }
                                });
                            // Propagates DeliveryOrderDetailId to the delivery order serials
                            // attached at the serial loop.
                            context.Entity<a_delivery_order_detail>()
                                .Identity(x => x.DeliveryOrderDetailId)
                                .Ignore(x => x.a_delivery_order_serial)
                                .AfterAction((DapperPlusActionKind ActionType, a_delivery_order_detail x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_delivery_order_serial.ToList().ForEach(s =>
                                        {
                                            s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                                        });
                                    }
                                });
                            // Propagates DeliveryOrderId to the delivery order lines before they
                            // are inserted.
                            context.Entity<a_delivery_order>()
                                .Identity(x => x.DeliveryOrderId)
                                .Ignore(x => x.a_delivery_order_detail)
                                .AfterAction((DapperPlusActionKind ActionType, a_delivery_order x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_delivery_order_detail.ToList().ForEach(s =>
                                        {
                                            s.DeliveryOrderId = x.DeliveryOrderId;
                                        });
                                    }
                                });
                            context.Entity<a_order>()
                                .Identity(x => x.OrderId)
                                .Ignore(x => x.a_delivery_order)
                                .AfterAction((DapperPlusActionKind ActionType, a_order x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_delivery_order.ToList().ForEach(s =>
                                        {
                                            s.OrderId = x.OrderId;
                                        });
                                    }
                                });
                            // Propagates PickingDetailId to the picking serials before they are
                            // inserted.
                            context.Entity<a_picking_detail>()
                                .Identity(x => x.PickingDetailId)
                                .Ignore(x => x.a_picking_serial)
                                .AfterAction((DapperPlusActionKind ActionType, a_picking_detail x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_picking_serial.ToList().ForEach(s =>
                                        {
                                            s.PickingDetailId = x.PickingDetailId;
                                        });
                                    }
                                });
                            // Propagates OrderDetailId to the picking lines, which also need
                            // PickingId from the a_picking mapping.
                            context.Entity<a_order_detail>()
                                .Identity(x => x.OrderDetailId)
                                .Ignore(x => x.a_picking_detail)
                                .AfterAction((DapperPlusActionKind ActionType, a_order_detail x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_picking_detail.ToList().ForEach(s =>
                                        {
                                            s.OrderDetailId = x.OrderDetailId;
                                        });
                                    }
                                });
                            // Propagates PickingId to the picking lines.
                            context.Entity<a_picking>()
                                .Identity(x => x.PickingId)
                                .Ignore(x => x.a_picking_detail)
                                .AfterAction((DapperPlusActionKind ActionType, a_picking x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_picking_detail.ToList().ForEach(s =>
                                        {
                                            s.PickingId = x.PickingId;
                                        });
                                    }
                                });
                            // This is a second mapping for a_order, with a different ignored
                            // collection and child. The mapping below takes over its settings and
                            // also sets OrderId on the picking rows.
                            context.Entity<a_order>()
                                .Identity(x => x.OrderId)
                                .Ignore(x => x.a_picking)
                                .AfterAction((DapperPlusActionKind ActionType, a_order x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_picking.ToList().ForEach(s =>
                                        {
                                            s.OrderId = x.OrderId;
                                        });
                                    }
                                });
                            // This is a third a_order mapping, and it sets OrderId on the order
                            // detail, delivery order and picking rows.
                            context.Entity<a_order>()
                                .Identity(x => x.OrderId)
                                .Ignore(x => x.a_order_detail)
                                .Ignore(x => x.a_delivery_order)
                                .Ignore(x => x.a_picking)
                                .AfterAction((DapperPlusActionKind ActionType, a_order x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_order_detail.ToList().ForEach(s =>
                                        {
                                            s.OrderId = x.OrderId;
                                        });
                                        x.a_delivery_order.ToList().ForEach(s =>
                                        {
                                            s.OrderId = x.OrderId;
                                        });
                                        x.a_picking.ToList().ForEach(s =>
                                        {
                                            s.OrderId = x.OrderId;
                                        });
                                    }
                                });
                            // The insert order is parents before children, so each key is copied
                            // down by a callback before the child rows that need it are written.
                            // Delivery order serials come last because they need both
                            // DeliveryOrderDetailId and PickingSerialId. Moving them before
                            // picking serials would leave PickingSerialId unset.
                            context.BulkInsert(orderList)
                                .AlsoBulkInsert(s => s.a_order_detail)
                                .AlsoBulkInsert(s => s.a_delivery_order)
                                .AlsoBulkInsert(s => s.a_delivery_order.SelectMany(d => d.a_delivery_order_detail))
                                .AlsoBulkInsert(s => s.a_picking)
                                .AlsoBulkInsert(s => s.a_picking.SelectMany(d => d.a_picking_detail))
                                .AlsoBulkInsert(s => s.a_picking.SelectMany(d => d.a_picking_detail).SelectMany(f => f.a_picking_serial))
                                .AlsoBulkInsert(s => s.a_delivery_order.SelectMany(d => d.a_delivery_order_detail).SelectMany(f => f.a_delivery_order_serial));

                            // Writes the issued, inactive and EPC-cleared state of each serial.
                            context.BulkMerge(updateSerialList);
                            // Applies the negative bin and item totals built in the serial loop.
                            InventoryHelper.UpdateSummary2(updateSummaryList, compId);
                            // The delivery order's key was set by the bulk insert, so this reads
                            // back its serials with their picking serials to pair each
                            // DeliveryOrderSerialId with an item serial.
                            var queryDo = db.a_delivery_order_serial.Where(s => s.a_delivery_order_detail.a_delivery_order.DeliveryOrderId == deliveryOrder.DeliveryOrderId).Include(s => s.a_picking_serial).ToList();
                            foreach (var serial in queryDo)
                            {
                                // Matches on item serial id and takes the first transaction found.
                                TransactionModel tmpTrx = trxList.Find(s => s.ItemSerialId == serial.a_picking_serial.ItemSerialId);
                                if(tmpTrx!= null)
                                {
                                    tmpTrx.TransactionId = serial.DeliveryOrderSerialId;
                                }
                            }
                            // Writes the general issue transactions with the shared timestamp
                            // taken before the loop.
                            InventoryHelper.UpdateSerialTransaction(currentTime, trxList, userId);

                            await logger.LogAsync(compId, "TransactionCommit", "Decom succesfully and order "+order.RefNo+" created");
                            // Reached only if every step above succeeded. Only then is the
                            // transaction committed.
                            scope.Complete();
                        }
                    }
                    catch (Exception dbEx)
                    {
                        // The rollback is logged and the exception rethrown, so the outer catch
                        // turns it into the failure response.
                        logger.ExceptionLog(compId, "TransactionRollback", dbEx);
                        throw;
                    }
                }
                // Reached only when the transaction block finished without an exception.
                response.Success = true;
                return response;
            }
            catch (Exception ex)
            {
                // The exception message is both returned to the caller and logged.
                response.Success = false;
                response.Message = ex.Message;
                await logger.LogAsync(compId, "ExceptionError", response.Message);
                return response;
            }
        }
    }
}
