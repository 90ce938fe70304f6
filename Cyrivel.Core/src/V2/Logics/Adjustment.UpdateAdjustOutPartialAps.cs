/*
 * Creates an "adjust out" order for a set of item serials inside one ambient transaction. The
 * method maps the adjustment and its serial rows for Dapper Plus. It rejects an empty request, a
 * missing ADJO IHP type, or serials already held by an open adjustment. It then flags the serials
 * as in disposal and write-off transit and bulk-inserts the order with its serial rows. An e-mail
 * notification may be prepared inside the scope, but it starts only after the transaction has
 * completed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using IsolationLevel = System.Transactions.IsolationLevel;
using System.Data.Entity;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns Success false with a message for each rejection case and Success true after
        /// commit. Every serial in the request gets the same original and new quantity.
        /// </summary>
        public static async Task<JsonResponse> UpdateAdjustOutPartialAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            var resp = new JsonResponse();

            // One-minute timeout; if the work runs longer, the transaction is aborted and nothing
            // is committed.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // Declared outside the scope so the notification can start only after the scope is
            // disposed. An exception before Complete leaves it unset, so no e-mail goes out.
            Action sendEmail = null;
            // Async flow must be enabled so the ambient transaction follows the awaits below,
            // which use ConfigureAwait(false) and may resume on another thread. The Dapper
            // commands on the connection enlist in this transaction.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    // Child rows get their identity keys filled in by the bulk insert.
                    context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);

                    // The navigation collection is ignored when writing the parent's own columns.
                    // After the parent row is inserted or merged, its new AdjustmentId is copied
                    // into every child, so the child rows are written with the right foreign key.
                    context.Entity<a_adjustment>()
                        .Identity(order => order.AdjustmentId)
                        .Ignore(order => order.a_adjustment_serial)
                        .AfterAction((ActionType, order) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                        });

                    // The remaining mappings follow the same parent-then-children pattern: table
                    // name, identity, and copying the parent key into its detail or log rows after
                    // an insert or merge.
                    context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                    context.Entity<a_item_tran>()
                        .Table("a_item_tran")
                        .Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        });

                    context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                    context.Entity<a_bin_summary>()
                        .Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                        });

                    context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                    context.Entity<a_zone_summary>()
                        .Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                        });

                    context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                    context.Entity<a_warehouse_summary>()
                        .Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                        });

                    // Checked before any query runs, so an empty list returns with no writes made
                    // and the scope is disposed without Complete.
                    if (requestBody.SerialIdDetails.Any() == false)
                    {
                        resp.Success = false;
                        resp.Message = "No data submitted";
                        return resp;
                    }

                    // -- Get adj type
                    const string getAdjTypeSql = "SELECT * FROM a_adjustment_type WHERE Code = 'ADJO IHP'";
                    // The type supplies the AdjustmentTypeId and the number of approval levels
                    // copied onto the new order.
                    var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(getAdjTypeSql).ConfigureAwait(false);
                    if (adjType == null)
                    {
                        resp.Success = false;
                        resp.Message = "Adjustment type ADJO IHP not found. Please create it first";
                        return resp;
                    }

                    // -- Check if serial already in another active adjust qty order
                    const string getSerialInAdjOrder = @"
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

                    // A serial counts as busy if its order is active and not cancelled, approved
                    // or rejected, and its own row is not completed, approved or rejected. A
                    // single busy serial rejects the whole request.
                    var adjExistingSerial = await connection.QueryAsync<ulong>(getSerialInAdjOrder, new { SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);
                    if (adjExistingSerial.Any())
                    {
                        resp.Success = false;
                        resp.Message = "Some serials already exist in another active adjustment order";
                        return resp;
                    }

                    // -- Create Adj log
                    var currentUnixTimestamp = new DateTimeOffset(DateTime.Now);
                    // RefNo is "ADJ-" followed by the current Unix time in seconds. The order
                    // starts at approval level 0 of the type's ApprovalLevel levels.
                    var adjOrder = new a_adjustment
                    {
                        WarehouseId = requestBody.WarehouseId,
                        RefNo = $"ADJ-{currentUnixTimestamp.ToUnixTimeSeconds()}",
                        AdjustmentTypeId = adjType.AdjustmentTypeId,
                        TotalApprovalLevel = adjType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        Remark = requestBody.Remark,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    foreach (var serialId in requestBody.SerialIdDetails)
                    {
                        // QtyToAdjust is original minus new, cast to long so any fractional part
                        // is dropped. For example, OriginalQty 10 and NewQty 7 give 3; values of
                        // 10 and 7.5 would give 2.
                        var row = new a_adjustment_serial
                        {
                            ItemSerialId = serialId,
                            OriginalQty = (decimal)requestBody.OriginalQty,
                            NewQty = (decimal)requestBody.NewQty,
                            QtyToAdjust = (long)(requestBody.OriginalQty - requestBody.NewQty),
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        adjOrder.a_adjustment_serial.Add(row);
                    }

                    //Update each of the serial transit state to being disposed or written off
                    const string getAllSerials = "UPDATE a_item_serial SET IsDisposalTransit= true, IsWriteOffTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                    // Runs before the insert but in the same transaction, so a failure in the bulk
                    // insert also undoes these flags.
                    await connection.ExecuteAsync(getAllSerials, new { UpdatedDate = DateTime.Now, SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);

                    // Inserts the order first. Through the AfterAction hook, its new AdjustmentId
                    // is then stamped on the serial rows before they are inserted.
                    await context.BulkActionAsync(action =>
                    {
                        action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                    }).ConfigureAwait(false);


                    var type = "Adjustment Request";
                    const string getSetting = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                    // An active notification row with this name for this company turns the e-mail
                    // on; null means no e-mail is sent.
                    var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(getSetting, new { Type = type, CompId = compId }).ConfigureAwait(false);

                    const string getSelectedAdj = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                    // The saved order is read back by the identity set on insert to get its
                    // AdjustmentId for the e-mail.
                    var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(getSelectedAdj, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                    // -- send adjustment email notification
                    if (needEmail != null)
                    {
                        // Only the delegate is built here. The task it starts is never awaited, so
                        // a failed send does not change the response.
                        sendEmail = () => Task.Run(async () =>
                        {
                            return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                        });
                    }
                }

                // Marks the scope to commit when it is disposed at the closing brace. The response
                // is marked successful only after this point.
                scope.Complete();
                resp.Success = true;
            }

            // Runs after the commit, so the e-mail helper sees committed data. The delegate is
            // null when no notification setting was found.
            sendEmail?.Invoke();
            return resp;
        }
    }
}
