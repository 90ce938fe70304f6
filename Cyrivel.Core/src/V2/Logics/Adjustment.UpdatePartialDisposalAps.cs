/*
 * Moves a set of in-stock item serials into a warehouse's disposal bin and records the move as a
 * pending adjustment order, all inside one transaction. It first checks that serials were sent,
 * that the adjustment type exists, that no serial sits in another open adjustment, that a disposal
 * bin is set up and that every serial is still in stock. It then flags the serials as in disposal
 * transit, inserts the order with one line per serial, and merges bin and zone summaries for both
 * the origin bins and the disposal bin. Dapper reads and writes and the Dapper Plus bulk actions
 * share one connection enlisted in the ambient transaction. An e-mail notification, when one is
 * configured for the company, is started only after the transaction commits.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using Dapper;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Transactions;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns Success false with a message on each validation failure, and every such return
        /// happens before any write. Success true is set only once scope.Complete has been called.
        /// Exceptions from queries or bulk actions propagate out, and the uncompleted scope rolls
        /// back the serial update, the order insert and the summary merges together.
        /// </summary>
        public static async Task<JsonResponse> UpdatePartialDisposalAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            JsonResponse resp = new JsonResponse();

            // The one-minute timeout bounds the whole scope, including every awaited query and
            // bulk action; if it passes, the transaction is aborted and nothing is committed.
            // ReadCommitted means the validation reads see only committed rows from other
            // sessions.
            TransactionOptions txOption = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
            };

            Action sendEmail = null;
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // method across awaits, which resume on pool threads because of ConfigureAwait(false);
            // without it the ambient transaction does not flow to those continuations.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, txOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is created inside the scope so that, when it is opened, it
                // enlists in the ambient transaction; the Dapper queries and the Dapper Plus
                // context below both use it.
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // Identity mappings make Dapper Plus write generated keys back onto the
                        // inserted entities, which is how adjOrder.AdjustmentId is known after the
                        // bulk insert.
                        context.Entity<a_adjustment_serial>(null).Identity(serial => serial.AdjustmentSerialId);
                        // The child collection is ignored as a column. After the parent row is
                        // inserted or merged, the AfterAction copies its AdjustmentId onto each
                        // serial line, so the chained insert of a_adjustment_serial carries the
                        // parent's key.
                        context.Entity<a_adjustment>(null).Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction(((DapperPlusActionKind ActionType, a_adjustment order) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    order.a_adjustment_serial.ToList().ForEach(serial =>
                                    {
                                        serial.AdjustmentId = order.AdjustmentId;
                                    });
                                }
                            }));

                        // Item transactions and their detail rows use the same parent-to-child key
                        // copy after insert or merge.
                        context.Entity<a_item_tran_detail>(null).Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>(null).Table("a_item_tran").Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction(((DapperPlusActionKind ActionType, a_item_tran x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s =>
                                    {
                                        s.ItemTranId = x.ItemTranId;
                                    });
                                }
                            }));

                        // Bin summaries are merged with their logs further down; this AfterAction
                        // gives each log the BinSummaryId that the merge produced or matched.
                        context.Entity<a_bin_summary_log>(null).Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>(null).Table("a_bin_summary").Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction(((DapperPlusActionKind ActionType, a_bin_summary x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s =>
                                    {
                                        s.BinSummaryId = x.BinSummaryId;
                                    });
                                }


                            }));

                        // Zone summaries follow the same pattern, so their logs get the
                        // ZoneSummaryId before they are merged.
                        context.Entity<a_zone_summary_log>(null).Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>(null).Table("a_zone_summary").Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction(((DapperPlusActionKind ActionType, a_zone_summary x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s =>
                                    {
                                        s.ZoneSummaryId = x.ZoneSummaryId;
                                    });
                                }
                            }));

                        context.Entity<a_warehouse_summary_log>(null).Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>(null).Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction(((DapperPlusActionKind ActionType, a_warehouse_summary x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s =>
                                    {
                                        s.WarehouseSummaryId = x.WarehouseSummaryId;
                                    });
                                }
                            }));

                        // An empty serial list is rejected before any database read.
                        if (!requestBody.SerialIdDetails.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No data submitted";
                            return resp;
                        }

                        string getAdjTypeSql = @"SELECT * FROM a_adjustment_type WHERE Code = @Code";
                        // The type is found by its Code, and its id and ApprovalLevel are copied
                        // onto the new order, so a missing type stops the request here.
                        var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(getAdjTypeSql, new { Code = requestBody.AdjustmentTypeCode }).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Adjustment type {requestBody.AdjustmentTypeCode} not found. Please create it first";
                            return resp;
                        }

                        string getActiveSql = @"
                                                    SELECT 
                                                        aserial.ItemSerialId 
                                                    FROM 
                                                        a_adjustment adj 
                                                    INNER JOIN 
                                                        a_adjustment_serial aserial 
                                                    ON adj.AdjustmentId = aserial.AdjustmentId
                                                    WHERE 
                                                        adj.IsActive
                                                        AND NOT (adj.IsCancelled OR adj.IsApproved OR adj.IsRejected)
                                                        AND NOT (aserial.IsCompleted OR aserial.IsApproved OR aserial.IsRejected)
                                                        AND aserial.ItemSerialId IN @SerialIds
                        ";

                        // A serial counts as taken when it is on a line that is not completed,
                        // approved or rejected, in an active order that is not cancelled, approved
                        // or rejected. One match anywhere rejects the whole request, not just that
                        // serial.
                        var activeSerials = await connection.QueryAsync<ulong>(getActiveSql, new
                        {
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);

                        if (activeSerials.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Some serials already exist in another active adjustment order";
                            return resp;
                        }

                        // GROUP BY bin.BinId yields one row per origin bin, each carrying its zone
                        // and warehouse, and these rows are later matched to summaries by BinId.
                        string getBinIdSql = @"
                                            SELECT 
                                                bin.BinId, 
                                                zone.ZoneId AS ZoneId,
                                                zone.WarehouseId AS WarehouseId
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @Serial
                                                AND iserial.IsActive AND NOT iserial.IsIssued AND NOT iserial.IsSold
                                                AND NOT iserial.IsDisposed AND NOT iserial.IsWriteOff
                                            GROUP BY bin.BinId
                        ";

                        // Only serials that are still in stock (active, not issued, sold, disposed
                        // or written off) give origin bins. A request holding a serial outside this
                        // set is rejected below.
                        IEnumerable<BinDetailSimple> binDetails = await connection.QueryAsync<BinDetailSimple>
                            (getBinIdSql, new { Serial = requestBody.SerialIdDetails }).ConfigureAwait(false);

                        string getDisposalBinSql = @"
                                                        SELECT
	                                                        bin.BinId AS BinId,
                                                            zone.ZoneId AS ZoneId,
                                                            zone.WarehouseId AS WarehouseId
                                                        FROM a_bin bin
                                                        INNER JOIN a_bin_type btype
	                                                        ON bin.BinTypeId = btype.BinTypeId
                                                        INNER JOIN a_zone zone
	                                                        ON bin.ZoneId = zone.ZoneId
                                                        WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'DISPOSAL'
	                                                        AND zone.WarehouseId = @WarehouseId
                        ";

                        // If the warehouse has several active DISPOSAL bins, the query takes the
                        // first row returned; there is no ORDER BY, so which bin is used is not
                        // fixed.
                        var disposalBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(getDisposalBinSql, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                        if (disposalBin == null)
                        {
                            resp.Success = false;
                            resp.Message = "No disposal bin setup for this location";
                            return resp;
                        }

                        // Add to adjustment order
                        a_adjustment adjOrder = new a_adjustment()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{new DateTimeOffset(DateTime.Now).ToUnixTimeSeconds()}",
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            Reason = requestBody.Reason,
                            Remark = requestBody.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        // Every serial line gets the same OriginalQty and NewQty from the request,
                        // and QtyToAdjust is their difference, so OriginalQty 10 and NewQty 4 give
                        // 6 for each serial. The lines are only attached to adjOrder here and are
                        // written by the bulk insert below.
                        foreach (ulong id in requestBody.SerialIdDetails)
                        {
                            a_adjustment_serial serialAdd = new a_adjustment_serial()
                            {
                                ItemSerialId = (long)id,
                                OriginalQty = requestBody.OriginalQty,
                                NewQty = requestBody.NewQty,
                                QtyToAdjust = requestBody.OriginalQty - requestBody.NewQty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };
                            adjOrder.a_adjustment_serial.Add(serialAdd);
                        }

                        string getSerailDetailSql = @"
                                                        SELECT
                                                            ItemSerialId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            Batch,
                                                            @Warehouse AS WarehouseId,
                                                            BinId AS OriginBin
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @ItemSerialId
                                                            AND IsActive AND NOT IsIssued AND NOT IsSold
                                                            AND NOT IsDisposed AND NOT IsWriteOff
                        ";

                        // Each row carries the requested WarehouseId, passed in as a parameter,
                        // and the serial's current BinId as OriginBin, read before the update
                        // below moves the serial.
                        IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(getSerailDetailSql, new
                        {
                            Warehouse = requestBody.WarehouseId,
                            ItemSerialId = requestBody.SerialIdDetails,
                        }).ConfigureAwait(false);

                        // Compares the in-stock rows with the distinct requested ids. For ids 5,
                        // 5, 7 the distinct count is 2; if serial 7 is already disposed, only one
                        // row comes back and the request is rejected. Repeated ids do not trip the
                        // check, because IN matches each stored serial once.
                        if (serialTranDetailList.Count() != requestBody.SerialIdDetails.Distinct().Count())
                        {
                            resp.Success = false;
                            resp.Message = "Some serials are not available for adjustment";
                            return resp;
                        }

                        // update serial bin to disposal bin but keep current status
                        string updateSqlString = @"UPDATE a_item_serial SET BinId = @BinId, IsDisposalTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                        // The move happens before the summaries are built, so any read made on
                        // this connection within the transaction sees the serials already in the
                        // disposal bin.
                        await connection.ExecuteAsync(updateSqlString, new { BinId = disposalBin.BinId, UpdatedDate = DateTime.Now, SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);

                        // After this call adjOrder.AdjustmentId holds the generated key, and each
                        // serial line has been inserted with it through the AfterAction mapped
                        // above.
                        await context.BulkActionAsync(action => action.BulkInsert(adjOrder, order => order.a_adjustment_serial)).ConfigureAwait(false);

                        List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();

                        // bin item summaries for origin bins
                        binSummaries = serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.OriginBin, x.Batch })
                            .Select(y => new SummaryModelSimple()
                            {
                                BinDetail = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                ItemMasterId = y.Key.ItemMasterId.Value,
                                ItemUomId = y.Key.ItemUomId.Value,
                                Batch = y.Key.Batch,
                            })
                            .ToList();

                        // bin item summaries for disposal
                        binSummaries.AddRange(serialTranDetailList.GroupBy(x => new { x.ItemMasterId, x.ItemUomId, x.Batch })
                            .Select(y => new SummaryModelSimple()
                            {
                                BinDetail = disposalBin,
                                ItemMasterId = y.Key.ItemMasterId.Value,
                                ItemUomId = y.Key.ItemUomId.Value,
                                Batch = y.Key.Batch
                            })
                            .ToList()
                        );

                        //bin summary
                        InventorySummary inventorySumary = new InventorySummary();

                        // The helper receives both origin and disposal keys, and the merge is
                        // skipped when it returns nothing.
                        inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false);
                        if (inventorySumary.BinSummaryList.Any())
                        {
                            // AlsoBulkMerge writes the logs after their parent summaries and
                            // relies on the AfterAction mapped above to fill in BinSummaryId.
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log)).ConfigureAwait(false);
                        }

                        //zoneSummary
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                        // Zone summaries are derived from the same key list and merged with their
                        // logs in the same way, and only when the list is non-empty.
                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log)).ConfigureAwait(false);
                        }

                        //send email
                        string type = "Adjustment Request";
                        // The notification is looked up by its fixed name and the caller's
                        // company, and only an active row turns on the e-mail.
                        string needEmailSql = @"SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                        a_notification needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(needEmailSql, new { Type = type, CompId = compId }).ConfigureAwait(false);

                        string selectedAdjSql = @"SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                        // The order is read back by the AdjustmentId set on insert, inside the open
                        // transaction, for the e-mail.
                        a_adjustment selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(selectedAdjSql, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                        // sendEmail stays null when no active notification is found, and in that
                        // case nothing is sent.
                        if (needEmail != null)
                        {
                            // The e-mail is fire-and-forget, started after the scope commits. It is
                            // not awaited, so its failures do not reach this method.
                            sendEmail = () => Task.Run(async () =>
                            {
                                // selectedAdj is captured by the closure, so the e-mail uses the
                                // AdjustmentId that was read back inside the transaction.
                                return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                            });
                        }
                    }
                }

                // Complete only marks the scope; the commit happens when the using block disposes
                // it. Any exception before this point leaves the scope uncompleted, and everything
                // written above is rolled back.
                scope.Complete();
                resp.Success = true;
            }

            // A commit failure during the scope's disposal throws before this line, so no e-mail
            // is started for an order that was not saved.
            sendEmail?.Invoke();
            return resp;
        }
    }
}
