/*
 * Creates a pending stock adjustment that takes a requested quantity off one loose item serial in
 * a warehouse, inside a one-minute read-committed transaction. The request is checked in order:
 * the adjustment type must exist, an active, reserved, unbatched serial of the item must sit in a
 * bin of the requested bin type in that warehouse, the serial must not already be on an open
 * adjustment, and its quantity must cover the request. The order and its single serial line are
 * then bulk inserted with Dapper Plus, whose mappings carry each generated parent key into the
 * child rows. If the company has an active notification for adjustment requests, an e-mail is
 * started on a background task only after the transaction has committed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns a JsonResponse with Success false and a Message on the first failed check, or
        /// Success true once the order is written; compId scopes the notification lookup and the
        /// e-mail, and userId is stamped as CreatedBy on both inserted rows.
        /// </summary>
        public static async Task<JsonResponse> UpdateLooseTransferAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            // Each early return sets Success to false and its own Message; Success becomes true
            // only after the scope is marked complete.
            var resp = new JsonResponse();
            // All queries and the bulk insert must finish within one minute or the transaction
            // aborts; read committed means the checks below see only rows other sessions have
            // committed.
            var t_options = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // Declared outside the using block so the e-mail can start only after the scope is
            // disposed and committed; it stays null on every early return.
            Func<Task> sendEmail = null;
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction follow the
            // awaits below, and the connection is created inside the scope so it enlists in it.
            // Returning before scope.Complete disposes the scope without committing, and no write
            // happens before the bulk insert anyway.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, t_options, TransactionScopeAsyncFlowOption.Enabled))
            using (var connection = new CyrivelDataEntities().Database.Connection)
            using (var context = new DapperPlusContext(connection))
            {
                // Identity makes Dapper Plus write the database-generated key back into
                // AdjustmentSerialId after the insert.
                context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);
                // The child collection is ignored as a column; after the parent is inserted or
                // merged, AfterAction copies its generated AdjustmentId into every child, so the
                // child rows inserted next carry the right foreign key.
                context.Entity<a_adjustment>()
                    .Identity(order => order.AdjustmentId)
                    .Ignore(order => order.a_adjustment_serial)
                    .AfterAction((ActionType, order) =>
                    {
                        // Only inserts and merges produce a new key to copy; for other actions the
                        // children are left as they are.
                        if (ActionType == DapperPlusActionKind.Insert ||
                            ActionType == DapperPlusActionKind.Merge)
                        {
                            order.a_adjustment_serial.ToList().ForEach(serial =>
                            {
                                serial.AdjustmentId = order.AdjustmentId;
                            });
                        }
                    }
                    );

                // The item transaction, bin, zone and warehouse summary mappings follow the same
                // pattern: an explicit table name, identity write-back, an ignored detail or log
                // collection, and key propagation to the children after an insert or merge.
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                context.Entity<a_item_tran>()
                    .Table("a_item_tran")
                    .Identity(x => x.ItemTranId)
                    .Ignore(x => x.a_item_tran_detail)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert ||
                            ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s =>
                            {
                                s.ItemTranId = x.ItemTranId;
                            });
                        }
                    });

                context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                context.Entity<a_bin_summary>()
                    .Table("a_bin_summary")
                    .Identity(x => x.BinSummaryId)
                    .Ignore(x => x.a_bin_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert ||
                            ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_bin_summary_log.ToList().ForEach(s =>
                            {
                                s.BinSummaryId = x.BinSummaryId;
                            });
                        }
                    });

                context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                context.Entity<a_zone_summary>()
                    .Table("a_zone_summary")
                    .Identity(x => x.ZoneSummaryId)
                    .Ignore(x => x.a_zone_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert ||
                            ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_zone_summary_log.ToList().ForEach(s =>
                            {
                                s.ZoneSummaryId = x.ZoneSummaryId;
                            });
                        }
                    });

                context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                context.Entity<a_warehouse_summary>()
                    .Table("a_warehouse_summary")
                    .Identity(x => x.WarehouseSummaryId)
                    .Ignore(x => x.a_warehouse_summary_log)
                    .AfterAction((ActionType, x) =>
                    {
                        if (ActionType == DapperPlusActionKind.Insert ||
                            ActionType == DapperPlusActionKind.Merge)
                        {
                            x.a_warehouse_summary_log.ToList().ForEach(s =>
                            {
                                s.WarehouseSummaryId = x.WarehouseSummaryId;
                            });
                        }
                    });

                // Looks up the adjustment type by its code; its id and ApprovalLevel are copied
                // into the new order.
                var qAdjType = @"SELECT * FROM a_adjustment_type WHERE Code = @Code";
                var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(
                    qAdjType,
                    new { Code = requestBody.AdjustmentTypeCode }
                ).ConfigureAwait(false);

                if (adjType == null)
                {
                    resp.Success = false;
                    resp.Message = $"Adjustment type {requestBody.AdjustmentTypeCode} not found. Please create it first";
                    return resp;
                }

                // Finds a serial of the item that is reserved, active and has no batch, in a bin
                // whose type code equals requestBody.Code, in a zone of the requested warehouse.
                // Qty is aliased to BaseQty to fill JsonOrderSerial.
                var qAdjOrder = @"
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

                // When several serials match, only the first row returned is used.
                var virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(
                    qAdjOrder,
                    new
                    {
                        ItemMasterId = requestBody.ItemMasterId,
                        BinTypeCode = requestBody.Code,
                        WarehouseId = requestBody.WarehouseId
                    }
                ).ConfigureAwait(false);

                if (virtualCarton == null)
                {
                    resp.Success = false;
                    resp.Message = $"No loose qty for selected SKU";
                    return resp;
                }

                // An adjustment counts as open while it is active and not cancelled, approved or
                // rejected, and its serial line while it is not completed, approved or rejected;
                // any such line for this serial blocks a new order.
                var qIsExist = @"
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

                var existIds = await connection.QueryAsync<ulong>(
                    qIsExist,
                    new
                    {
                        ItemSerialId = virtualCarton.ItemSerialId
                    }
                ).ConfigureAwait(false);

                if (existIds.Any())
                {
                    resp.Success = false;
                    resp.Message = $"Serial already exist in another active adjustment order";
                    return resp;
                }

                // The request quantity, cast to int here, is the amount taken off. For example,
                // BaseQty 10 and NewQty 4 leaves 6 and passes, 10 and 10 leaves 0 and passes, and
                // 10 and 12 gives -2 and is refused.
                if (virtualCarton.BaseQty - (int)requestBody.NewQty < 0)
                {
                    resp.Success = false;
                    resp.Message = $"Loose qty is insufficient";
                    return resp;
                }

                DateTimeOffset now = new DateTimeOffset(DateTime.Now);

                // The order starts at approval level 0 out of the type's ApprovalLevel;
                // AdjustmentId is filled in by the insert.
                var adjOrder = new a_adjustment
                {
                    WarehouseId = requestBody.WarehouseId,
                    RefNo = $"ADJ-{now.ToUnixTimeSeconds()}",
                    AdjustmentTypeId = adjType.AdjustmentTypeId,
                    TotalApprovalLevel = adjType.ApprovalLevel,
                    CurrentApprovalLevel = 0,
                    Remark = requestBody.Remark,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };

                var virtualCartonSerialId = (long)virtualCarton.ItemSerialId;

                // requestBody.NewQty is the amount to remove, so the line's NewQty is what
                // remains: with BaseQty 10 and a request of 4, OriginalQty is 10, NewQty is 6 and
                // QtyToAdjust is 4.
                var adjSerial = new a_adjustment_serial
                {
                    ItemSerialId = virtualCartonSerialId,
                    OriginalQty = virtualCarton.BaseQty,
                    NewQty = virtualCarton.BaseQty - requestBody.NewQty,
                    QtyToAdjust = requestBody.NewQty,
                    Batch = requestBody.BatchNo,
                    IsActive = true,
                    CreatedBy = userId,
                    CreatedDate = DateTime.Now
                };

                // Attaching the line to the order's collection is what lets the AfterAction
                // mapping set its AdjustmentId during the bulk insert.
                adjOrder.a_adjustment_serial.Add(adjSerial);

                // Inserts the order first, then the lines selected from a_adjustment_serial, after
                // AfterAction has copied the new key into them.
                await context.BulkActionAsync(action => action.BulkInsert(adjOrder, order => order.a_adjustment_serial)).ConfigureAwait(false);

                var type = "Adjustment Request";

                // An active notification named Adjustment Request for this company decides whether
                // an e-mail is sent; only its presence is checked.
                var qNotif = @"SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(
                    qNotif,
                    new
                    {
                        Type = type,
                        CompId = compId,
                    }
                ).ConfigureAwait(false);

                // The order is read back by the AdjustmentId filled in by the insert, for use by
                // the e-mail. The RefNo is built from the current Unix time in seconds, for
                // example ADJ-1700000000.
                var qAdj = @"SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(
                    qAdj,
                    new
                    {
                        AdjustmentId = adjOrder.AdjustmentId,
                    }
                ).ConfigureAwait(false);

                // The e-mail is prepared here and started on a worker task after the transaction
                // commits. It is not awaited, so the response does not wait for it to be sent.
                if (needEmail != null)
                {
                    // send email
                    sendEmail = () => EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                }

                // Marks the transaction to commit; the commit itself happens when the scope is
                // disposed at the end of the using block, before the e-mail below starts.
                scope.Complete();

                resp.Success = true;
            }

            // Non-null only when the order was written and a matching notification exists.
            if (sendEmail != null)
            {
                var task = Task.Run(async () =>
                {
                    await sendEmail();
                });
                // Only a faulted e-mail task is logged, through Trace, with the exception text;
                // the caller never sees e-mail failures.
                task.ContinueWith(t => System.Diagnostics.Trace.TraceError(t.Exception.ToString()), TaskContinuationOptions.OnlyOnFaulted);
            }

            // The response reports the outcome of the order write, not of the e-mail.
            return resp;
        }
    }
}
