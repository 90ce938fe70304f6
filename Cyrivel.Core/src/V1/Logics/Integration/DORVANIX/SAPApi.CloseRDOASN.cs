/*
 * Closes a received delivery order by moving its received serials into the destination warehouse's
 * receiving staging bin, recording their pallet containers, and logging discrepancies for serials
 * that were received against the wrong order or never arrived. The method first builds in-memory
 * lists: discrepancy rows, changed serials, pallet rows, inventory transactions and the bins whose
 * summaries need recounting. It queries the database only for bin details and existing pallets
 * during this step. It then writes everything inside one new TransactionScope: bulk merges, serial
 * transactions, and finally bin, zone and warehouse summaries recomputed from the collected bin
 * keys. Exceptions before that scope reach the caller, while failures inside it roll back and
 * return an unsuccessful response.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using MongoDB.Bson;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// existDO needs a_order with a non-null DestinationWarehouseId, plus its details, delivery
        /// serials, picking serials and their item serials with bin and zone loaded. Every one of
        /// these is dereferenced without null checks. The returned response carries
        /// data.OrderNumber as its Identifier in both outcomes.
        /// </summary>
        private async Task<DetailedResponseFormat> CloseRDOASN(int compId, int userId, DorvanixOrderStatusJson data, Cyrivel.Core.V2.Helpers.LogHelper logger, CyrivelDataEntities db, a_delivery_order existDO)
        {
            DetailedResponseFormat resp = new DetailedResponseFormat();

            // The returned bin must have a_zone populated, because its summary entry below reads
            // a_zone.WarehouseId. The cast throws if the order has no destination warehouse.
            a_bin destReceivingStagingBin = await StandardHelper.GetStagingBinLocationWithConnAsync((int)existDO.a_order.DestinationWarehouseId, true, false, false, false);

            existDO.IsReceived = true;
            existDO.ReceivedBy = userId;
            existDO.ReceivedDate = DateTime.Now;

            List<a_discrepancy_log> dapperDiscrepancyLog = new List<a_discrepancy_log>();
            List<a_item_serial> dapperItemSerial = new List<a_item_serial>();
            List<SummaryModelSimple> dapperBinSummaries = new List<SummaryModelSimple>();
            // Kept apart from the next list, so receipt postings (type D, positive Qty at the
            // destination) and origin removals (type DF, negative Qty at the origin) go through
            // separate UpdateSerialTransaction calls.
            List<TransactionModel> dapperSerialTransactions = new List<TransactionModel>();
            List<TransactionModel> dapperSerialTransactionsForDiscrepancyAutoIssuance = new List<TransactionModel>();

            List<a_item_serial> dapperItemSerialContainer = new List<a_item_serial>();
            // Keyed by ItemSerialId. If the same item serial appears twice among received delivery
            // serials, Add throws before the transaction starts.
            Dictionary<long, string> itemSerialContainerLookup = new Dictionary<long, string>();
            List<a_item_serial> itemSerialContainerList = new List<a_item_serial>();

            // Inactive picking serials are skipped here and in the remaining-serials pass, so they
            // get no discrepancy, move or transaction.
            var doReceivedSerials = existDO.a_delivery_order_detail.SelectMany(s => s.a_delivery_order_serial.Where(d => d.IsReceived && d.a_picking_serial.IsActive)).ToList();

            foreach (var receivedDeliverySerial in doReceivedSerials)
            {
                var existSerial = receivedDeliverySerial.a_picking_serial.a_item_serial;
                // The origin is read from the serial's current bin, before BinId is reassigned to
                // staging further down.
                var srialOriginWarehouseId = existSerial.a_bin.a_zone.WarehouseId;
                // A serial received against the wrong order is logged, but it still falls through
                // to the normal receiving steps below. It is moved to staging and gets a D
                // transaction like any other.
                if (receivedDeliverySerial.a_picking_serial.IsReceivedInvalid)
                {
                    dapperDiscrepancyLog.Add(new a_discrepancy_log
                    {
                        DeliveryOrderSerialId = receivedDeliverySerial.DeliveryOrderSerialId,
                        Operation = nameof(Operation.Inbound),
                        Description = "Item received in wrong order",
                        ItemSerialId = existSerial.ItemSerialId,
                        ItemMasterId = (int)existSerial.ItemMasterId,
                        Status = null,
                        OriginWarehouseId = srialOriginWarehouseId,
                        IsActive = true,
                        WarehouseId = (int)existDO.a_order.DestinationWarehouseId,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        Remark = existDO.DeliveryRefNo
                    });

                    // Runs only if the serial still counts as stock at its origin, meaning
                    // received and not in transit, issued, sold or written off. These flags are
                    // checked before the reset below overwrites them. Example: a Qty 5 serial in
                    // stock at warehouse 3 and received at warehouse 7 gets DF −5 at 3 here and D
                    // +5 at 7 later.
                    if (srialOriginWarehouseId != existDO.a_order.DestinationWarehouseId
                        && !existSerial.IsTransferTransit && !existSerial.IsIssued && existSerial.IsReceived && !existSerial.IsSold && !existSerial.IsWriteOff)
                    {
                        dapperSerialTransactionsForDiscrepancyAutoIssuance.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = -existSerial.Qty,
                            WarehouseId = srialOriginWarehouseId,
                            TransactionType = TransactionType.DF,
                            TransactionId = receivedDeliverySerial.PickingSerialId,
                            Remark = existDO.a_order.RefNo,
                            IsPickingSerial = true
                        });
                    }
                }

                // One query per received serial, using the BinId before it changes to staging, so
                // this is the source bin. A missing bin gives null and the next statement throws.
                a_bin serialBin = (await db.Database.Connection.QueryAsync<a_bin, a_zone, a_bin>("select * from a_bin b inner join a_zone z on z.ZoneId = b.ZoneId where BinId = @BinId", (bin, zone) =>
                {
                    bin.a_zone = zone;
                    return bin;
                }, new { BinId = existSerial.BinId }, splitOn: "ZoneId")).FirstOrDefault();

                // One entry per distinct bin. ItemMasterId and ItemUomId come from the first
                // serial seen in that bin, and later serials in the same bin add nothing.
                if (dapperBinSummaries.Find(x => x.BinDetail.BinId == serialBin.BinId) == null)
                {
                    dapperBinSummaries.Add(new SummaryModelSimple
                    {
                        ItemMasterId = (int)existSerial.ItemMasterId,
                        ItemUomId = (int)existSerial.ItemUomId,
                        BinDetail = new BinDetailSimple { BinId = serialBin.BinId, ZoneId = serialBin.ZoneId, WarehouseId = serialBin.a_zone.WarehouseId }
                    });
                }

                // Resets the serial to an in-stock state at the destination. An existing
                // ReceivedDate is kept, while ReservedDatetime3 is always stamped.
                existSerial.IsReceived = true;
                existSerial.IsIssued = false;
                existSerial.IsTransferTransit = false;
                existSerial.IsPicked = false;
                existSerial.ReceivedDate = existSerial.ReceivedDate ?? DateTime.Now;
                existSerial.ReceivedBy = receivedDeliverySerial.ReceivedBy;
                existSerial.ReservedDatetime3 = DateTime.Now;
                existSerial.IsSold = false;
                existSerial.IsMissing = false;

                // The container code is captured here so the pallet pass below can find or create
                // each pallet.
                itemSerialContainerLookup.Add(existSerial.ItemSerialId, receivedDeliverySerial.a_picking_serial.ReceivingContainer);
                // After the move, both the source bin and the staging bin are in the summary list,
                // so both get recounted.
                existSerial.BinId = destReceivingStagingBin.BinId;
                dapperItemSerial.Add(existSerial);

                if (dapperBinSummaries.Find(x => x.BinDetail.BinId == destReceivingStagingBin.BinId) == null)
                {
                    dapperBinSummaries.Add(new SummaryModelSimple
                    {
                        ItemMasterId = (int)existSerial.ItemMasterId,
                        ItemUomId = (int)existSerial.ItemUomId,
                        BinDetail = new BinDetailSimple { BinId = destReceivingStagingBin.BinId, ZoneId = destReceivingStagingBin.ZoneId, WarehouseId = destReceivingStagingBin.a_zone.WarehouseId }
                    });
                }

                // Keyed by DeliveryOrderSerialId with IsDeliveryOrderSerial, whereas the DF rows
                // above are keyed by PickingSerialId with IsPickingSerial.
                dapperSerialTransactions.Add(new TransactionModel
                {
                    ItemSerialId = existSerial.ItemSerialId,
                    ItemMasterId = existSerial.ItemMasterId,
                    Qty = existSerial.Qty,
                    WarehouseId = (int)existDO.a_order.DestinationWarehouseId,
                    TransactionType = TransactionType.D,
                    TransactionId = receivedDeliverySerial.DeliveryOrderSerialId,
                    Remark = existDO.DeliveryRefNo,
                    IsDeliveryOrderSerial = true
                });
            }

            if (itemSerialContainerLookup.Count > 0)
            {
                // Several serials can share one pallet, so duplicates are removed. For example,
                // serials on P1, P1 and P2 give two container codes.
                string[] containerList = itemSerialContainerLookup.Values.Distinct().ToArray();

                // Dapper expands the array into an IN list. Pallets that already exist are moved
                // to staging here and added to the container bulk merge, so this BinId change is
                // persisted with the other container rows.
                itemSerialContainerList = (await db.Database.Connection.QueryAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE Serial IN @Serials AND IsPallet;", new { Serials = containerList })).AsList();

                foreach (a_item_serial itemSerial in itemSerialContainerList)
                {
                    itemSerial.BinId = destReceivingStagingBin.BinId;
                    dapperItemSerialContainer.Add(itemSerial);
                }

                // Any container code with no existing pallet row becomes a new pallet row with Qty
                // 1. Its ItemSerialId is assigned by the database through the Identity mapping
                // below.
                foreach (string container in containerList.Except(itemSerialContainerList.Select(s => s.Serial)).ToArray())
                {
                    dapperItemSerialContainer.Add(new a_item_serial
                    {
                        BinId = destReceivingStagingBin.BinId,
                        Serial = container,
                        Qty = 1,
                        IsPallet = true,
                        HasChild = true,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    });
                }
            }

            // Delivery serials with an active picking serial that were never marked received.
            var doRemainingSerials = existDO.a_delivery_order_detail.SelectMany(s => s.a_delivery_order_serial.Where(d => !d.IsReceived && d.a_picking_serial.IsActive)).ToList();

            foreach (var remainingDeliverySerial in doRemainingSerials)
            {
                var serial = remainingDeliverySerial.a_picking_serial.a_item_serial;
                var srialOriginWarehouseId = serial.a_bin.a_zone.WarehouseId;
                // The two branches split on where an in-transit serial sits. A serial that is not
                // in transit, or is in transit but in a bin outside the order's source warehouse,
                // is logged as processed elsewhere, and its serial row is left unchanged. The else
                // branch therefore catches only in-transit serials still in the source warehouse.
                if (!serial.IsTransferTransit || serial.IsTransferTransit && srialOriginWarehouseId != existDO.a_order.WarehouseId)
                {
                    dapperDiscrepancyLog.Add(new a_discrepancy_log
                    {
                        DeliveryOrderSerialId = remainingDeliverySerial.DeliveryOrderSerialId,
                        Operation = nameof(Operation.Inbound),
                        Description = "Item Processed Elsewhere",
                        ItemSerialId = serial.ItemSerialId,
                        ItemMasterId = (int)serial.ItemMasterId,
                        Status = null,
                        OriginWarehouseId = existDO.a_order.WarehouseId,
                        IsActive = true,
                        WarehouseId = (int)existDO.a_order.DestinationWarehouseId,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        Remark = existDO.DeliveryRefNo
                    });
                }
                else if (serial.IsTransferTransit && srialOriginWarehouseId == existDO.a_order.WarehouseId)
                {
                    // Only these serials are written back, flagged missing. Remaining serials
                    // produce no transactions and no summary entries.
                    serial.IsMissing = true;
                    dapperItemSerial.Add(serial);
                    dapperDiscrepancyLog.Add(new a_discrepancy_log
                    {
                        DeliveryOrderSerialId = remainingDeliverySerial.DeliveryOrderSerialId,
                        Operation = nameof(Operation.Inbound),
                        Description = "Item Not Received",
                        ItemSerialId = serial.ItemSerialId,
                        ItemMasterId = (int)serial.ItemMasterId,
                        Status = FormatHelper.GetEnumDescription(DCApi.GetItemSerialStatus(serial)),
                        OriginWarehouseId = srialOriginWarehouseId,
                        IsActive = true,
                        WarehouseId = (int)existDO.a_order.DestinationWarehouseId,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                        Remark = existDO.DeliveryRefNo
                    });
                }
            }

            try
            {
                // RequiresNew keeps this work out of any ambient transaction. Async flow is needed
                // because the summary steps await inside the scope, and without it the scope would
                // not follow the awaits.
                var options = new System.Transactions.TransactionOptions { Timeout = TimeSpan.FromMinutes(5) };

                // The bulk operations run on the EF context's own connection.
                var connection = db.Database.Connection;

                using (System.Transactions.TransactionScope scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.RequiresNew, options, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
                {
                    using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                    {
                        // Lets merges match existing serials by key and read back the generated
                        // ids for new pallet rows.
                        context.Entity<a_item_serial>().Identity(s => s.ItemSerialId);

                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);

                        // The parent is merged without its log collection. AfterAction then copies
                        // the new or matched WarehouseSummaryId into each log, so the chained
                        // AlsoBulkMerge writes logs with the right key. The zone and bin mappings
                        // below follow the same pattern.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        context.Entity<a_zone_summary>().Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        context.Entity<a_bin_summary>().Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                        // The three lists are merged together through the shared pipeline. Any of
                        // them may be empty, for example when no pallets were involved.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            context.BulkMerge(dapperDiscrepancyLog);
                            context.BulkMerge(dapperItemSerial);
                            context.BulkMerge(dapperItemSerialContainer);
                        });

                        if (dapperSerialTransactions.Count > 0)
                        {
                            // The key string has millisecond precision, 17 digits from year to
                            // milliseconds. It is built per call, so the two transaction batches
                            // can get different keys.
                            InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactions, userId, connection, context);
                        }

                        if (dapperSerialTransactionsForDiscrepancyAutoIssuance.Count > 0)
                        {
                            InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"), dapperSerialTransactionsForDiscrepancyAutoIssuance, userId, connection, context);
                        }

                        // Summaries are recomputed after the serial rows and transactions have
                        // been written within the same transaction, so the counts include this
                        // receipt.
                        if (dapperBinSummaries.Any())
                        {
                            try
                            {
                                InventorySummary inventorySumary = new InventorySummary();
                                // Bin, zone and warehouse summaries are built in that order from
                                // the same bin keys, each read over the open connection.
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.BinSummaryList)
                                    .AlsoBulkMerge(x => x.a_bin_summary_log);
                                }

                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.ZoneSummaryList)
                                    .AlsoBulkMerge(x => x.a_zone_summary_log);
                                }

                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(dapperBinSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.WarehouseSummaryList)
                                    .AlsoBulkMerge(x => x.a_warehouse_summary_log);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Records which bins were being summarised, then rethrows so the
                                // outer catch rolls back the scope and reports failure.
                                logger.LogUpdateSummaryException(ex, dapperBinSummaries);
                                throw;
                            }
                        }
                    }
                    // Without this call, disposing the scope would roll back every merge above.
                    scope.Complete();
                    resp = new DetailedResponseFormat
                    {
                        Identifier = data.OrderNumber,
                        Success = true,
                        Message = $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) closed successfully"
                    };
                }

                await logger.LogAsync(compId, nameof(CloseRDOASN), $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) closed successfully");
            }
            catch (Exception ex)
            {
                // Logged both through the injected logger and through Serilog with the full
                // exception attached. The caller gets a generic failure message instead of an
                // exception.
                logger.ExceptionLog(compId, nameof(CloseRDOASN), ex);
                Serilog.Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex), false)
                    .ForContext("ExceptionMessage2", ex, true)
                    .Error(ex, "Order Number: {RefNo1}, Doc Type: {RefNo2} hit an exception error", data.OrderNumber, data.DocType);
                resp = new DetailedResponseFormat
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = $"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) hit an exception error! Please contact the administrator."
                };
            }

            return resp;
        }
    }
}
