/*
 * Records a disposal adjustment request for the loose stock of one SKU in a warehouse. It checks
 * the adjustment type, picks a reserved, active, batchless item serial in a bin of the requested
 * bin type, and rejects the request if that serial is already on a pending adjustment or lacks
 * enough unreserved quantity. It then bulk-inserts an adjustment header with one serial line. All
 * queries and the insert share one connection inside an ambient transaction scope. An email
 * notification, if one is configured for the company, is built as a delegate and started only
 * after the scope has been disposed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Every validation failure returns Success false with a message before scope.Complete
        /// runs, so the scope is disposed without committing and nothing is written. Success is set
        /// true only on the path that completes the scope. compId selects the notification setting
        /// and is passed to the email helper; userId is stamped as CreatedBy on both inserted rows.
        /// </summary>
        public static async Task<JsonResponse> UpdateDisposalLooseTransferAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            JsonResponse resp = new JsonResponse();

            // The one-minute timeout and ReadCommitted isolation cover every query and the bulk
            // insert below; if the timeout passes, the transaction is aborted rather than
            // committed.
            var transactionOptions = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted 
            };

            // Declared outside the scope so the email can be started only after the transaction
            // has ended; it stays null on every early return and when no notification is
            // configured.
            Action sendEmail = null;
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits below, which use ConfigureAwait(false) and may resume on another thread;
            // without it, later calls could run outside the transaction.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The raw connection comes from a new entity context, and Dapper Plus is bound to
                // that same connection, so the lookups and the bulk insert share it within the
                // scope.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    #region Create Adjustment
                    // Identity marks AdjustmentSerialId as generated by the database, so Dapper
                    // Plus reads the new key back into each inserted serial object.
                    context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);

                    // The navigation collection is ignored as a column. After an insert or merge,
                    // the generated AdjustmentId is copied onto every child serial, so the child
                    // rows get their foreign key. For example, a header that receives id 501 sets
                    // AdjustmentId 501 on each serial.
                    context.Entity<a_adjustment>().Identity(order => order.AdjustmentId)
                        .Ignore(order => order.a_adjustment_serial)
                        .AfterAction((ActionType, order) =>
                        {
                            // Only insert and merge can produce a new header key, so the other
                            // action kinds leave the children untouched.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                order.a_adjustment_serial.ToList().ForEach(serial =>
                                {
                                    serial.AdjustmentId = order.AdjustmentId;
                                });
                            }
                        });
                    #endregion

                    #region Item Transaction
                    context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                    // Same parent-then-children pattern as the adjustment mapping, with explicit
                    // table names: the generated ItemTranId is pushed into each detail row after
                    // the header is written.
                    context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s =>
                                {
                                    s.ItemTranId = x.ItemTranId;
                                });
                            }
                        });
                    #endregion

                    #region Quant Balance
                    context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                    // Bin summary rows pass their generated BinSummaryId to their log rows in the
                    // same way; the zone and warehouse mappings below repeat it.
                    context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s =>
                                {
                                    s.BinSummaryId = x.BinSummaryId;
                                });
                            }
                        });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                    context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s =>
                                {
                                    s.ZoneSummaryId = x.ZoneSummaryId;
                                });
                            }
                        });

                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                    context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s =>
                                {
                                    s.WarehouseSummaryId = x.WarehouseSummaryId;
                                });
                            }
                        });
                    #endregion

                    // Check Adjustment Type isexist
                    string AdjustmentTypeSql = $@"SELECT * FROM a_adjustment_type WHERE Code = @Code";
                    // The type row supplies AdjustmentTypeId and ApprovalLevel for the header; a
                    // missing code stops the request before anything is inserted.
                    a_adjustment_type adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(AdjustmentTypeSql, new { Code = requestBody.AdjustmentTypeCode }).ConfigureAwait(false);
                    if (adjType == null)
                    {
                        resp.Success = false;
                        resp.Message = "Adjustment type " + requestBody.AdjustmentTypeCode + " not found. Please create it first";
                        return resp;
                    }

                    //Find the SKU loose QTY at target area 
                    string sql = $@"
                                                            SELECT 
                                                                iserial.ItemSerialId AS ItemSerialId, 
                                                                iserial.Qty AS BaseQty, 
                                                                iserial.ItemMasterId AS ItemMasterId
                                                            FROM a_item_serial iserial
                                                            INNER JOIN a_bin bin 
                                                                ON iserial.BinId = bin.BinId
                                                            INNER JOIN a_bin_type btype 
                                                                ON bin.BinTypeId = btype.BinTypeId
                                                            INNER JOIN a_zone zone
                                                                ON bin.ZoneId = zone.ZoneId
                                                            WHERE iserial.ItemMasterId = @ItemMasterId
                                                            AND iserial.ReservedFlag AND iserial.IsActive AND iserial.Batch IS NULL
                                                            AND btype.Code = @BinTypeCode
                                                            AND zone.WarehouseId = @WarehouseId
                        ";
                    // BinTypeCode is taken from requestBody.Code. With no ORDER BY, only the first
                    // matching row the database returns is used when several serials qualify.
                    // BaseQty is that serial's full quantity.
                    JsonOrderSerial virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sql, new { ItemMasterId = requestBody.ItemMasterId, BinTypeCode = requestBody.Code, WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                    // No reserved, active, batchless serial in a bin of that type in the
                    // warehouse, so there is nothing to dispose.
                    if (virtualCarton == null)
                    {
                        resp.Success = false;
                        resp.Message = "No loose qty for selected SKU";
                        return resp;
                    }

                    #region Make sure the serial is not being used in any pending active adjustment

                    // A serial counts as in use when its header is active and not cancelled,
                    // approved or rejected, and its line is not completed, approved or rejected.
                    string reservedActiveSerialSql = $@"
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
                                                            AND aserial.ItemSerialId = @ItemSerialId
                            ";

                    // Any row returned blocks the request, so a serial has at most one such
                    // pending line created through this path.
                    if ((await connection.QueryAsync<ulong>(reservedActiveSerialSql, new { ItemSerialId = virtualCarton.ItemSerialId }).ConfigureAwait(false)).Any())
                    {
                        resp.Success = false;
                        resp.Message = "Serial already exist in another active adjustment order";
                        return resp;
                    }
                    #endregion

                    //Check if the carton has enough free qty for target adjustment
                    #region RETRIEVE QTY THAT IS RESERVED 
                    string pendingReservedQtySql = $@"
                                                                SELECT
	                                                                IFNULL(SUM(aserial.QtyToAdjust), 0) AS ReservedQty
                                                                FROM a_adjustment_serial aserial
                                                                INNER JOIN a_adjustment adj
                                                                    ON aserial.AdjustmentId = adj.AdjustmentId
                                                                INNER JOIN a_adjustment_type atype
                                                                    ON adj.AdjustmentTypeId = atype.AdjustmentTypeId
                                                                INNER JOIN a_item_serial iserial
	                                                                ON aserial.ItemSerialId = iserial.ItemSerialId
                                                                INNER JOIN a_bin bin
	                                                                ON iserial.BinId = bin.BinId
                                                                INNER JOIN a_bin_type btype
	                                                                ON bin.BinTypeId = btype.BinTypeId
                                                                INNER JOIN a_zone zone
	                                                                ON bin.ZoneId = zone.ZoneId
                                                                WHERE iserial.ItemMasterId = @ItemMasterId AND zone.WarehouseId = @WarehouseId 
                                                                    AND iserial.Batch IS NULL AND iserial.ReservedFlag AND iserial.IsActive AND aserial.IsActive 
                                                                    AND NOT (aserial.IsCompleted OR aserial.IsApproved OR aserial.IsRejected)
                                                                    AND atype.Code IN ('DISP IHL', 'DISP SRL')
                                                                    AND aserial.ItemSerialId = @ItemSerialId
                                ";
                    // Sums QtyToAdjust over pending active lines of the two disposal type codes
                    // for this serial. IFNULL turns an empty sum into 0, so reservedQty is 0 when
                    // no line matches.
                    var reservedQty = await connection.QueryFirstOrDefaultAsync<int>(pendingReservedQtySql, new { ItemMasterId = virtualCarton.ItemMasterId, WarehouseId = requestBody.WarehouseId, ItemSerialId = virtualCarton.ItemSerialId }).ConfigureAwait(false);
                    #endregion

                    // Free quantity is BaseQty minus reservedQty minus the requested amount. For
                    // example, BaseQty 10, reserved 3 and a request of 8 gives -1 and is rejected;
                    // a request of 7 gives 0 and is accepted.
                    if ((virtualCarton.BaseQty - reservedQty - (int)requestBody.NewQty) < 0)
                    {
                        resp.Success = false;
                        resp.Message = "Loose qty is insufficient";
                        return resp;
                    }

                    #region INSERT INTO adjustment
                    // RefNo is built from the current Unix time in seconds.
                    DateTimeOffset nw = new DateTimeOffset(DateTime.Now);
                    // The header starts at approval level 0, with the total number of levels
                    // copied from the adjustment type.
                    a_adjustment adjOrder = new a_adjustment()
                    {
                        WarehouseId = requestBody.WarehouseId,
                        RefNo = $"ADJ-{nw.ToUnixTimeSeconds()}",
                        AdjustmentTypeId = adjType.AdjustmentTypeId,
                        TotalApprovalLevel = adjType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        Remark = requestBody.Remark,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // requestBody.NewQty is the amount to remove, not the quantity that remains.
                    // With BaseQty 10 and a request of 4, OriginalQty is 10, QtyToAdjust is 4 and
                    // NewQty is 6. The request's BatchNo is stored on the line.
                    var serial = new a_adjustment_serial()
                    {
                        ItemSerialId = (long)virtualCarton.ItemSerialId,
                        OriginalQty = virtualCarton.BaseQty,
                        NewQty = virtualCarton.BaseQty - requestBody.NewQty,
                        QtyToAdjust = requestBody.NewQty,
                        Batch = requestBody.BatchNo,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // The line travels through the header's navigation collection so the include
                    // in the bulk insert below can reach it.
                    adjOrder.a_adjustment_serial.Add(serial);

                    await context.BulkActionAsync(action =>
                    {
                        // Inserts the header first; its AfterAction then fills AdjustmentId on the
                        // serial before the included collection is inserted, so the order of these
                        // steps is what links the child row to its parent.
                        action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                    }).ConfigureAwait(false);
                    #endregion

                    #region Send Email 
                    string type = "Adjustment Request";
                    string sqlNeedEmail = $"SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                    // The notification is looked up by the name "Adjustment Request" and the
                    // company; no active row means no email.
                    a_notification needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(sqlNeedEmail, new { Type = type, CompId = compId }).ConfigureAwait(false);

                    // Reads the header back by the key that the bulk insert set through Identity,
                    // so the value passed to the email helper comes from the database row.
                    string sqlAdj = $"SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                    // The header is re-read by the AdjustmentId set on insert, for the email.
                    a_adjustment selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(sqlAdj, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                    if (needEmail != null)
                    {
                        // Invoking the delegate starts the send on the thread pool and does not
                        // wait for it, so the response returned here does not depend on whether
                        // the email is sent.
                        sendEmail = () => Task.Run(async () =>
                        {
                            return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                        });
                    }
                    #endregion
                }
                // Complete only marks the transaction for commit; the commit itself happens when
                // the scope is disposed at the end of this block, after the connection has been
                // disposed.
                scope.Complete();
                resp.Success = true;

            }
            // Runs after the scope is disposed, so the email is started only on the path that
            // completed the transaction.
            sendEmail?.Invoke();
            return resp;
        }
    }
}
