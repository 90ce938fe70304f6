/*
 * Cancels a delivery order named in an inbound status message and reverses its stock effects. One
 * check runs first: if the order's destination warehouse code matches a global system parameter
 * and the order is already issued, the method refuses. Otherwise it sorts the order's active
 * picking serials with the predicates at the end. It changes the loaded entities in memory and
 * collects them into lists. It then writes everything inside one new transaction: the order rows,
 * serials and transaction records first, and the bin, zone and warehouse summaries last. The
 * result is a success or failure response.
 */
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Cyrivel.Core.V2.DeadlockResilience;
using Z.Dapper.Plus;
namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    public partial class SAPApi
    {
        /// <summary>
        /// Returns early with a failure when the issued-order rule applies. Otherwise the response
        /// is set inside the transaction scope on success or in the catch block on any exception,
        /// so the caller always gets a response object rather than an exception.
        /// </summary>
        private async Task<DetailedResponseFormat> CancelDO(int compId, int userId, DorvanixOrderStatusJson data
            , LogHelper logger, CyrivelDataEntities db, a_delivery_order existDO)
        {
            var resp = new DetailedResponseFormat();

            // Stays false when the order has no destination warehouse. It becomes true only when
            // that warehouse's code equals the configured global setting.
            bool IsZaloraEFossum = false;
            if (existDO.a_order.DestinationWarehouseId != null)
            {
                // Reads the warehouse code from the company's global settings. It is compared as a
                // string with the code of the destination warehouse.
                var warehouseCode = Cyrivel.Core.Helpers.StandardHelper.GetSystemParameter<string>(compId, SystemParameter.GlobalSetting, "4205");
                if (StandardHelper.GetWarehouseCode(existDO.a_order.DestinationWarehouseId.Value) == warehouseCode)
                {
                    IsZaloraEFossum = true;
                }
            }
            // This return happens before any entity is touched, so a refused cancel leaves nothing
            // changed in memory or in the database.
            if (IsZaloraEFossum && existDO.IsIssued)
            {
                return new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = $@"Zalora {data.DocType} Order ({data.OrderNumber}) already issued and not allow to cancel"
                };
            }

            // These lists gather the changed entities for the bulk writes below. Each write is
            // skipped when its list is empty.
            var dapperDiscrepancyLog = new List<a_discrepancy_log>();
            var dapperPickingSerial = new List<a_picking_serial>();
            var dapperItemSerial = new List<a_item_serial>();

            // Holds one key per staging bin, item and unit of measure whose stock summaries must
            // be recomputed after serials are moved back.
            var dapperBinSummaries = new List<SummaryModelSimple>();
            // Transactions for an order that was already issued. The next list holds those for an
            // order that was only picked; the two lists are written by separate calls.
            var dapperSerialTransactions = new List<TransactionModel>();
            var dapperSerialTransactionsForUnPick = new List<TransactionModel>();

            // Update Serial ID
            var deliverySerialList = existDO.a_delivery_order_detail
                .SelectMany(s => s.a_delivery_order_serial.Where(x => x.a_picking_serial.IsActive))
                .ToList();

            // Every reverted serial is put back into this staging bin of the order's source
            // warehouse. Its zone and warehouse also feed the summary keys.
            var originIssuanceStagingBin = await StandardHelper.GetStagingBinLocationWithConnAsync(existDO.a_order.WarehouseId, false, false, true, false);

            // Each active picking serial matches at most one branch. A serial that matches none is
            // left as it is.
            foreach (var deliverySerial in deliverySerialList)
            {
                var pickingSerial = deliverySerial.a_picking_serial;
                var existSerial = pickingSerial.a_item_serial;

                // Uses the non-ASN form of the check. The picking serial is active, not flagged
                // picked-invalid, its item serial is picked, and the item's bin lies in the
                // destination warehouse.
                if (IsNormalSerial(existDO, pickingSerial))
                {
                    // Deactivating the picking serial records who cancelled it and when. The later
                    // bulk update persists these fields.
                    pickingSerial.IsActive = false;
                    pickingSerial.DeactivatedBy = userId;
                    pickingSerial.DeactivatedDate = DateTime.Now;
                    dapperPickingSerial.Add(pickingSerial);

                    // Puts the item serial back into stock at the origin staging bin. It clears
                    // the transit, issued and picked flags, marks it received, and detaches it
                    // from any parent serial.
                    existSerial.BinId = originIssuanceStagingBin.BinId;
                    existSerial.IsTransferTransit = false;
                    existSerial.IsIssued = false;
                    existSerial.IsPicked = false;
                    existSerial.IsReceived = true;
                    existSerial.ParentSerialId = null;
                    dapperItemSerial.Add(existSerial);

                    // The issued state decides the transaction. An issued order gets an
                    // RDOPsnCancel keyed by the delivery order serial, with the delivery
                    // reference. An unissued one gets an OrdPckCancel keyed by the picking serial,
                    // with the order reference.
                    if (existDO.IsIssued)
                    {
                        dapperSerialTransactions.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = existSerial.Qty,
                            WarehouseId = existDO.a_order.WarehouseId,
                            DestinationWarehouse = existDO.IsTransfer ? existDO.a_order.DestinationWarehouseId.Value : null,
                            TransactionType = TransactionType.RDOPsnCancel,
                            TransactionId = deliverySerial.DeliveryOrderSerialId,
                            Remark = existDO.DeliveryRefNo,
                            IsDeliveryOrderSerial = true
                        });
                    }
                    else
                    {
                        dapperSerialTransactionsForUnPick.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = existSerial.Qty,
                            WarehouseId = existDO.a_order.WarehouseId,
                            DestinationWarehouse = existDO.IsTransfer ? existDO.a_order.DestinationWarehouseId.Value : null,
                            TransactionType = TransactionType.OrdPckCancel,
                            TransactionId = pickingSerial.PickingSerialId,
                            Remark = existDO.a_order.RefNo,
                            IsPickingSerial = true
                        });
                    }

                    // Adds a summary key only once per bin, item and unit of measure. For example,
                    // three serials of one item and unit give a single key. Because the bin is
                    // always the staging bin, the key varies only by item and unit.
                    if (dapperBinSummaries.Find(s => s.BinDetail.BinId == originIssuanceStagingBin.BinId
                    && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                    {
                        // ItemMasterId and ItemUomId must be set here, because reading Value from
                        // a null nullable throws. That exception would be caught by nothing before
                        // the outer catch.
                        dapperBinSummaries.Add(new SummaryModelSimple
                        {
                            BinDetail = new BinDetailSimple
                            {
                                BinId = originIssuanceStagingBin.BinId,
                                ZoneId = originIssuanceStagingBin.ZoneId,
                                WarehouseId = originIssuanceStagingBin.a_zone.WarehouseId
                            },
                            ItemMasterId = existSerial.ItemMasterId.Value,
                            ItemUomId = existSerial.ItemUomId.Value
                        });
                    }
                }
                else if (IsInvalidPickedSerial(existDO, pickingSerial)) //It is from RDO (Pick Scanning) SAP Outbound, not received yet, so need to revert
                {
                    // Same reversal as the normal branch, but for serials flagged picked-invalid.
                    // The predicate also requires the item serial to be picked and located in the
                    // destination warehouse.
                    pickingSerial.IsActive = false;
                    pickingSerial.DeactivatedBy = userId;
                    pickingSerial.DeactivatedDate = DateTime.Now;
                    dapperPickingSerial.Add(pickingSerial);

                    existSerial.BinId = originIssuanceStagingBin.BinId;
                    existSerial.IsTransferTransit = false;
                    existSerial.IsIssued = false;
                    existSerial.IsPicked = false;
                    existSerial.IsReceived = true;
                    existSerial.ParentSerialId = null;
                    dapperItemSerial.Add(existSerial);

                    // Chooses the same transaction split as the normal branch: a delivery-serial
                    // cancel when the order is issued, and a picking-serial cancel otherwise.
                    if (existDO.IsIssued)
                    {
                        dapperSerialTransactions.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = existSerial.Qty,
                            WarehouseId = existDO.a_order.WarehouseId,
                            DestinationWarehouse = existDO.IsTransfer ? existDO.a_order.DestinationWarehouseId : null,
                            TransactionType = TransactionType.RDOPsnCancel,
                            TransactionId = deliverySerial.DeliveryOrderSerialId,
                            Remark = existDO.DeliveryRefNo,
                            IsDeliveryOrderSerial = true
                        });
                    }
                    else
                    {
                        dapperSerialTransactionsForUnPick.Add(new TransactionModel
                        {
                            ItemSerialId = existSerial.ItemSerialId,
                            ItemMasterId = existSerial.ItemMasterId,
                            Qty = existSerial.Qty,
                            WarehouseId = existDO.a_order.WarehouseId,
                            DestinationWarehouse = existDO.IsTransfer ? existDO.a_order.DestinationWarehouseId : null,
                            TransactionType = TransactionType.OrdPckCancel,
                            TransactionId = pickingSerial.PickingSerialId,
                            Remark = existDO.a_order.RefNo,
                            IsPickingSerial = true
                        });
                    }

                    // Applies the same key deduplication as above, so serials from both branches
                    // share one summary entry per item and unit.
                    if (dapperBinSummaries.Find(s => s.BinDetail.BinId == originIssuanceStagingBin.BinId
                        && s.ItemMasterId == existSerial.ItemMasterId && s.ItemUomId == existSerial.ItemUomId) == null)
                    {
                        dapperBinSummaries.Add(new SummaryModelSimple
                        {
                            BinDetail = new BinDetailSimple
                            {
                                BinId = originIssuanceStagingBin.BinId,
                                ZoneId = originIssuanceStagingBin.ZoneId,
                                WarehouseId = originIssuanceStagingBin.a_zone.WarehouseId
                            },
                            ItemMasterId = existSerial.ItemMasterId.Value,
                            ItemUomId = existSerial.ItemUomId.Value
                        });
                    }
                }
                else if (IsSerialProcessedElsewhere(existDO, pickingSerial))
                {
                    //We do not revert anything because all mixed up with other orders where front end not allow to create such case
                    pickingSerial.IsActive = false;
                    // This branch only deactivates the picking serial. The item serial, the
                    // transactions and the summary keys are left untouched.
                    pickingSerial.DeactivatedBy = userId;
                    pickingSerial.DeactivatedDate = DateTime.Now;
                    // Clears the receiving container link so the deactivated picking serial no
                    // longer refers to it.
                    if (pickingSerial.ReceivingContainer != null)
                    {
                        pickingSerial.ReceivingContainer = null;
                    }

                    dapperPickingSerial.Add(pickingSerial);
                }
            }

            // Marks the delivery order and its order as cancelled and records the user and time.
            // These changes are in memory only until the chained bulk update below.
            existDO.IsActive = false;
            existDO.IsReceived = false;
            existDO.IsCancelled = true;
            existDO.CancelledBy = userId;
            existDO.CancelledDate = DateTime.Now;
            existDO.a_order.IsCancelled = true;
            existDO.a_order.CancelledBy = userId;
            existDO.a_order.CancelledDate = DateTime.Now;

            // Every picking list of the order is cancelled too, and is persisted through the same
            // chained update.
            foreach (var pickingList in existDO.a_order.a_picking)
            {
                pickingList.IsCancelled = true;
                pickingList.CancelledBy = userId;
                pickingList.CancelledDate = DateTime.Now;
            }

            // An exception anywhere in here leaves the scope without Complete, which rolls back
            // all writes. The catch then turns the error into a failure response.
            try
            {
                // The transaction may run up to five minutes before it is aborted.
                var txOptions = new System.Transactions.TransactionOptions
                {
                    Timeout = TimeSpan.FromMinutes(5)
                };

                // Uses the Entity Framework context's connection, so the Dapper Plus context and
                // the inventory helpers work on the same connection inside the scope.
                var connection = db.Database.Connection;
                // RequiresNew gives this cancel its own transaction, apart from any surrounding
                // one. The async flow option keeps the scope attached across the awaits below.
                using (var scope = new System.Transactions.TransactionScope(
                    System.Transactions.TransactionScopeOption.RequiresNew,
                    txOptions,
                    System.Transactions.TransactionScopeAsyncFlowOption.Enabled
                    ))
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // The mapping for log rows lets the summary merges insert them with
                        // generated identity values.
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log")
                           .Identity(x => x.WarehouseSummaryLogId);
                        // After a summary row is inserted or merged, its new identity is copied
                        // onto its log rows. The chained log merge then points at the right
                        // parent. The navigation is ignored in the summary's own column mapping.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction(
                                (ActionType, x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_warehouse_summary_log.ToList()
                                            .ForEach(s =>
                                            {
                                                s.WarehouseSummaryId = x.WarehouseSummaryId;
                                            });
                                    }
                                });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);
                        // Zone summaries use the same identity hand-off to their log rows as
                        // warehouse summaries.
                        context.Entity<a_zone_summary>().Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction(
                                (ActionType, x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_zone_summary_log.ToList()
                                            .ForEach(s =>
                                            {
                                                s.ZoneSummaryId = x.ZoneSummaryId;
                                            });
                                    }
                                });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);
                        // Bin summaries use the same identity hand-off to their log rows.
                        context.Entity<a_bin_summary>().Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction(
                                (ActionType, x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    {
                                        x.a_bin_summary_log.ToList()
                                            .ForEach(s =>
                                            {
                                                s.BinSummaryId = x.BinSummaryId;
                                            });
                                    }
                                });

                        // The entity and transaction writes run inside this delegate. The summary
                        // merges run after it, outside the delegate.
                        DapperExtensions.pipeline.Execute(() =>
                        {
                            // Persists the delivery order together with its order, picking lists
                            // and detail rows in one chained bulk update. This writes the cancel
                            // flags set earlier.
                            context.BulkUpdate(existDO)
                            .ThenBulkUpdate(x => x.a_order)
                            .AlsoBulkUpdate(x => x.a_picking)
                            .ThenBulkUpdate(x => x.a_order_detail)
                            .ThenBulkUpdate(x => x.a_picking_detail);

                            if (dapperDiscrepancyLog.Count > 0)
                            {
                                context.BulkUpdate(dapperDiscrepancyLog);
                            }

                            if (dapperItemSerial.Count > 0)
                            {
                                context.BulkUpdate(dapperItemSerial);
                            }

                            if (dapperPickingSerial.Count > 0)
                            {
                                context.BulkUpdate(dapperPickingSerial);
                            }

                            if (dapperSerialTransactions.Count > 0)
                            {
                                // Each call builds its own timestamp string with millisecond
                                // precision. The two transaction batches may therefore get
                                // different values.
                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                                dapperSerialTransactions, userId, connection, context);
                            }

                            if (dapperSerialTransactionsForUnPick.Count > 0)
                            {
                                InventoryHelper.UpdateSerialTransaction(DateTime.Now.ToString("yyyyMMddHHmmssfff"),
                                dapperSerialTransactionsForUnPick, userId, connection, context);
                            }
                        });

                        //Summary must last to be update to lock the summary
                        if (dapperBinSummaries.Any())
                        {
                            try
                            {
                                var inventorySumary = new InventorySummary();
                                // Recounts serials for the collected keys to rebuild the bin
                                // summaries. It merges them and their log rows only when the count
                                // returns rows.
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(dapperBinSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.BinSummaryList)
                                    .AlsoBulkMerge(x => x.a_bin_summary_log);
                                }

                                // Zone summaries are derived from the same keys after the bin
                                // merge. Warehouse summaries follow, so the chain goes bin, then
                                // zone, then warehouse.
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
                                // Logs the keys that failed, then rethrows. The outer catch then
                                // returns a failure and the scope rolls back.
                                logger.LogUpdateSummaryException(ex, dapperBinSummaries);
                                throw;
                            }
                        }
                    }

                    // Reached only after every write has succeeded. The commit itself happens when
                    // the scope is disposed.
                    scope.Complete();

                    // The response is built inside the scope, but it is returned only if disposal,
                    // and with it the commit, does not throw.
                    resp = new DetailedResponseFormat()
                    {
                        Identifier = data.OrderNumber,
                        Success = true,
                        Message = $@"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) cancelled successfully"
                    };
                }

                // This log runs after the scope is disposed, so it records a cancel that has been
                // committed.
                await logger.LogAsync(compId, nameof(CancelDO), $@"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) cancelled successfully");
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, nameof(CancelDO), ex);
                // Writes a structured Serilog error with the exception message and details, keyed
                // by order number and document type.
                Log.ForContext("ExceptionMessage", Cyrivel.Core.Helpers.LogHelper.GetExceptionMessage(ex))
                    .ForContext("ExceptionMessage2", ex, destructureObjects: true)
                    .Error(ex, "Order Number: {RefNo1}, Doc Type: {RefNo2} hit an exception error",
                    data.OrderNumber, data.DocType);

                // The failure message keeps exception details out of the response. They are kept
                // only in the logs above.
                resp = new DetailedResponseFormat()
                {
                    Identifier = data.OrderNumber,
                    Success = false,
                    Message = $@"{data.ASNType} {data.DocType} Order ({data.OrderNumber}) hit an exception error! Please contact the administrator."
                };
            }

            // Returns either the success response from the scope or the failure response from the
            // catch.
            return resp;
        }

        /// <summary>
        /// True for an active picking serial flagged received-invalid whose item serial is
        /// received, not missing, and in a bin of the destination warehouse.
        /// </summary>
        private static bool IsInvalidReceivedSerial(a_delivery_order existDO, a_picking_serial pickingSerial)
        {
            return pickingSerial.IsActive && pickingSerial.IsReceivedInvalid && pickingSerial.a_item_serial.IsReceived &&
                                    !pickingSerial.a_item_serial.IsMissing &&
                                    (pickingSerial.a_item_serial.a_bin.a_zone.WarehouseId == existDO.a_order.DestinationWarehouseId);
        }

        /// <summary>
        /// True for an active picking serial flagged picked-invalid whose item serial is picked and
        /// in a bin of the destination warehouse. It is the mirror of the non-ASN branch of
        /// IsNormalSerial.
        /// </summary>
        private static bool IsInvalidPickedSerial(a_delivery_order existDO, a_picking_serial pickingSerial)
        {
            return pickingSerial.IsActive && pickingSerial.IsPickedInvalid && pickingSerial.a_item_serial.IsPicked &&
                    pickingSerial.a_item_serial.a_bin.a_zone.WarehouseId == existDO.a_order.DestinationWarehouseId;
        }

        /// <summary>
        /// When IsRDOASN is true, the check uses the received and missing flags. Otherwise it uses
        /// the picked flags. Both forms require an active picking serial and an item located in the
        /// destination warehouse.
        /// </summary>
        private static bool IsNormalSerial(a_delivery_order existDO, a_picking_serial pickingSerial, bool IsRDOASN = false)
        {
            if (IsRDOASN)
            {
                return pickingSerial.IsActive && !pickingSerial.IsReceivedInvalid && pickingSerial.a_item_serial.IsReceived &&
                                    !pickingSerial.a_item_serial.IsMissing &&
                                    (pickingSerial.a_item_serial.a_bin.a_zone.WarehouseId == existDO.a_order.DestinationWarehouseId);
            }
            else
            {
                return pickingSerial.IsActive && !pickingSerial.IsPickedInvalid && pickingSerial.a_item_serial.IsPicked &&
                    pickingSerial.a_item_serial.a_bin.a_zone.WarehouseId == existDO.a_order.DestinationWarehouseId;
            }
        }
    }
}
