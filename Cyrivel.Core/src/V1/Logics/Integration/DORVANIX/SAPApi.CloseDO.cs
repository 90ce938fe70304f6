/*
 * Closes a delivery order by marking the delivery order, its order, the active pickings and the
 * eligible picked serials as issued, and by booking each qualifying serial as stock out of its
 * source bin. When the destination warehouse matches the configured warehouse code, or does not
 * track inventory, the same pass also puts the serial into the destination's receiving staging bin
 * and marks it received. All changes are first made on the loaded entity graph and gathered into
 * local lists. They are then written with Dapper Plus bulk operations inside one new transaction
 * scope, after which bin, zone and warehouse summaries are recomputed for every bin and item
 * touched. Any exception rolls the scope back and comes back as a failed response rather than a
 * thrown error.
 */
#region Namespaces

using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using CyrivelEnums = Cyrivel.Data.Model.Enums;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using Newtonsoft.Json;
using Serilog.Context;
using Cyrivel.Core.V2.DeadlockResilience;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

#endregion

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Expects existDO to come with its order, pickings, order details, picking details,
        /// picking serials, item serials (with bin, zone and warehouse) and delivery order details
        /// already reachable through navigation properties, because every step reads through them.
        /// Of data, only OrderNumber and DocType are read, and only for response and log text. The
        /// method returns a response in both the success and failure paths and does not rethrow.
        /// </summary>
        private async Task<DetailedResponseFormat> CloseDO(int compId, int userId, DorvanixOrderStatusJson data, Cyrivel.Core.V2.Helpers.LogHelper logger,
        CyrivelDataEntities db, a_delivery_order existDO, string dONumber)
        {
            // This placeholder is replaced in both the success path and the catch block, so
            // callers never receive it unchanged.
            var resp = new DetailedResponseFormat();
            // These lists gather serials to bulk update, unique bin, item and UOM keys for summary
            // recounts, and serial transactions. The "Zalora" lists hold only the destination
            // staging-bin side.
            var dapperItemSerial = new List<a_item_serial>();
            var dapperBinSummaries = new List<SummaryModelSimple>();
            var dapperZaloraBinSummaries = new List<SummaryModelSimple>();
            var dapperSerialTransactions = new List<TransactionModel>();
            var dapperZaloraSerialTransactions = new List<TransactionModel>();
            // These defaults decide the orders with no destination warehouse: the serial is never
            // treated as received at the destination, so destReceivingStagingBin is never used
            // while it is null.
            a_bin destReceivingStagingBin = null;
            bool isDestZalora = false;
            bool isDestTrackInventory = true;

            if (existDO.a_order.DestinationWarehouseId != null)
            {
                // The receiving staging bin of the destination is needed before the loop, because
                // serials may be moved into it while the serials are being processed.
                destReceivingStagingBin =
                    await Cyrivel.Core.V2.Helpers.StandardHelper.GetStagingBinLocationWithConnAsync(existDO.a_order.DestinationWarehouseId.Value,
                    true, false, false);

                // The configured warehouse code is read per company, with a fallback default. A
                // destination whose code matches it gets immediate stock-in at the staging bin.
                string zaloraCode = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(compId,
                    SystemParameter.Warehouse_WarehouseCode, "4205");
                if (Cyrivel.Core.V2.Helpers.StandardHelper.GetWarehouseCode((int)existDO.a_order.DestinationWarehouseId) == zaloraCode)
                {
                    isDestZalora = true;
                }
                var destWarehouse = await db.a_warehouse.FindAsync(existDO.a_order.DestinationWarehouseId);
                // A destination that does not track inventory also takes the immediate-receive
                // branch below, but it gets no stock-in transaction.
                isDestTrackInventory = destWarehouse.IsTrackInventory;
            }

            // One user and the current time are stamped as issuer on the delivery order and as
            // picker, DO issuer and issuer on the order. Each DateTime.Now call is separate, so
            // the times can differ by a few ticks.
            existDO.IsIssued = true;
            existDO.IssuedBy = userId;
            existDO.IssuedDate = DateTime.Now;

            existDO.a_order.IsPicked = true;
            existDO.a_order.PickedBy = userId;
            existDO.a_order.PickedDate = DateTime.Now;
            existDO.a_order.IsIssuedDO = true;
            existDO.a_order.IssuedDOBy = userId;
            existDO.a_order.IssuedDODate = DateTime.Now;
            existDO.a_order.IsIssued = true;
            existDO.a_order.IssuedBy = userId;
            existDO.a_order.IssuedDate = DateTime.Now;

            // Inactive pickings keep their flags. Each active picking gets the delivery order
            // number as its remark.
            foreach (var existPicking in existDO.a_order.a_picking.Where(s => s.IsActive))
            {
                existPicking.IsPicked = true;
                existPicking.PickedBy = userId;
                existPicking.PickedDate = DateTime.Now;
                existPicking.IsIssuedDO = true;
                existPicking.IssuedDOBy = userId;
                existPicking.IssuedDODate = DateTime.Now;
                existPicking.IsIssued = true;
                existPicking.IssuedBy = userId;
                existPicking.IssuedDate = DateTime.Now;
                existPicking.Remark = dONumber;
            }

            #region Serial
            // Walks order detail, then picking detail, then picking serial. The issued quantities
            // are recomputed bottom-up at each level after its children are done.
            foreach (var orderDetail in existDO.a_order.a_order_detail.Where(s => s.IsActive))
            {
                foreach (var pickingDetail in orderDetail.a_picking_detail.Where(s => s.IsActive))
                {
                    // Check Serial
                    foreach (var pickingSerial in pickingDetail.a_picking_serial.Where(s => s.IsActive && s.IsPicked && !s.IsIssued))
                    {
                        // These flags are set even when no delivery order serial exists or the
                        // stock checks below fail, so the picking serial still counts toward the
                        // issued quantities.
                        pickingSerial.IsIssuedDO = true;
                        pickingSerial.IssuedDOBy = userId;
                        pickingSerial.IssuedDODate = DateTime.Now;
                        pickingSerial.IsIssued = true;
                        pickingSerial.IssuedBy = userId;
                        pickingSerial.IssuedDate = DateTime.Now;

                        // Add Delivery
                        var deliverySerial = pickingSerial.a_delivery_order_serial.FirstOrDefault();
                        // A picking serial with no linked delivery order serial is marked issued
                        // but causes no stock movement, no serial update and no summary recount.
                        if (deliverySerial != null)
                        {
                            // Serial Update
                            var existSerial = pickingSerial.a_item_serial;

                            // E-commerce orders compare warehouses by EntityId, through
                            // a_warehouse1. Other order types compare the serial bin's WarehouseId
                            // with the order's own WarehouseId.
                            bool isSerialWarehouseSameAsSO = true;
                            if (existDO.a_order.DocType == nameof(CyrivelEnums.OrderTransactionType.ECOM))
                            {
                                isSerialWarehouseSameAsSO = existSerial.a_bin.a_zone.a_warehouse.EntityId == existDO.a_order.a_warehouse1.EntityId; // use entity id cos d2d serial id & d2d so id are different
                            }
                            else
                            {
                                isSerialWarehouseSameAsSO = existSerial.a_bin.a_zone.WarehouseId == existDO.a_order.WarehouseId;
                            }

                            // Only a serial that is still picked and sits in the order's warehouse
                            // is moved. Others are left unchanged and are not added to
                            // dapperItemSerial.
                            if (existSerial.IsPicked && isSerialWarehouseSameAsSO)
                            {
                                existSerial.IsIssued = true;
                                existSerial.IsSold = false;
                                // For transfers the serial leaves the received state and goes into
                                // transit until the destination receives it, unless the staging
                                // branch below overrides these flags.
                                if (existDO.a_order.IsTransfer)
                                {
                                    existSerial.IsReceived = false;
                                    existSerial.IsTransferTransit = true;
                                }

                                // The bin is read again with its zone through Dapper on the
                                // context's own connection. The zone is mapped onto the bin, with
                                // splitOn at ZoneId, so that WarehouseId is available for the
                                // summary key.
                                var serialDb = db.Database.Connection;

                                var binResults = await serialDb.QueryAsync<a_bin, a_zone, a_bin>(
                                $"select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId", (bin, zone) =>
                                {
                                    bin.a_zone = zone;
                                    return bin;
                                }, new { BinId = existSerial.BinId }, splitOn: "ZoneId");

                                var serialBin = binResults.FirstOrDefault();

                                // Each bin, item master and item UOM combination is kept once. For
                                // example, two serials of item 7, UOM 2, both in bin 10, add a
                                // single key, and that key is later recounted once.
                                if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId &&
                                s.ItemMasterId == existSerial.ItemMasterId &&
                                s.ItemUomId == existSerial.ItemUomId) == null)
                                {
                                    dapperBinSummaries.Add(new SummaryModelSimple()
                                    {
                                        BinDetail = new BinDetailSimple()
                                        {
                                            BinId = serialBin.BinId,
                                            ZoneId = serialBin.ZoneId,
                                            WarehouseId = serialBin.a_zone.WarehouseId
                                        },
                                        ItemMasterId = (int)existSerial.ItemMasterId,
                                        ItemUomId = (int)existSerial.ItemUomId
                                    });
                                }

                                // Remove from bin
                                dapperSerialTransactions.Add(new TransactionModel()
                                {
                                    ItemSerialId = existSerial.ItemSerialId,
                                    ItemMasterId = existSerial.ItemMasterId,
                                    Qty = -1 * existSerial.Qty,
                                    WarehouseId = existSerial.a_bin.a_zone.WarehouseId,
                                    TransactionType = TransactionType.StockOut,
                                    TransactionId = deliverySerial.DeliveryOrderSerialId,
                                    Remark = existDO.DeliveryRefNo,
                                    IsDeliveryOrderSerial = true,
                                });

                                // Add to Destination's receiving staging bin
                                if (isDestZalora || !isDestTrackInventory) // zalora or no track inv
                                {
                                    // The serial is moved into the destination staging bin here,
                                    // before any later stock-in is booked, and the source key was
                                    // captured above from the bin the serial held before the move.
                                    existSerial.BinId = destReceivingStagingBin.BinId;
                                    existSerial.IsReceived = true;

                                    if (!isDestTrackInventory && !isDestZalora)
                                    {
                                        existSerial.IsReceived = false; // towards another d2d dest, hence new m2m dest will check to receive when they receive the stuff
                                        existSerial.IsActive = true; // otherwise it will become same in and out, and inventory take care of it
                                    }

                                    // Clearing the issued, transit and picked flags makes the
                                    // moved serial look like settled stock in the staging bin, and
                                    // it records who received it and when.
                                    existSerial.IsIssued = false;
                                    existSerial.IsTransferTransit = false;
                                    existSerial.IsPicked = false;
                                    existSerial.ReceivedBy = userId;
                                    existSerial.ReceivedDate = DateTime.Now;

                                    deliverySerial.IsReceived = true;
                                    deliverySerial.ReceivedDate = DateTime.Now;
                                    deliverySerial.ReceivedBy = userId;

                                    // Deduct DO Qty
                                    deliverySerial.a_delivery_order_detail.ReceivedQty += existSerial.Qty;

                                    // The same one-key-per-bin-item-UOM rule as the source list,
                                    // but always keyed on the destination staging bin.
                                    if (dapperZaloraBinSummaries.Find(s => s.BinDetail.BinId == destReceivingStagingBin.BinId &&
                                    s.ItemMasterId == existSerial.ItemMasterId &&
                                    s.ItemUomId == existSerial.ItemUomId) == null)
                                    {
                                        dapperZaloraBinSummaries.Add(new SummaryModelSimple()
                                        {
                                            BinDetail = new BinDetailSimple()
                                            {
                                                BinId = destReceivingStagingBin.BinId,
                                                ZoneId = destReceivingStagingBin.ZoneId,
                                                WarehouseId = destReceivingStagingBin.a_zone.WarehouseId
                                            },
                                            ItemMasterId = (int)existSerial.ItemMasterId,
                                            ItemUomId = (int)existSerial.ItemUomId
                                        });
                                    }

                                    // Only the configured-code destination gets a positive
                                    // stock-in transaction. A non-tracking destination gets the
                                    // bin move and summary key but no transaction.
                                    if (isDestZalora)
                                    {
                                        dapperZaloraSerialTransactions.Add(new TransactionModel()
                                        {
                                            ItemSerialId = existSerial.ItemSerialId,
                                            ItemMasterId = existSerial.ItemMasterId,
                                            Qty = existSerial.Qty,
                                            WarehouseId = destReceivingStagingBin.a_zone.WarehouseId,
                                            TransactionType = TransactionType.StockIn,
                                            TransactionId = deliverySerial.DeliveryOrderSerialId,
                                            Remark = existDO.DeliveryRefNo,
                                            IsDeliveryOrderSerial = true,
                                        });
                                    }
                                }

                                // The list holds only serials that passed the picked and
                                // same-warehouse check, and it is bulk updated later in one call.
                                dapperItemSerial.Add(existSerial);
                            }
                        }

                    }

                    // The sum covers every active, picked and issued serial, including ones issued
                    // earlier. For example, one serial issued before plus two issued now, each Qty
                    // 1, gives IssuedQty 3.
                    pickingDetail.IssuedQty = pickingDetail.a_picking_serial.Where(s => s.IsActive && s.IsPicked && s.IsIssued).Sum(s => s.Qty);
                    pickingDetail.UpdatedBy = userId;
                    pickingDetail.UpdatedDate = DateTime.Now;
                }

                // Sums the picking details' IssuedQty values just recomputed above, so the step
                // relies on the inner loop finishing first.
                orderDetail.IssuedQty = orderDetail.a_picking_detail.Where(s => s.IsActive).Sum(s => s.IssuedQty);
                orderDetail.UpdatedBy = userId;
                orderDetail.UpdatedDate = DateTime.Now;

                // The delivery order detail is matched on ItemMasterId alone, and its Qty is
                // overwritten with the order detail's issued total.
                var deliveryDetail = existDO.a_delivery_order_detail.FirstOrDefault(s => s.ItemMasterId == orderDetail.ItemMasterId);
                if (deliveryDetail != null)
                {
                    deliveryDetail.Qty = orderDetail.IssuedQty;
                }
            }
            #endregion

            // Update DO
            if (isDestZalora || !isDestTrackInventory)
            {
                existDO.IsReceived = true;
                existDO.ReceivedBy = userId;
                existDO.ReceivedDate = DateTime.Now;
            }

            try
            {
                // The five-minute timeout covers all bulk writes and summary recounts inside the
                // scope.
                var transactionOptions = new System.Transactions.TransactionOptions()
                {
                    Timeout = TimeSpan.FromMinutes(5)
                };

                var connection = db.Database.Connection;

                // RequiresNew opens a separate transaction. Async flow is enabled so that the
                // awaits below stay inside it. If the using block is left without Complete,
                // everything written here is rolled back.
                using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew,
                transactionOptions, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    // Maps each summary and summary-log entity to its table and identity column.
                    // The log collections are ignored on the parent so they are written only
                    // through AlsoBulkMerge.
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);

                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                            {
                                // After a summary row is inserted or merged, its new identity is
                                // copied into each child log, so the log rows merged next carry
                                // the correct foreign key.
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert
                                || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList()
                                    .ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                        context.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_zone_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert
                                || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList()
                                    .ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });


                        context.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((Z.Dapper.Plus.DapperPlusActionKind ActionType, a_bin_summary x) =>
                            {
                                if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert
                                || ActionType == Z.Dapper.Plus.DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList()
                                    .ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });


                        // Writes in a fixed order: the order graph, then the delivery order graph,
                        // then the changed serials, then the stock transactions. The transactions
                        // are written after the serial rows they refer to.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            // Update Order
                            context.BulkUpdate(existDO.a_order)
                            .AlsoBulkUpdate(s => s.a_picking)
                            .ThenBulkUpdate(s => s.a_order_detail)
                            .ThenBulkUpdate(s => s.a_picking_detail)
                            .ThenBulkUpdate(s => s.a_picking_serial);

                            // Update D DO
                            context.BulkUpdate(existDO)
                            .ThenBulkUpdate(s => s.a_delivery_order_detail)
                            .ThenBulkUpdate(s => s.a_delivery_order_serial);

                            // Update Serial
                            context.BulkUpdate(dapperItemSerial);

                            // Update Transactions
                            if (dapperSerialTransactions.Count > 0)
                            {
                                // The first argument is a timestamp down to milliseconds in
                                // yyyyMMddHHmmssfff form, built once for each call.
                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions,
                                userId, connection, context);
                            }

                            // Check if destination is zalora
                            if (isDestZalora || !isDestTrackInventory)
                            {
                                // This list is filled only for the configured-code destination, so
                                // for a non-tracking destination the count check skips the call.
                                if (dapperZaloraSerialTransactions.Count > 0)
                                {
                                    InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperZaloraSerialTransactions,
                                    userId, connection, context);
                                }
                            }
                        });

                        try
                        {
                            // Summaries are recomputed after the bulk writes, on the same
                            // connection inside the open transaction, so the counts reflect the
                            // serials just moved. Bin rows come first, then zone and warehouse
                            // rows are derived from the same key list.
                            if (dapperBinSummaries.Any())
                            {
                                var inventorySumary = new InventorySummary()
                                {
                                    BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection)
                                    .ConfigureAwait(false),
                                };

                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.BinSummaryList)
                                    .AlsoBulkMerge(s => s.a_bin_summary_log);
                                }

                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries,
                                connection)
                                .ConfigureAwait(false);

                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.ZoneSummaryList)
                                    .AlsoBulkMerge(s => s.a_zone_summary_log);
                                }

                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(
                                dapperBinSummaries,
                                connection)
                                .ConfigureAwait(false);

                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                    .AlsoBulkMerge(s => s.a_warehouse_summary_log);
                                }
                            }

                            // The destination staging-bin keys are recounted the same way as the
                            // source keys, but only when the immediate-receive branch ran.
                            if (isDestZalora || !isDestTrackInventory)
                            {
                                if (dapperZaloraBinSummaries.Any())
                                {
                                    var inventorySumary = new InventorySummary()
                                    {
                                        BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperZaloraBinSummaries, connection)
                                        .ConfigureAwait(false),
                                    };

                                    if (inventorySumary.BinSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.BinSummaryList)
                                        .AlsoBulkMerge(s => s.a_bin_summary_log);
                                    }

                                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperZaloraBinSummaries,
                                    connection)
                                    .ConfigureAwait(false);

                                    if (inventorySumary.ZoneSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.ZoneSummaryList)
                                        .AlsoBulkMerge(s => s.a_zone_summary_log);
                                    }

                                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(
                                    dapperZaloraBinSummaries,
                                    connection)
                                    .ConfigureAwait(false);

                                    if (inventorySumary.WarehouseSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                        .AlsoBulkMerge(s => s.a_warehouse_summary_log);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Both key lists are logged to show which summaries failed. The
                            // rethrow reaches the outer catch, so the scope is never completed and
                            // rolls back.
                            logger.LogUpdateSummaryException(ex, dapperBinSummaries);
                            logger.LogUpdateSummaryException(ex, dapperZaloraBinSummaries);
                            throw;
                        }
                    }

                    // Complete only marks the scope to commit. The commit happens when the using
                    // block disposes the scope, and an error thrown then is also caught below.
                    scope.Complete();
                    resp = new DetailedResponseFormat()
                    {
                        Identifier = data.OrderNumber,
                        Success = true,
                        Message = $"{data.DocType} Order ({data.OrderNumber}) is issued"
                    };
                }

                // This log entry is written after the scope has closed, so it is not part of the
                // transaction.
                await logger.LogAsync(compId, "CloseDO", $"{data.DocType} Order ({data.OrderNumber}) is issued.");
            }
            catch (Exception ex)
            {
                // The exception is written both to the given logger and to Serilog. The order
                // number and document type are attached as structured properties.
                logger.ExceptionLog(compId, "CloseDO", ex);
                Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, $"Order Number: {{RefNo1}}, Doc Type: {{RefNo2}} hit an exception error", data.OrderNumber, data.DocType);

                // The caller gets a failure response instead of an exception. The in-memory
                // entities keep the flags set above, even though the database writes were rolled
                // back.
                resp = new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = $"{data.DocType} Order ({data.OrderNumber}) hit an exception error! Please contact the administrator."
                };
            }

            // Returns the success response built inside the scope, or the failure response from
            // the catch block.
            return resp;
        }
    }
}
