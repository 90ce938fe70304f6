/*
 * Moves picked item serials from one sub-warehouse to another in a single call, recording the move
 * as an order that is already picked and issued. It loads the matching a_item_serial rows, shifts
 * quantities in memory from source-sub-warehouse rows to destination rows (adding destination rows
 * where none exist), then builds an order graph: picking, delivery order, and their detail and
 * serial children. A Dapper Plus context is set up so that after a parent row is inserted or
 * updated, its generated identity is copied into the foreign-key fields of its child objects. The
 * stock rows and the order graph are written in one transaction on the same connection, after
 * which a notification and an optional integration call are started without being awaited.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.Transactions;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;
using Cyrivel.Data;
using JsonDataClass;
using MongoDB.Driver;
using Dapper;
using MySql.Data.MySqlClient;
using System.Data;
using Serilog;
using Z.Dapper.Plus;
using static Cyrivel.Core.V2.DeadlockResilience.DapperExtensions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Picking
    {
        public static JsonBatchResponse CreatePelvilixSubWarehouseTransferPicking_V2(int userId, int compId, string ipAddress, string userName, JsonItemSerialList pickingList)
        {
            // The same response object is returned from both branches, so it must be filled before
            // the method ends.
            var batchResponse = new JsonBatchResponse();
            var Logger = new LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "CreatePelvilixSubWarehouseTransferPicking", CompId = compId };
            var LoggerV1 = new Cyrivel.Core.Helpers.LogHelper { Controller = "Picking", ClientIP = ipAddress, Username = userName, Action = "CreatePelvilixSubWarehouseTransferPicking" };
            // Read before the connection opens; only its EnableIntegration flag is used, after the
            // commit.
            var company = StandardHelper.GetCompany(compId);
            DbContext DBContext = new CyrivelDataEntities();
            // All Dapper queries and Dapper Plus writes share this one connection, which lets the
            // writes at 329 and 331 join the transaction begun at 323.
            using (var connection = DBContext.Database.Connection)
            {
                // Opened explicitly because BeginTransaction needs an open connection.
                pipeline.Execute(() => connection.Open());

                var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                var logDescription = new List<string>();
                var transactions = new List<Cyrivel.Core.V2.Models.TransactionModel>();
                var summaries = new List<Cyrivel.Core.V2.Models.SummaryModel>();
                // Stays null until the query at 123 succeeds; the check at 126 picks which branch
                // runs.
                List<a_item_serial> result = null;

                var context = new DapperPlusContext(connection);
                // Each hook copies a parent's new identity into its children after the parent is
                // saved. Example: a picking serial inserted with PickingSerialId 501 sets
                // PickingSerialId = 501 on every one of its delivery order serials, so those
                // serials must be saved after it.
                context.Entity<a_picking_serial>().Identity(x => x.PickingSerialId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_delivery_order_serial.ToList().ForEach(s =>
                        {
                            s.PickingSerialId = x.PickingSerialId;
                        });
                    }
                });
                // Delivery order serials also take DeliveryOrderDetailId from here, so a serial
                // has two parents whose keys must both be filled before it is written.
                context.Entity<a_delivery_order_detail>().Identity(x => x.DeliveryOrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_delivery_order_serial.ToList().ForEach(s =>
                        {
                            s.DeliveryOrderDetailId = x.DeliveryOrderDetailId;
                        });
                    }
                });
                context.Entity<a_delivery_order>().Identity(x => x.DeliveryOrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_delivery_order_detail.ToList().ForEach(s =>
                        {
                            s.DeliveryOrderId = x.DeliveryOrderId;
                        });
                    }
                });
                // Picking serials get PickingDetailId here; picking details in turn get
                // OrderDetailId from the hook at 82 and PickingId from the hook at 92.
                context.Entity<a_picking_detail>().Identity(x => x.PickingDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_picking_serial.ToList().ForEach(s =>
                        {
                            s.PickingDetailId = x.PickingDetailId;
                        });
                    }
                });
                context.Entity<a_order_detail>().Identity(x => x.OrderDetailId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_picking_detail.ToList().ForEach(s =>
                        {
                            s.OrderDetailId = x.OrderDetailId;
                        });
                    }
                });
                context.Entity<a_picking>().Identity(x => x.PickingId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_picking_detail.ToList().ForEach(s =>
                        {
                            s.PickingId = x.PickingId;
                        });
                    }
                });
                // The order is the root of the graph: its key fans out to its pickings, order
                // details and delivery orders.
                context.Entity<a_order>().Identity(x => x.OrderId).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Update)
                    {
                        x.a_picking.ToList().ForEach(s =>
                        {
                            s.OrderId = x.OrderId;
                        });
                        x.a_order_detail.ToList().ForEach(s =>
                        {
                            s.OrderId = x.OrderId;
                        });
                        x.a_delivery_order.ToList().ForEach(s =>
                        {
                            s.OrderId = x.OrderId;
                        });
                    }
                });

                pipeline.Execute(() =>
                {
                    // Dapper expands the list into an IN parameter list. The same serial can have
                    // several rows, one per sub-warehouse, so result may hold more rows than there
                    // are distinct serials.
                    result = connection.Query<a_item_serial>($@"select * from a_item_serial a where a.Serial in @Serial;", new { Serial = pickingList.ItemSerialList.Select(x => x.Serial).Distinct().ToList() }).ToList();
                });

                if (result != null)
                {
                    foreach (var srl in pickingList.ItemSerialList)
                    {
                        // Takes whichever matching row comes first, which need not be the
                        // source-sub-warehouse row.
                        var serial = result.FirstOrDefault(x => x.Serial == srl.Serial);
                        // Serials with no row are skipped without any error or message.
                        if (serial == null) continue;
                        if (serial.ReservedFlag == true)
                        {
                            // A serial of 24 characters or more is a non-bin item
                            if (serial.Serial.Length >= 24)
                            {
                                // Only long serials have their whole row moved; shorter reserved
                                // serials keep their sub-warehouse and rely on the quantity shift
                                // below.
                                serial.UpdatedDate = DateTime.Now;
                                serial.SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId;
                            }

                            // Add Non-Bin Unreserved In Stock to Destination SubWarehouse
                            var remainingSerial = result.FirstOrDefault(x => x != serial && x.Serial == srl.Serial && x.SubWarehouseId == pickingList.SubWarehouse.WarehouseId);
                            // A second row of the same serial in the source sub-warehouse is found
                            // by reference inequality, so the row from 130 is never picked again
                            // here.
                            if (remainingSerial != null)
                            {
                                // The reserved row's own Qty is moved, not the requested quantity.
                                // Example: source row 10, reserved row 3, so the source drops to 7
                                // and the destination gains 3.
                                remainingSerial.Qty = remainingSerial.Qty - serial.Qty;
                                // Removing and re-adding the same instance keeps the values
                                // already changed in place; it only moves the row to the end of
                                // the list before the merge.
                                result.Remove(remainingSerial);
                                result.Add(remainingSerial);
                                // Excludes both rows already handled so that the destination row
                                // cannot be one of them.
                                var updDstSubWarehouseAMS = result.FirstOrDefault(x => x != serial && x != remainingSerial && x.Serial == srl.Serial && x.SubWarehouseId == pickingList.DestinationSubWarehouse.WarehouseId);
                                if (updDstSubWarehouseAMS != null)
                                {
                                    updDstSubWarehouseAMS.Qty = updDstSubWarehouseAMS.Qty + serial.Qty;
                                    result.Remove(updDstSubWarehouseAMS);
                                    result.Add(updDstSubWarehouseAMS);
                                }
                                else
                                {
                                    // The new destination row copies bin, item and unit of measure
                                    // from the source row and has no identity value, so the merge
                                    // at 329 adds it as a new row.
                                    result.Add(new a_item_serial { Serial = remainingSerial.Serial, EncodedEPC = remainingSerial.Serial, Qty = serial.Qty, IsReceived = true, ReceivedBy = userId, ReceivedDate = DateTime.Now, BinId = remainingSerial.BinId, ItemMasterId = remainingSerial.ItemMasterId, ItemUomId = remainingSerial.ItemUomId, CreatedBy = userId, CreatedDate = DateTime.Now, PrintedCount = 0, IsActive = true, UpdatedDate = DateTime.Now, SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId });
                                }
                            }
                        }
                        else
                        {
                            // Unreserved serials move the requested srl.Qty. Example: source 10,
                            // request 4, so the source becomes 6, and an existing destination row
                            // of 2 becomes 6; with no destination row, a new row of 4 is added.
                            var oriItemMasterSerial = result.FirstOrDefault(x => x.Serial == srl.Serial && x.SubWarehouseId == pickingList.SubWarehouse.WarehouseId);
                            if (oriItemMasterSerial != null)
                            {
                                oriItemMasterSerial.Qty = oriItemMasterSerial.Qty - srl.Qty;
                                result.Remove(oriItemMasterSerial);
                                result.Add(oriItemMasterSerial);
                                var itemMasterSerial = result.FirstOrDefault(x => x != oriItemMasterSerial && x.Serial == srl.Serial && x.SubWarehouseId == pickingList.DestinationSubWarehouse.WarehouseId);
                                if (itemMasterSerial != null)
                                {
                                    itemMasterSerial.Qty = itemMasterSerial.Qty + srl.Qty;
                                    result.Remove(itemMasterSerial);
                                    result.Add(itemMasterSerial);
                                }
                                else
                                {
                                    result.Add(new a_item_serial { Serial = oriItemMasterSerial.Serial, EncodedEPC = oriItemMasterSerial.Serial, Qty = srl.Qty, IsReceived = true, ReceivedBy = userId, ReceivedDate = DateTime.Now, BinId = oriItemMasterSerial.BinId, ItemMasterId = oriItemMasterSerial.ItemMasterId, ItemUomId = oriItemMasterSerial.ItemUomId, CreatedBy = userId, CreatedDate = DateTime.Now, PrintedCount = 0, IsActive = true, UpdatedDate = DateTime.Now, SubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId });
                                }
                            }
                        }
                    }

                    // One reference number is shared by the order, the picking and the delivery
                    // order.
                    var refno = StandardHelper.GetOrderNumber(true, false, false);
                    // Created with approved, picked and issued flags already set, so no later
                    // picking or issuing step is needed.
                    var order = new a_order
                    {
                        RefNo = refno,
                        CompanyId = compId,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        IsTransfer = false,
                        IsLoan = false,
                        IsApproved = true,
                        IsRejected = false,
                        SubWarehouseId = pickingList.SubWarehouse.WarehouseId,
                        DestinationSubWarehouseId = pickingList.DestinationSubWarehouse.WarehouseId,
                        DocType = "DODN",
                        IsActive = true,
                        IsReserved = false,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsCancelled = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now
                    };
                    // order.OrderId still holds its default value here; the real key is written by
                    // the hook at 102 when the order is saved.
                    var pckorder = new a_picking
                    {
                        RefNo = refno,
                        WarehouseId = pickingList.Warehouse.WarehouseId,
                        DocType = "DODN",
                        IsActive = true,
                        IsPicked = true,
                        IsIssuedDO = true,
                        IsIssued = true,
                        IsClosed = false,
                        IsCancelled = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        PickedBy = userId,
                        PickedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order.OrderId,
                        UpdatedBy = userId,
                        UpdatedDate = DateTime.Now
                    };
                    // Same as the picking: OrderId is filled later by the a_order hook.
                    var deliveryorder = new a_delivery_order
                    {
                        DeliveryRefNo = refno,
                        IsTransfer = order.IsTransfer,
                        IsActive = true,
                        IsIssued = true,
                        IsReceived = true,
                        IsPutaway = false,
                        IsLoan = false,
                        IsReturn = false,
                        IsClosed = false,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        IssuedBy = userId,
                        IssuedDate = DateTime.Now,
                        OrderId = order.OrderId,
                        SyncUpdatedDate = DateTime.Now
                    };

                    // STEP 2: Group By and summaries insert order_detail - Picking detail summary
                    var orderDetails = pickingList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select((grp, index) => new a_order_detail
                    {
                        ItemMasterId = grp.Key.ItemMasterId.Value,
                        ItemUomId = grp.Key.ItemUomId.Value,
                        Qty = grp.Sum(y => y.Qty),
                        PickedQty = grp.Sum(y => y.Qty),
                        IssuedDOQty = grp.Sum(y => y.Qty),
                        IssuedQty = grp.Sum(y => y.Qty),
                    }).ToList();

                    // Each order detail gets exactly one picking detail with the same four
                    // quantities, linked both to the detail and to the picking.
                    foreach (var orderDetail in orderDetails)
                    {
                        orderDetail.a_picking_detail.Add(new a_picking_detail
                        {
                            Qty = orderDetail.Qty,
                            PickedQty = orderDetail.PickedQty,
                            IssuedDOQty = orderDetail.IssuedDOQty,
                            IssuedQty = orderDetail.IssuedQty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            a_order_detail = orderDetail,
                            a_picking = pckorder,
                            UpdatedDate = DateTime.Now,
                            UpdatedBy = userId
                        });
                    }

                    // STEP 3: insert picking_detail History - Picking detail history summary
                    var pickingDetails = orderDetails.SelectMany(x => x.a_picking_detail).Distinct().ToList();
                    foreach (var dtl in pickingDetails)
                    {
                        // Request lines are matched to the detail by ItemMasterId only; each
                        // matching line yields one picking serial.
                        var pickingSerials = pickingList.ItemSerialList.Where(x => x.ItemMasterId == dtl.a_order_detail.ItemMasterId).Select(x => new a_picking_serial
                        {
                            a_picking_detail = dtl
                        }).ToList();

                        // Each picking serial carries one delivery order serial marked received,
                        // so both rows trace back to the same picking detail.
                        foreach (var s in pickingSerials.ToList())
                        {
                            s.a_delivery_order_serial.Add(new a_delivery_order_serial
                            {
                                a_picking_serial = s,
                                LastSyncedDate = DateTime.Now,
                                IsReceived = true
                            });
                        }
                        // Replaces the collection rather than appending to it, so running this
                        // loop again would not duplicate serials.
                        dtl.a_picking_serial = pickingSerials.ToList();
                    }
                    pckorder.a_picking_detail = pickingDetails.ToList();
                    // Flattened so that the delivery order serials can be regrouped by order
                    // detail below.
                    var deliveryorderSerials = pckorder.a_picking_detail.SelectMany(x => (x.a_picking_serial).SelectMany(v => v.a_delivery_order_serial)).ToList();

                    // Built in the same order as orderDetails, which the index lookup at 313
                    // depends on.
                    var deliveryorderDetails = orderDetails.Select(x => new a_delivery_order_detail
                    {
                        ItemMasterId = x.ItemMasterId,
                        Qty = x.Qty,
                        ReceivedQty = x.Qty,
                        SyncUpdatedDate = DateTime.Now
                    }).ToList();
                    foreach (var dtl in deliveryorderDetails)
                    {
                        // IndexOf pairs each delivery detail with the order detail at the same
                        // position. Example: the detail at index 1 takes the serials whose picking
                        // serial traces back to orderDetails[1], compared by reference.
                        dtl.a_delivery_order_serial = deliveryorderSerials.Where(x => x.a_picking_serial.a_picking_detail.a_order_detail == orderDetails[deliveryorderDetails.IndexOf(dtl)]).ToList();
                    }

                    // Everything hangs off the order so that saving the order reaches the whole
                    // graph through the hooks.
                    deliveryorder.a_delivery_order_detail = deliveryorderDetails.ToList();
                    order.a_order_detail = orderDetails;
                    order.a_picking.Add(pckorder);
                    order.a_delivery_order.Add(deliveryorder);

                    // transact (inserts)
                    //Transaction to protect against dead lock
                    using (var transaction = connection.BeginTransaction())
                    {
                        pipeline.Execute(() =>
                        {
                            if (result != null)
                            {
                                // BulkMerge updates the existing serial rows and inserts the new
                                // destination rows created above.
                                context.BulkMerge(result);
                            }
                            context.Update(order);
                        });
                        // Reached only if the pipeline call returns. If it throws, the transaction
                        // is disposed without a commit and the exception leaves the method.
                        transaction.Commit();
                    }

                    // Set only after the commit, so success means both writes were stored.
                    batchResponse.Success = true;
                    batchResponse.Message = "Successfully picked for transfer";
                    // Started without awaiting, so the response does not wait for the
                    // notification, and a failure in it is not reported to the caller.
                    Task.Run(async () =>
                    {
                        await StandardHelper.SendPickingFCMNotification(compId, order, pickingDetails.ToList());
                    });
                    // The integration call is only started for companies with integration enabled,
                    // and like the notification it is not awaited.
                    if (company.EnableIntegration)
                    {
                        Task.Run(async () =>
                        {
                            await StandardHelper.SendPickingIntegrationAsync(compId, order, pickingDetails.ToList());
                        });
                    }
                }
                else
                {
                    // Success is still true on this path, so callers must read Message to tell
                    // that nothing was written.
                    batchResponse.Success = true;
                    batchResponse.Message = "Serials not found";
                }
            }
            // The response is returned after the connection's using block has ended.
            return batchResponse;
        }
    }
}
