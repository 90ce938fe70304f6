/*
 * Creates one adjustment order for a batch of item serials and flags those serials as in disposal
 * and write-off transit, all inside one transaction scope. It first checks the input, then looks
 * up the adjustment type, then refuses serials that already sit on an open adjustment. Next it
 * builds the order with one child row per serial, updates the serial flags and bulk-inserts the
 * order together with its children. If the company has an active notification of this type, it
 * prepares an email action that runs only once the scope has been left; the `sendEmail` and
 * `response` locals carry that outcome out of the scope.
 */
using System;
using System.Linq;
using System.Data.OleDb;
using System.Dynamic;
using System.Threading;
using System.Threading.Tasks;
using System.Transactions;
using System.Security.Cryptography;
using System.Data.SqlClient;
using System.Net.Mail;
using MySql.Data.MySqlClient;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using static Dapper.SqlMapper;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Helpers;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        public static async Task<JsonResponse> UpdatePartialTransferAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            JsonResponse response = new JsonResponse();

            Action sendEmail = null;
            // `TransactionScopeAsyncFlowOption.Enabled` lets the ambient transaction follow the
            // awaits below. The scope has a one-minute timeout and ReadCommitted isolation, and
            // the connection is created inside it so it can enlist.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, new TransactionOptions { Timeout = TimeSpan.FromMinutes(1)		, IsolationLevel = IsolationLevel.ReadCommitted }, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var dbConnection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(dbConnection))
                    {
                        // Mapping `AdjustmentSerialId` as identity makes Dapper Plus write the
                        // generated key back onto each inserted child object.
                        context.Entity<a_adjustment_serial>().Identity(x => x.AdjustmentSerialId);
                        // `Ignore` keeps the navigation collection from being treated as a column.
                        // After the parent is inserted or merged, `AfterAction` copies its new
                        // `AdjustmentId` onto every child, so the child rows carry the right
                        // foreign key when they are inserted next.
                        context.Entity<a_adjustment>().Identity(x => x.AdjustmentId).Ignore(x => x.a_adjustment_serial).AfterAction((action, order) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                order.a_adjustment_serial.ToList().ForEach(x => { x.AdjustmentId = order.AdjustmentId; });
                        });
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // Item transactions, bin, zone and warehouse summaries use the same
                        // parent-then-children pattern: the parent's generated key is pushed into
                        // its log or detail rows after each insert or merge.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                x.a_item_tran_detail.ToList().ForEach(s => { s.ItemTranId = x.ItemTranId; });
                        });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                x.a_bin_summary_log.ToList().ForEach(s => { s.BinSummaryId = x.BinSummaryId; });
                        });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                x.a_zone_summary_log.ToList().ForEach(s => { s.ZoneSummaryId = x.ZoneSummaryId; });
                        });
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                                x.a_warehouse_summary_log.ToList().ForEach(s => { s.WarehouseSummaryId = x.WarehouseSummaryId; });
                        });

                        // An empty serial list returns a failure before any query or write is
                        // made.
                        if (!requestBody.SerialIdDetails.Any())
                        {
                            response.Success = false;
                            response.Message = "No data submitted";

                            return response;
                        }

                        string typeSql = "SELECT * FROM a_adjustment_type WHERE Code = @Code";

                        // The type supplies both `AdjustmentTypeId` and the number of approval
                        // levels the new order needs; an unknown code stops the request.
                        var adjType = await dbConnection.QueryFirstOrDefaultAsync<a_adjustment_type>(typeSql, new { Code = requestBody.AdjustmentTypeCode }).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            response.Success = false;
                            response.Message = $"Adjustment type {requestBody.AdjustmentTypeCode} not found. Please create it first";

                            return response;
                        }

                        // A serial counts as taken when its adjustment is active and not
                        // cancelled, approved or rejected, and its own serial row is not
                        // completed, approved or rejected. Dapper expands `IN @SerialIds` into one
                        // parameter per list element.
                        string checkSql = @"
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

                        var existingAdj = await dbConnection.QueryAsync<ulong>(checkSql, new { SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);
                        // A single clash rejects the whole request, so no serial in the batch is
                        // adjusted.
                        if (existingAdj.Any())
                        {
                            response.Success = false;
                            response.Message = $"Some serials already exist in another active adjustment order";

                            return response;
                        }

                        var date = new DateTimeOffset(DateTime.Now);

                        // `RefNo` is built from Unix seconds, so a request made at 1700000000
                        // seconds gets "ADJ-1700000000". `CurrentApprovalLevel` starts at 0 and is
                        // counted against `TotalApprovalLevel`, which is copied from the type.
                        var adjOrder = new a_adjustment()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{date.ToUnixTimeSeconds()}",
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
                            // Every serial gets the same `OriginalQty` and `NewQty` from the
                            // request. `QtyToAdjust` is original minus new, so 10 and 7 give 3,
                            // and a rise such as 5 to 8 gives -3.
                            var adjSerial = new a_adjustment_serial
                            {
                                ItemSerialId = serialId,
                                OriginalQty = requestBody.OriginalQty,
                                NewQty = requestBody.NewQty,
                                QtyToAdjust = (decimal)(requestBody.OriginalQty - requestBody.NewQty),
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            adjOrder.a_adjustment_serial.Add(adjSerial);
                        }

                        #region Update serial status

                        // This update sets both transit flags on every submitted serial. It runs
                        // before the order insert but in the same scope, so it is undone if the
                        // scope is never completed.
                        string updSerialSql = "UPDATE a_item_serial SET IsDisposalTransit= true, IsWriteOffTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";

                        await dbConnection.ExecuteAsync(updSerialSql, new { UpdatedDate = DateTime.Now, SerialIds = requestBody.SerialIdDetails }).ConfigureAwait(false);

                        #endregion

                        #region Create adjustment order
                        
                        await context.BulkActionAsync(action =>
                        {
                            // The parent is inserted first and the `AfterAction` registered above
                            // fills `AdjustmentId` on each child. The children selected by the
                            // lambda are then inserted with that key.
                            action.BulkInsert(adjOrder, order => order.a_adjustment_serial);

                        }).ConfigureAwait(false);

                        #endregion

                        string type = "Adjustment Request";
                        string notiSql = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";

                        // A null result means no active notification named "Adjustment Request"
                        // exists for this company, so no email is prepared.
                        var needEmail = await dbConnection.QueryFirstOrDefaultAsync<a_notification>(notiSql, new { Type = type, CompId = compId }).ConfigureAwait(false);

                        #region Send email

                        string sql = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";

                        // The order is read back by the AdjustmentId set on insert.
                        var adjOrd = await dbConnection.QueryFirstOrDefaultAsync<a_adjustment>(sql, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                        // `selectedAdj` is captured by the email closure, which runs later, after
                        // this block has been left.
                        var selectedAdj = adjOrd;

                        if (needEmail != null)
                        {
                            // The email runs unawaited on a background task started after commit, so
                            // the response does not wait for it and its failures are not reported here.
                            sendEmail = () => Task.Run(async () =>
                            {
                                return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                            });
                        }

                        #endregion
                    }
                }

                // Only this call lets the scope commit when it is disposed. The early returns
                // above leave without it, so the scope is not committed.
                scope.Complete();

                // `Success` is set only after `Complete`, so every failure response above keeps
                // the value set on its own path.
                response.Success = true;
            }

            // The action is invoked after the `using` block has ended, outside the transaction,
            // and only when a notification was found; the response is returned without waiting for
            // the email.
            sendEmail?.Invoke();
            return response;

        }
    }
}
