/*
 * Two static methods of the partial Adjustment class each raise a pending adjustment order for a
 * list of item serials: the full variant gives every serial a one-unit quantity, and the partial
 * variant takes the quantities from the request. Each runs in a one-minute ReadCommitted
 * TransactionScope and wraps a connection from the entity data context in a Dapper Plus context.
 * The steps run in a fixed order: reject an empty list, look up the adjustment type by code,
 * refuse serials already on an open order, flag the serials as in transit, bulk insert the order
 * with its lines, then check the notification setting. An email callback is captured inside the
 * scope and run only after it is disposed.
 */
using System;
using System.Data;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;


namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /*
         * Start Adjust Surplus and Adjust Deficit
         */
        public static async Task<JsonResponse> UpdateAdjustInFullAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            // The quantity every serial line gets in the full variant; it fills both NewQty and
            // QtyToAdjust while OriginalQty stays 0, so each serial is recorded as going from 0 to
            // 1.
            int sql = 1;
            var resp = new JsonResponse();

            // A scope still open after one minute is aborted, so a slow bulk insert or lookup
            // fails the whole request and nothing in it is committed.
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
            };
            // Holds the email call built inside the scope so it can run after the scope is
            // disposed, which keeps the send out of the database transaction and happens only on
            // the success path.
            Action sendEmail = null;
            // Async flow must be enabled for the ambient transaction to follow the awaits below;
            // without it the scope would not cover the continuations. Returning before Complete
            // disposes the scope without committing.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection comes from the entity data context and is used directly by both
                // Dapper queries and the bulk context, so all statements share the same ambient
                // transaction.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // The mappings below are set on this context only and must be registered
                    // before BulkActionAsync runs, since the insert uses them to read identities
                    // and fill child keys.
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Identity tells Dapper Plus to write the database-generated key back into
                        // AdjustmentSerialId after insert instead of inserting a value for it.
                        context.Entity<a_adjustment_serial>()
                            .Identity(serial => serial.AdjustmentSerialId);

                        // The serial collection is ignored as a column, and the AfterAction copies
                        // the new AdjustmentId onto every child line once the parent row exists,
                        // so the child insert carries the right foreign key.
                        context.Entity<a_adjustment>()
                            .Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction((ActionType, order) =>
                            {
                                // Only inserts and merges produce a fresh key worth copying; other
                                // action kinds leave the children untouched.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                            });

                        // The same identity and child-key pattern is applied to item transactions
                        // and their details, each with an explicit table name.
                        context.Entity<a_item_tran_detail>()
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId);
                        // After an insert or merge, each detail row receives the parent's
                        // generated ItemTranId.
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            });
                        // Bin, zone and warehouse summaries follow the same pairing: each log
                        // row's parent key is filled from its summary's new identity.
                        context.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            });

                        context.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            });
                        context.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);

                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            });


                        // Checked before any write, so an empty list returns with nothing changed;
                        // a null list makes Any throw instead of returning this message.
                        if (!requestBody.SerialIdDetails.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No data submitted";
                            return resp;
                        }

                        // check if adjust in full reason is configured
                        var sqlAdi = "SELECT * FROM a_adjustment_type WHERE Code = 'ADJI IHF'";
                        // QueryFirstOrDefault gives null when no row has this code and the first
                        // row when several do; the found type supplies the order's type id and
                        // approval level count.
                        var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(sqlAdi).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = "Adjustment type Adjust-In Full not found. Please create it first";
                            return resp;
                        }

                        // prevent issue or return if the items have a pending adjustment order uncompleted (due to reason or quotation)
                        var itemActiveAdi = @"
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
                        // Dapper expands the SerialIds list into one parameter per value for the
                        // IN clause. A serial counts as pending when its order is active and not
                        // cancelled, approved or rejected, and its own line is not completed,
                        // approved or rejected.
                        var hasPendingOrderAdi = await connection.QueryAsync<ulong>(itemActiveAdi, new
                        {
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);
                        // A single match blocks the whole request, and the message does not say
                        // which serials matched.
                        if (hasPendingOrderAdi.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Some serials already exist in another active adjustment order";
                            return resp;
                        }


                        // Creation of new adjustment order
                        var dtOffset = new DateTimeOffset(DateTime.Now);
                        // RefNo is built from Unix seconds, so an order raised at 1,700,000,000
                        // seconds gets "ADJ-1700000000". The order is read back by its new
                        // identity further down.
                        var adjOrder = new a_adjustment
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{dtOffset.ToUnixTimeSeconds()}",
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            Remark = requestBody.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        // One line per entry in the list, so a serial listed twice produces two
                        // lines on the order even though the UPDATE below matches it once.
                        foreach (var item in requestBody.SerialIdDetails)
                        {
                            // Every line gets OriginalQty 0 and NewQty and QtyToAdjust of 1 from
                            // the local above, whatever the serial's current quantity.
                            var serial = new a_adjustment_serial
                            {

                                ItemSerialId = item,
                                OriginalQty = 0,
                                NewQty = sql,
                                QtyToAdjust = sql,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            adjOrder.a_adjustment_serial.Add(serial);
                        }

                        // update is_disposal_transit and is_writeoff_transit to true 
                        var updSql = "UPDATE a_item_serial SET IsDisposalTransit= true, IsWriteOffTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                        // Runs before the bulk insert but in the same transaction, so if the
                        // insert throws, the scope is disposed without Complete and these flags
                        // are not committed.
                        await connection.ExecuteAsync(updSql, new
                        {
                            UpdatedDate = DateTime.Now,
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);

                        // Inserts the order first, reads back its AdjustmentId through the
                        // identity mapping, lets the AfterAction copy it onto each line, and then
                        // inserts the lines.
                        await context.BulkActionAsync(action => action.BulkInsert(adjOrder, order => order.a_adjustment_serial)).ConfigureAwait(false);



                        /** send email **/
                        const string type = "Adjustment Request";
                        var needSendEmailSql = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                        // An email goes out only when an active notification with this name exists
                        // for the caller's company; a null result skips the email.
                        var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(needSendEmailSql, new
                        {
                            Type = type,
                            CompId = compId
                        }).ConfigureAwait(false);

                        // get the new transaction ID
                        var sqlGetID = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                        // The order is read back by its identity on the same connection inside the open
                        // transaction, so the uncommitted row is visible here.
                        var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(sqlGetID, new
                        {
                            adjOrder.AdjustmentId
                        }).ConfigureAwait(false);
                        // The lambda closes over selectedAdj and compId, so the values it uses are
                        // fixed here even though it runs later.
                        if (needEmail != null)
                        {
                            // Send email to related user
                            sendEmail = () => Task.Run(async () =>
                            {
                                // Task.Run starts the send on the thread pool and Invoke returns
                                // without waiting, so the response does not depend on the email's
                                // outcome.
                                return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type); ;
                            });
                        }

                        // Complete marks the transaction to commit when the scope is disposed; any
                        // exception before this point leaves every write above uncommitted.
                        scope.Complete();
                        resp.Success = true;

                    }
                }
            }

            // Runs after the using blocks have closed, so the email is triggered only after the
            // scope has been completed and disposed.
            sendEmail?.Invoke();
            return resp;

        }

        /// <summary>
        /// Shares the same flow as the full variant; the differences are the adjustment type code
        /// and the quantities, which come from the request and are applied identically to every
        /// listed serial.
        /// </summary>
        public static async Task<JsonResponse> UpdateAdjustInPartialAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            var resp = new JsonResponse();

            // start transaction
            var options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted,
            };
            // Captured inside the scope and invoked after it closes, so the email step runs only
            // once the scope has been completed.
            Action sendEmail = null;
            using (var scope = new TransactionScope(TransactionScopeOption.Required, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {

                    using (var context = new DapperPlusContext(connection))
                    {
                        // The mappings mirror those of the full variant and must be in place
                        // before the bulk insert uses this context.
                        context.Entity<a_adjustment_serial>()
                                                            .Identity(serial => serial.AdjustmentSerialId);



                        // Once the order row is inserted, the AfterAction copies its generated
                        // AdjustmentId onto every line, which the child insert depends on.
                        context.Entity<a_adjustment>()
                                            .Identity(order => order.AdjustmentId)
                                            .Ignore(order => order.a_adjustment_serial)
                                            .AfterAction((ActionType, order) =>
                                            {
                                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                                    order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                                            });


                        context.Entity<a_item_tran_detail>()
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            });
                        context.Entity<a_bin_summary_log>()
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId);

                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            });

                        context.Entity<a_zone_summary_log>()
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId);

                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            });
                        context.Entity<a_warehouse_summary_log>()
                            .Table("a_warehouse_summary_log")
                            .Identity(x => x.WarehouseSummaryLogId);

                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            });




                        // Returns before any write; as above, a null list makes Any throw rather
                        // than return this message.
                        if (!requestBody.SerialIdDetails.Any())
                        {
                            resp.Success = false;
                            resp.Message = "No data submitted";
                            return resp;
                        }

                        // check if adjust in partial reason is configured
                        var sqlAdj = "SELECT * FROM a_adjustment_type WHERE Code = 'ADJI IHP'";
                        // Looks up the partial type by its code; without it the order cannot get a
                        // type id or approval level count, so the request stops here.
                        var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(sqlAdj).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = "Adjustment type Inhouse Adjust-In Partial not found. Please create it first";
                            return resp;
                        }

                        // prevent issue or return if the items have a pending adjustment order uncompleted (due to reason or quotation)
                        var itemActive = @"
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
                        // Uses the same pending-order test as the full variant; any serial still
                        // on an open line of an open order stops the request.
                        var hasPendingOrder = await connection.QueryAsync<ulong>(itemActive, new
                        {
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);
                        if (hasPendingOrder.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Some serials already exist in another active adjustment order";
                            return resp;
                        }


                        // Creation of new adjustment order
                        var dtOffset = new DateTimeOffset(DateTime.Now);
                        // The order starts at approval level 0 of the type's total, and
                        // CreatedDate uses local time, while RefNo is built from Unix seconds,
                        // which are UTC-based whatever the local offset.
                        var adjOrder = new a_adjustment
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{dtOffset.ToUnixTimeSeconds()}",
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            Remark = requestBody.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        foreach (var item in requestBody.SerialIdDetails)
                        {
                            // All lines share the request's OriginalQty and NewQty, and
                            // QtyToAdjust is their difference: OriginalQty 10 and NewQty 4 give
                            // -6, and OriginalQty 4 and NewQty 10 give 6.
                            var serial = new a_adjustment_serial
                            {

                                ItemSerialId = item,
                                OriginalQty = requestBody.OriginalQty,
                                NewQty = requestBody.NewQty,
                                QtyToAdjust = requestBody.NewQty - requestBody.OriginalQty,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            adjOrder.a_adjustment_serial.Add(serial);
                        }

                        // update is_disposal_transit and is_writeoff_transit to true 
                        var updSql = "UPDATE a_item_serial SET IsDisposalTransit= true, IsWriteOffTransit= true, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialIds";
                        // Every listed serial gets both transit flags set in the same transaction
                        // as the order insert, so the flags and the new order are committed
                        // together or not at all.
                        await connection.ExecuteAsync(updSql, new
                        {
                            UpdatedDate = DateTime.Now,
                            SerialIds = requestBody.SerialIdDetails
                        }).ConfigureAwait(false);

                        // The insert order is parent first, then identity read back, then keys
                        // copied to the lines, then the lines inserted, all driven by the mappings
                        // above.
                        await context.BulkActionAsync(action => action.BulkInsert(adjOrder, order => order.a_adjustment_serial)).ConfigureAwait(false);


                        /** send email **/
                        const string type = "Adjustment Request";
                        var needSendEmailSql = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                        var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(needSendEmailSql, new
                        {
                            Type = type,
                            CompId = compId
                        }).ConfigureAwait(false);

                        // get the new transaction ID
                        var sqlGetID = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                        // The order is read back by its identity inside the transaction to get the
                        // AdjustmentId for the email.
                        var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(sqlGetID, new
                        {
                            adjOrder.AdjustmentId
                        }).ConfigureAwait(false);
                        // Without an active notification row for this company, no email callback
                        // is created and the method still succeeds.
                        if (needEmail != null)
                        {
                            // Send email to related user
                            sendEmail = () => Task.Run(async () =>
                            {
                                return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type); ;
                            });
                        }

                        // Nothing is committed until this call; an exception from the steps above
                        // leaves the scope uncompleted.
                        scope.Complete();
                        resp.Success = true;

                    }
                }
            }

            // The send is started only after the scope has been disposed and is not awaited, so
            // Success is already true whatever the email does.
            sendEmail?.Invoke();
            return resp;
        }


    }
}
