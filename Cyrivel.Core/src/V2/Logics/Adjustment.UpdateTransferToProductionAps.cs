/*
 * Creates a pending stock adjustment order for a batch of item serials, with each serial adjusted
 * out as a single unit. It checks that the adjustment type exists and that no serial is already in
 * an open adjustment. It then sets the serials' disposal and write-off transit flags and
 * bulk-inserts the order with one child row per serial. All reads and writes share one ambient
 * TransactionScope (one-minute timeout, ReadCommitted), and the notification email is queued as a
 * delegate that runs only after that scope is disposed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        public static async Task<JsonResponse> UpdateTransferToProductionAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            // Each serial counts as one unit, so every child row records OriginalQty 1,
            // QtyToAdjust 1 and NewQty 0, meaning the whole unit is taken out.
            int stockQty = 1;
            var resp = new JsonResponse();

            // With ReadCommitted, the open-order check below sees only committed rows, and the
            // whole transaction must finish within one minute.
            TransactionOptions transactionOptions = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // Stays null unless an active notification is found, so the call after the using
            // blocks does nothing in that case and on every early return.
            Action sendEmail = null;
            // Async flow is enabled so the ambient transaction follows each awaited continuation;
            // the connection opened inside the scope enlists in it.
            using (var scope = new TransactionScope(TransactionScopeOption.Required,
                transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            using (var conn = new CyrivelDataEntities().Database.Connection)
            using (var context = new DapperPlusContext(conn))
            {
                // Setup Dapper
                context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);
                // Ignore keeps the child collection from being mapped as a column. After the
                // parent insert, AfterAction copies the generated AdjustmentId into each child, so
                // the child insert that follows carries the foreign key.
                context.Entity<a_adjustment>().Identity(order => order.AdjustmentId).Ignore(order => order.a_adjustment_serial).AfterAction((ActionType, order) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        order.a_adjustment_serial.ToList().ForEach(serial => { serial.AdjustmentId = order.AdjustmentId; });
                    }
                });

                // Setup Dapper for log
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                // The item transaction, bin, zone and warehouse summary entities get the same
                // parent-then-child key mapping; the bulk action in this method inserts only the
                // adjustment and its serials.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });
                    }
                });

                context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                    }
                });

                context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_zone_summary_log.ToList().ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                    }
                });

                context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((ActionType, x) =>
                {
                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                    {
                        x.a_warehouse_summary_log.ToList().ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                    }
                });

                // An empty request returns before anything is written, and the scope is left
                // without Complete.
                if (!requestBody.SerialIdDetails.Any())
                {
                    resp.Success = false;
                    resp.Message = "No data submitted";
                    return resp;
                }

                var typeSql = "SELECT * FROM a_adjustment_type WHERE Code = @Code";
                // The type's ApprovalLevel becomes the order's TotalApprovalLevel; an unknown code
                // stops the request before any write.
                var adjType = await conn.QueryFirstOrDefaultAsync<a_adjustment_type>(typeSql, new { Code = requestBody.AdjustmentTypeCode }).ConfigureAwait(false);

                if (adjType == null)
                {
                    resp.Success = false;
                    resp.Message = $"Adjustment type {requestBody.AdjustmentTypeCode} not found. Please create it first";
                    return resp;
                }

                // Check whether one of the serial is not ended adjustment
                var serialError = @"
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
                // Dapper expands IN @SerialIds into one parameter per id. A serial counts as taken
                // when its order is active and not cancelled, approved or rejected, and its own
                // row is not completed, approved or rejected. One match rejects the whole batch.
                var serialIsOther = await conn.QueryAsync<ulong>(serialError, new { SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);
                if (serialIsOther.Any())
                {
                    resp.Success = false;
                    resp.Message = "Some serials already exist in another active adjustment order";
                    return resp;
                }

                // RefNo uses Unix seconds, so a request made at 1700000000 seconds gets
                // ADJ-1700000000.
                var epoch = new DateTimeOffset(DateTime.Now);

                // The approval chain starts at level 0 and runs up to the type's level count.
                var adjOrder = new a_adjustment()
                {
                    WarehouseId = requestBody.WarehouseId,
                    RefNo = $"ADJ-{epoch.ToUnixTimeSeconds()}",
                    AdjustmentTypeId = adjType.AdjustmentTypeId,
                    TotalApprovalLevel = adjType.ApprovalLevel,
                    CurrentApprovalLevel = 0,
                    Remark = requestBody.Remark,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };

                // Each entry in the request adds one row, so an id sent twice produces two child
                // rows.
                foreach (var serial in requestBody.SerialIdDetails)
                {
                    var data = new a_adjustment_serial()
                    {
                        ItemSerialId = serial,
                        OriginalQty = stockQty,
                        NewQty = 0,
                        QtyToAdjust = stockQty,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now,
                    };

                    adjOrder.a_adjustment_serial.Add(data);
                }

                // The transit flags are set inside the same transaction as the insert, so they are
                // committed or rolled back together with the order.
                var updateSql = "UPDATE a_item_serial SET IsDisposalTransit= true, IsWriteOffTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                await conn.ExecuteAsync(updateSql, new { UpdatedDate = DateTime.Now, SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);

                // The child selector makes the bulk insert write the order first, which runs
                // AfterAction to fill AdjustmentId, and then the serial rows.
                await context.BulkActionAsync(action =>
                {
                    action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                }).ConfigureAwait(false);

                var threadName = "Adjustment Request";
                var emailSql = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                // The email is sent only when the company has an active notification named
                // "Adjustment Request".
                var needEmail = await conn.QueryFirstOrDefaultAsync<a_notification>(emailSql, new { Type = threadName, CompId = compId }).ConfigureAwait(false);

                var selectSql = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                // The adjustment is read back by the AdjustmentId set on insert.
                var db = await conn.QueryFirstOrDefaultAsync<a_adjustment>(selectSql, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                var selectedAdj = db;

                if (needEmail != null)
                {
                    // The email is fire-and-forget: it is not awaited and starts after the
                    // transaction commits, so a send failure never affects the response.
                    sendEmail = () => Task.Run(async () =>
                    {
                        return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, threadName).ConfigureAwait(false);
                    });
                }

                // Complete only marks the transaction to commit; the commit itself happens when
                // the scope is disposed at the end of the using blocks.
                scope.Complete();
                resp.Success = true;
            }

            // By this point the scope and connection are disposed, so the email task starts after
            // the commit, and the method returns without waiting for it.
            sendEmail?.Invoke();
            return resp;
        }
    }
}
