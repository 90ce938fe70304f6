/*
 * Creates an "adjust-out full" request that removes whole item serials, doing all database work
 * inside one ambient transaction. It maps the Dapper Plus parent and child entities so that each
 * parent's generated key is copied onto its child rows. It then checks the input and the
 * adjustment type, and rejects serials already held by another open adjustment. Next it flags the
 * serials as in transit and bulk-inserts the adjustment with one row per serial. Any notification
 * email is only queued inside the scope and sent after the transaction scope has been completed
 * and disposed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using RestSharp;
using Serilog;
using System;
using System.Data.Common;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// compId selects the company's notification settings and is passed to the email helper;
        /// userId is stamped as CreatedBy on the adjustment and on every serial row.
        /// </summary>
        public static async Task<JsonResponse> UpdateAdjustOutFullAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            // Each serial is one unit, so every serial row records OriginalQty 1, QtyToAdjust 1
            // and NewQty 0, meaning the whole unit is adjusted out.
            int qty = 1;
            JsonResponse result = new JsonResponse();

            // The scope joins an ambient transaction if one exists (Required), and async flow is
            // enabled so the transaction stays attached across the awaits below.
            var options = new System.Transactions.TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Declared outside the scope so the email is triggered only after the transaction
            // scope is disposed, never while it is still open.
            Action sendEmail = null;
            using (var transactionScope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required, options, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                // Dapper calls on this connection run inside the transaction scope, so the serial
                // update and the bulk insert commit or roll back together.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var dapperPlusContext = new DapperPlusContext(connection))
                    {
                        // Identity tells Dapper Plus to read the generated AdjustmentSerialId back
                        // into each inserted serial object.
                        dapperPlusContext.Entity<a_adjustment_serial>().Identity(
                               serial => serial.AdjustmentSerialId);
                        // Ignore keeps the navigation collection from being mapped as a column;
                        // AfterAction copies the new AdjustmentId onto each child after the parent
                        // insert, so the chained child insert carries the correct foreign key.
                        dapperPlusContext.Entity<a_adjustment>()
                            .Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction((ActionType, order) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.BulkInsert)
                                    order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                            });

                        #region item_tran
                        // The item transaction and summary entities below use the same pattern:
                        // identity read-back on the parent, and the parent key copied onto its log
                        // or detail rows after an insert.
                        dapperPlusContext.Entity<a_item_tran_detail>()
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId);

                        dapperPlusContext.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.BulkInsert)
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            });
                        #endregion

                        #region summary_log
                        dapperPlusContext.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        dapperPlusContext.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.BulkInsert)
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            });

                        dapperPlusContext.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        dapperPlusContext.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.BulkInsert)
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            });

                        dapperPlusContext.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);

                        dapperPlusContext.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert ||
                                    ActionType == DapperPlusActionKind.BulkInsert)
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            });
                        #endregion

                        // An empty serial list ends the call before any write; returning without
                        // Complete leaves the scope to roll back.
                        if (!requestBody.SerialIdDetails.Any())
                        {
                            result.Success = false;
                            result.Message = "No data submitted";

                            return result;
                        }

                        #region Check if data exist in an incomplete adjustment request
                        // The adjust-out type is found by a fixed code; its id and approval level
                        // are copied onto the new request.
                        string sqlAdjType = $@"SELECT * FROM a_adjustment_type WHERE Code = 'ADJO IHF'";
                        a_adjustment_type adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(sqlAdjType).ConfigureAwait(false);

                        if (adjType == null)
                        {
                            result.Success = false;
                            result.Message = $@"Adjustment type Adjust-Out Full not found. Please create it first";

                            return result;
                        }

                        // Finds submitted serials that sit in an active adjustment not yet
                        // cancelled, approved or rejected, on a serial row not yet completed,
                        // approved or rejected. Dapper expands the IN @SerialIds list into one
                        // parameter per id.
                        var sql = $@"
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

                        var existingSerials = await connection.QueryAsync<ulong>(sql, new
                        {
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);

                        // A single clash rejects the whole request, so no partial adjustment is
                        // ever created.
                        if (existingSerials.Any())
                        {
                            result.Success = false;
                            result.Message = "Some serials already exist in another active adjustment order";

                            return result;
                        }
                        #endregion


                        // RefNo is "ADJ-" plus the current time as Unix seconds.
                        // CurrentApprovalLevel starts at 0, to be compared against
                        // TotalApprovalLevel taken from the type.
                        var adjOrder = new a_adjustment
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = "ADJ-" + new DateTimeOffset(System.DateTime.Now).ToUnixTimeSeconds(),
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            Remark = requestBody.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        // One serial row is built per submitted id, in input order, with each
                        // unsigned id cast to the signed ItemSerialId column.
                        foreach (ulong t in requestBody.SerialIdDetails)
                        {
                            var serial = new a_adjustment_serial
                            {
                                ItemSerialId = (long)t,
                                OriginalQty = qty,
                                NewQty = 0,
                                QtyToAdjust = qty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };
                            adjOrder.a_adjustment_serial.Add(serial);
                        }

                        // Flags every submitted serial as in disposal and write-off transit before
                        // the insert; both statements share the transaction, so neither persists
                        // unless Complete is reached.
                        var sqlSerial = @"UPDATE a_item_serial SET IsDisposalTransit= true, IsWriteOffTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                        await connection.ExecuteAsync(sqlSerial, new
                        {
                            UpdatedDate = DateTime.Now,
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);

                        // Inserts the adjustment first and then its serial rows; the AfterAction
                        // mapping above supplies each child's AdjustmentId between the two steps.
                        await dapperPlusContext.BulkActionAsync(action =>
                            action.BulkInsert(adjOrder, order => order.a_adjustment_serial)
                        ).ConfigureAwait(false);
                        
                        #region send email
                        var type = "Adjustment Request";
                        // An email is wanted only when an active notification named "Adjustment
                        // Request" exists for this company.
                        var sqlNoti = @"SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                        var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(sqlNoti, new { Type = type, CompId = compId }).ConfigureAwait(false);

                        // The request is read back by its generated AdjustmentId for the email.
                        var sqlAdj = @"SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                        var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(sqlAdj, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                        // With no matching notification, sendEmail stays null and the call after
                        // the scope does nothing.
                        if (needEmail != null)
                        {
                            // Task.Run starts the email without awaiting it, so the response does
                            // not wait for sending and a send failure is not reported in result.
                            sendEmail = () => System.Threading.Tasks.Task.Run(async () => await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type));
                        }
                        #endregion

                        // Complete only marks the transaction to commit; the commit itself happens
                        // when the scope is disposed at the end of the using block.
                        transactionScope.Complete();
                        result.Success = true;
                    }
                }
            }

            // Runs after the scope's disposal, so the email helper works from data that has
            // already been committed.
            sendEmail?.Invoke();
            return result;
        }
    }
}
