/*
 * Cancels an existing delivery order and, if it was already received, puts its stock back. Each
 * delivery serial is sorted into the first of four checks it matches. In the branches that move
 * stock, a received order's serial goes back to the origin warehouse's issuance staging bin, a
 * negative goods-traveller transaction is queued for it, and both the old and new bin/item/UOM
 * keys are saved for a summary rebuild. All changes are first made in memory and queued in lists.
 * They are then written together inside one new TransactionScope, followed by bin, zone and
 * warehouse summary merges. Any failure inside that scope is logged and returned as an
 * unsuccessful DetailedResponseFormat instead of being rethrown.
 */
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Serilog;
using Z.Dapper.Plus;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {

        /// <summary>
        /// Takes the loaded delivery order plus its order, details, serials and picking data
        /// through navigation properties, and uses db's connection for raw Dapper reads and the
        /// bulk writes. It returns a response keyed by data.OrderNumber. Exceptions raised before
        /// the try block, in the serial loop or the picking lookup, are not caught here.
        /// </summary>
        private async Task<DetailedResponseFormat> CancelRDOASN(int compId, int userId, DorvanixOrderStatusJson data, LogHelper logger, 
            CyrivelDataEntities db, a_delivery_order existDO)
        {
            // This default is replaced by a success response after scope.Complete() or by a
            // failure response in the catch, so the caller only sees it if neither runs.
            DetailedResponseFormat resp = new DetailedResponseFormat();

            List<a_discrepancy_log> dapperDiscrepancyLog = new List<a_discrepancy_log>();
            List<a_picking_serial> dapperPickingSerial = new List<a_picking_serial>();
            List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
            // Holds distinct bin/item/UOM keys touched by this cancellation. Both the bin a serial
            // leaves and the staging bin it enters are added, so both sides are recounted later.
            List<SummaryModelSimple> dapperBinSummaries = new List<SummaryModelSimple>();
            // Each entry becomes one inventory transaction row, written in a single
            // UpdateSerialTransaction call after the bulk updates.
            List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();

            // Flattens the serials of every detail line into one list, so a serial is processed
            // once per delivery-serial row, whichever line it belongs to.
            var deliverySerialList = existDO.a_delivery_order_detail.SelectMany(s => s.a_delivery_order_serial).ToList();
            // Fetched once before the loop and reused for every serial. Its a_zone navigation is
            // read later for WarehouseId, so the returned bin must carry its zone.
            var originIssuanceStagingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(existDO.a_order.WarehouseId, false, false, true, false);

            foreach (var deliverySerial in deliverySerialList)
            {
                var pickingSerial = deliverySerial.a_picking_serial;
                var existSerial = pickingSerial.a_item_serial;

                // The else-if chain means only the first matching check applies to a serial. A
                // serial that matches none of the four is left untouched and never reaches any
                // write list.
                if (IsNormalSerial(existDO, pickingSerial, true))
                {
                    // Stock only moves when the whole order was received. For an unreceived order
                    // this branch only clears the receiving container below.
                    if (existDO.IsReceived)
                    {
                        var conn = db.Database.Connection;
                        // Multi-mapped Dapper query. splitOn ZoneId tells Dapper where the a_zone
                        // columns begin, and the map function attaches the zone to the bin so its
                        // WarehouseId can be read.
                        var sql = "select * from " + nameof(a_bin) + " b inner join " + nameof(a_zone) + " z on z.ZoneId = b.ZoneId where BinId = @BinId";
                        var binList = await conn.QueryAsync<a_bin, a_zone, a_bin>(sql, (bin, zone) =>
                        {
                            bin.a_zone = zone;

                            return bin;

                        }, new { BinId = existSerial.BinId }, splitOn: nameof(a_zone.ZoneId));
                        // The bin the serial occupies before it is moved. It is read here, before
                        // BinId is overwritten below.
                        var serialBin = binList.FirstOrDefault();

                        // Deduplicates by bin, item and UOM. For example, two serials of item 10,
                        // UOM 2 in bin 7 add only one key, because the summary rebuild recounts
                        // the whole bin/item/UOM group.
                        if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                        {
                            dapperBinSummaries.Add(new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple { BinId = serialBin.BinId, ZoneId = serialBin.ZoneId, WarehouseId = serialBin.a_zone.WarehouseId },
                                ItemMasterId = existSerial.ItemMasterId.Value,
                                ItemUomId = existSerial.ItemUomId.Value
                            });
                        }

                        // Moves the serial to the origin staging bin and flags it as issued,
                        // picked and in transfer transit, which puts it back in the state it had
                        // before receipt.
                        existSerial.BinId = originIssuanceStagingBin.BinId;
                        existSerial.IsTransferTransit = true;
                        existSerial.IsIssued = true;
                        existSerial.IsPicked = true;
                        existSerial.IsReceived = false;
                        // ReceivedDate is cleared only when it equals ReservedDatetime3. If
                        // ReceivedDate is 09:00 and ReservedDatetime3 is also 09:00, it becomes
                        // null; if ReservedDatetime3 is 10:00, the 09:00 value is kept.
                        // ReservedDatetime3 itself is then always cleared.
                        existSerial.ReceivedDate = (existSerial.ReceivedDate == existSerial.ReservedDatetime3 ? null : existSerial.ReceivedDate);
                        existSerial.ReceivedBy = null;
                        existSerial.ReservedDatetime3 = null;
                        // The parent link is dropped only for delivery serials flagged as
                        // received.
                        if (deliverySerial.IsReceived)
                        {
                            existSerial.ParentSerialId = null;
                        }
                        dapperItemSerial.Add(existSerial);

                        // Qty is negated, so a serial of quantity 5 posts -5. WarehouseId is the
                        // order's destination warehouse, where the stock is leaving, and
                        // DestinationWarehouse is the order's source warehouse.
                        // DestinationWarehouseId.Value requires the order to have a destination.
                        dapperSerialTransactions.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = -existSerial.Qty,
                            WarehouseId = existDO.a_order.DestinationWarehouseId.Value,
                            DestinationWarehouse = existDO.a_order.WarehouseId,
                            TransactionType = TransactionType.GoodsTraveller,
                            Remark = existDO.DeliveryRefNo,
                            TransactionId = deliverySerial.DeliveryOrderSerialId,
                            IsDeliveryOrderSerial = true
                        });

                        // Records the staging bin key too, so its counts include the serials just
                        // moved into it.
                        if (dapperBinSummaries.Find(s => s.BinDetail.BinId == originIssuanceStagingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                        {
                            dapperBinSummaries.Add(new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple { BinId = originIssuanceStagingBin.BinId, ZoneId = originIssuanceStagingBin.ZoneId, WarehouseId = originIssuanceStagingBin.a_zone.WarehouseId },
                                ItemMasterId = existSerial.ItemMasterId.Value,
                                ItemUomId = existSerial.ItemUomId.Value
                            });
                        }
                    }

                    // The picking serial is queued for update only when its container actually
                    // changes, which keeps unchanged rows out of the bulk update.
                    if (pickingSerial.ReceivingContainer != null)
                    {
                        pickingSerial.ReceivingContainer = null;
                        dapperPickingSerial.Add(pickingSerial);
                    }
                }
                else if (IsInvalidReceivedSerial(existDO, pickingSerial))
                {
                    if (existDO.IsReceived)
                    {
                        var conn = db.Database.Connection;
                        // Same query as the first branch, but with the table names written as
                        // literals instead of nameof.
                        var sql = "select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId";
                        var binList = await conn.QueryAsync<a_bin, a_zone, a_bin>(sql, (bin, zone) =>
                        {
                            bin.a_zone = zone;

                            return bin;

                        }, new { BinId = existSerial.BinId }, splitOn: nameof(a_zone.ZoneId));
                        var serialBin = binList.FirstOrDefault();

                        if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                        {
                            dapperBinSummaries.Add(new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple { BinId = serialBin.BinId, ZoneId = serialBin.ZoneId, WarehouseId = serialBin.a_zone.WarehouseId },
                                ItemMasterId = existSerial.ItemMasterId.Value,
                                ItemUomId = existSerial.ItemUomId.Value
                            });
                        }

                        existSerial.BinId = originIssuanceStagingBin.BinId;
                        existSerial.IsTransferTransit = true;
                        existSerial.IsIssued = true;
                        existSerial.IsPicked = true;
                        existSerial.IsReceived = false;
                        // Same ReceivedDate rule as the first branch: it is cleared only when it
                        // matches ReservedDatetime3.
                        existSerial.ReceivedDate = (existSerial.ReceivedDate == existSerial.ReservedDatetime3 ? null : existSerial.ReceivedDate);
                        existSerial.ReceivedBy = null;
                        existSerial.ReservedDatetime3 = null;
                        if (deliverySerial.IsReceived)
                        {
                            existSerial.ParentSerialId = null;
                        }
                        dapperItemSerial.Add(existSerial);

                        dapperSerialTransactions.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = -existSerial.Qty,
                            WarehouseId = existDO.a_order.DestinationWarehouseId.Value,
                            DestinationWarehouse = existDO.a_order.WarehouseId,
                            TransactionType = TransactionType.GoodsTraveller,
                            Remark = existDO.DeliveryRefNo,
                            TransactionId = deliverySerial.DeliveryOrderSerialId,
                            IsDeliveryOrderSerial = true
                        });

                        if (dapperBinSummaries.Find(s => s.BinDetail.BinId == originIssuanceStagingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                        {
                            dapperBinSummaries.Add(new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple { BinId = originIssuanceStagingBin.BinId, ZoneId = originIssuanceStagingBin.ZoneId, WarehouseId = originIssuanceStagingBin.a_zone.WarehouseId },
                                ItemMasterId = existSerial.ItemMasterId.Value,
                                ItemUomId = existSerial.ItemUomId.Value
                            });
                        }
                    }

                    // Deactivation stamps the cancelling user and local time and clears the
                    // container. The row is always queued, even when the order was not received.
                    pickingSerial.IsActive = false;
                    pickingSerial.DeactivatedBy = userId;
                    pickingSerial.DeactivatedDate = DateTime.Now;
                    pickingSerial.ReceivingContainer = null;
                    dapperPickingSerial.Add(pickingSerial);
                }
                else if (IsSerialProcessedElsewhere(existDO, pickingSerial, true))
                {
                    if (deliverySerial.IsReceived)
                    {
                        // The item serial is queued only when its parent link is cleared, so a
                        // serial that is not received here causes no item serial write.
                        existSerial.ParentSerialId = null;
                        dapperItemSerial.Add(existSerial);
                    }

                    if (pickingSerial.ReceivingContainer != null)
                    {
                        pickingSerial.ReceivingContainer = null;
                        dapperPickingSerial.Add(pickingSerial);
                    }
                }
                else if (IsMissingSerial(pickingSerial))
                {
                    if (existDO.IsReceived)
                    {
                        var conn = db.Database.Connection;
                        var sql = "select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId";
                        var binList = await conn.QueryAsync<a_bin, a_zone, a_bin>(sql, (bin, zone) =>
                        {
                            bin.a_zone = zone;

                            return bin;

                        }, new { BinId = existSerial.BinId }, splitOn: nameof(a_zone.ZoneId));
                        var serialBin = binList.FirstOrDefault();

                        if (dapperBinSummaries.Find(s => s.BinDetail.BinId == serialBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                        {
                            dapperBinSummaries.Add(new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple { BinId = serialBin.BinId, ZoneId = serialBin.ZoneId, WarehouseId = serialBin.a_zone.WarehouseId },
                                ItemMasterId = existSerial.ItemMasterId.Value,
                                ItemUomId = existSerial.ItemUomId.Value
                            });
                        }

                        existSerial.BinId = originIssuanceStagingBin.BinId;
                        existSerial.IsTransferTransit = true;
                        existSerial.IsIssued = true;
                        existSerial.IsPicked = true;
                        existSerial.IsReceived = false;
                        // Same ReceivedDate rule as above: it is cleared only when it equals
                        // ReservedDatetime3.
                        existSerial.ReceivedDate = (existSerial.ReceivedDate == existSerial.ReservedDatetime3 ? null : existSerial.ReceivedDate);
                        existSerial.ReceivedBy = null;
                        existSerial.ReservedDatetime3 = null;
                        // Unique to this branch: a missing serial returned to staging counts as
                        // present again.
                        existSerial.IsMissing = false;
                        if (deliverySerial.IsReceived)
                        {
                            existSerial.ParentSerialId = null;
                        }
                        dapperItemSerial.Add(existSerial);

                        dapperSerialTransactions.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = -existSerial.Qty,
                            WarehouseId = existDO.a_order.DestinationWarehouseId.Value,
                            DestinationWarehouse = existDO.a_order.WarehouseId,
                            TransactionType = TransactionType.GoodsTraveller,
                            Remark = existDO.DeliveryRefNo,
                            TransactionId = deliverySerial.DeliveryOrderSerialId,
                            IsDeliveryOrderSerial = true
                        });

                        if (dapperBinSummaries.Find(s => s.BinDetail.BinId == originIssuanceStagingBin.BinId && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                        {
                            dapperBinSummaries.Add(new SummaryModelSimple
                            {
                                BinDetail = new BinDetailSimple { BinId = originIssuanceStagingBin.BinId, ZoneId = originIssuanceStagingBin.ZoneId, WarehouseId = originIssuanceStagingBin.a_zone.WarehouseId },
                                ItemMasterId = existSerial.ItemMasterId.Value,
                                ItemUomId = existSerial.ItemUomId.Value
                            });
                        }
                    }

                    // Always runs for missing serials, whether or not the order was received.
                    pickingSerial.IsActive = false;
                    pickingSerial.DeactivatedBy = userId;
                    pickingSerial.DeactivatedDate = DateTime.Now;
                    pickingSerial.ReceivingContainer = null;
                    dapperPickingSerial.Add(pickingSerial);
                }
            }

            // Looks up the active picking for the same order, through db's change-tracked query.
            var existPicking = await db.a_picking.FirstOrDefaultAsync(s => s.OrderId == existDO.OrderId && s.IsActive);
            // The picking remark replaces DeliveryRefNo only when the order has at most one
            // delivery order. The transactions built above already copied the earlier
            // DeliveryRefNo as their Remark, so they keep the old reference.
            if (existPicking != null && !string.IsNullOrEmpty(existPicking.Remark) && existPicking.a_order.a_delivery_order.Count <= 1)
                existDO.DeliveryRefNo = existPicking.Remark;

            // These flags are set only in memory. They reach the database through the BulkUpdate
            // of existDO inside the scope.
            existDO.IsActive = false;
            existDO.IsReceived = false;
            existDO.IsCancelled = true;
            existDO.CancelledBy = userId;
            existDO.CancelledDate = DateTime.Now;

            // Allows the whole write phase, including summary recalculation, up to five minutes
            // before the transaction times out.
            var transOptions = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };

            try
            {

                var conn = db.Database.Connection;
                // RequiresNew isolates these writes from any ambient transaction. Async flow lets
                // the scope survive the awaits inside it.
                using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transOptions, TransactionScopeAsyncFlowOption.Enabled))
                using (var context = new DapperPlusContext(conn))
                {
                    // Maps each summary and its log table with identity keys. The AfterAction
                    // hooks copy a newly generated summary id into its child logs, so
                    // AlsoBulkMerge writes them with a valid foreign key.
                    context.Entity<a_warehouse_summary_log>().Table(nameof(a_warehouse_summary_log)).Identity(x => x.WarehouseSummaryLogId);
                    context.Entity<a_warehouse_summary>().Table(nameof(a_warehouse_summary))
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            // Only inserts and merges produce an id to copy, so other action kinds
                            // skip the copy.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                var summaryLog = x.a_warehouse_summary_log.ToList();
                                summaryLog.ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });

                    context.Entity<a_zone_summary_log>().Table(nameof(a_zone_summary_log)).Identity(x => x.ZoneSummaryLogId);
                    context.Entity<a_zone_summary>().Table(nameof(a_zone_summary))
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                var summaryLog = x.a_zone_summary_log.ToList();
                                summaryLog.ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });

                    context.Entity<a_bin_summary_log>().Table(nameof(a_bin_summary_log)).Identity(x => x.BinSummaryLogId);
                    context.Entity<a_bin_summary>().Table(nameof(a_bin_summary))
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                var summaryLog = x.a_bin_summary_log.ToList();
                                summaryLog.ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                    // The order, item serial and picking serial bulk updates run together inside
                    // DapperExtensions.pipeline.Execute. Empty lists are skipped, but existDO is
                    // always written.
                    DapperExtensions.pipeline.Execute(() =>
                    {
                        context.BulkUpdate(existDO);

                        if (dapperDiscrepancyLog.Count > 0)
                            context.BulkUpdate(dapperDiscrepancyLog);
                        if (dapperItemSerial.Count > 0)
                            context.BulkUpdate(dapperItemSerial);
                        if (dapperPickingSerial.Count > 0)
                            context.BulkUpdate(dapperPickingSerial);
                    });

                    if (dapperSerialTransactions.Count > 0)
                    {
                        // A timestamp formatted to the millisecond is passed as the first
                        // argument, with every queued transaction sent in one call on the same
                        // connection and context.
                        InventoryHelper.UpdateSerialTransaction($"{DateTime.Now:yyyyMMddHHmmssfff}", dapperSerialTransactions, userId, conn, context);
                    }

                    try
                    {
                        // The summaries are computed after the serial updates, so queries on conn
                        // within this scope see the serials in their new bins.
                        if (dapperBinSummaries.Any())
                        {
                            var inventorySumary = new InventorySummary();
                            inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, conn).ConfigureAwait(false);
                            if (inventorySumary.BinSummaryList.Any())
                                context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);

                            inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries, conn).ConfigureAwait(false);
                            if (inventorySumary.ZoneSummaryList.Any())
                                context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);

                            inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperBinSummaries, conn).ConfigureAwait(false);
                            if (inventorySumary.WarehouseSummaryList.Any())
                                context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Logs the keys that failed, then rethrows. Because scope.Complete() is
                        // never reached, disposing the scope rolls back every write, and the outer
                        // catch builds the failure response.
                        logger.LogUpdateSummaryException(ex, dapperBinSummaries);
                        throw;
                    }

                    // The commit happens when the scope is disposed after this call. The success
                    // response is built before that disposal.
                    scope.Complete();
                    resp = new DetailedResponseFormat
                    {
                        Identifier = data.OrderNumber,
                        Success = true,
                        Message = $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) closed successfully"
                    };
                }

                // Runs after the scope is disposed. An exception here is caught below and replaces
                // the success response with a failure, even though the writes were already
                // committed.
                await logger.LogAsync(compId, nameof(CancelRDOASN), $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) closed successfully");
            }
            catch (Exception ex)
            {
                // Logs through both the company logger and Serilog, with the order number and doc
                // type as properties, then returns a failure response instead of throwing.
                logger.ExceptionLog(compId, nameof(CancelRDOASN), ex);
                Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "Order Number: {RefNo1}, Doc Type: {RefNo2} hit an exception error", data.OrderNumber, data.DocType);

                resp = new DetailedResponseFormat
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) hit an exception error! Please contact the administrator."
                };
            }

            // The caller reads the outcome from Success and Message rather than from an exception.
            return resp;
        }
    }
}
