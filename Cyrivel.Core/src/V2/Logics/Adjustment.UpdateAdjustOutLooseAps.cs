/*
 * Creates an adjust-out request against the reserved loose stock of one SKU in one warehouse, all
 * inside an ambient transaction. It first maps entity classes to tables for Dapper Plus, then
 * checks the setup in order: the fixed adjustment type, an active bin of the requested loose type,
 * a reserved unbatched serial of the item and UOM in such a bin, no open adjustment already
 * holding that serial, and enough quantity. Each failed check returns a response with Success
 * false and a message before anything is written. When all checks pass, it bulk inserts one
 * adjustment header with a single serial line. If the company has an active notification, it sends
 * an email only after the transaction has been committed.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// requestBody.NewQty is the quantity to take out, not the quantity left. userId is stamped
        /// as creator on both inserted rows, and compId is used only for the notification lookup
        /// and the email.
        /// </summary>
        public static async Task<JsonResponse> UpdateAdjustOutLooseAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            var resp = new JsonResponse();

            // A one-minute timeout bounds the whole scope, reads and bulk insert included, and
            // ReadCommitted sets the isolation level of the validation queries.
            var dbTrans = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Declared outside the scope so the email can be started after the transaction has
            // been disposed. On every early return it stays null.
            Action sendEmail = null;
            // The async flow option lets the ambient transaction follow the awaits below, which
            // resume with ConfigureAwait(false). Without it, the transaction does not carry across
            // await continuations, and disposing the scope on another thread fails.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, dbTrans, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (var connection = (new CyrivelDataEntities()).Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Each Identity mapping names the generated key column, so Dapper Plus
                        // writes the new key back into the object after insert.
                        context.Entity<a_item_serial>().Table("a_item_serial").Identity(serial => serial.ItemSerialId);
                        context.Entity<a_adjustment_serial>().Table("a_adjustment_serial").Identity(serial => serial.AdjustmentSerialId);
                        // Ignore keeps the child collection from being treated as a column.
                        // AfterAction runs after the header is inserted and copies its new
                        // AdjustmentId onto every attached serial row, so the children inserted
                        // next carry the right foreign key.
                        context.Entity<a_adjustment>()
                            .Table("a_adjustment")
                            .Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction((action, order) =>
                            {
                                if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.InsertOrUpdate)
                                {
                                    order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                                }
                            });
                        // The item transaction, bin, zone and warehouse summary entities are
                        // mapped with the same parent-then-child key pattern as the adjustment
                        // above.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        context.Entity<a_item_tran>()
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((action, x) =>
                            {
                                if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.InsertOrUpdate)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                }
                            });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>()
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((action, x) =>
                            {
                                if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.InsertOrUpdate)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>()
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((action, x) =>
                            {
                                if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.InsertOrUpdate)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            });

                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        context.Entity<a_warehouse_summary>()
                            .Table("a_warehouse_summary")
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((action, x) =>
                            {
                                if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.InsertOrUpdate)
                                {
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                                }
                            });


                        // Master data verification
                        var getAdjTypeQuery = @"SELECT * FROM a_adjustment_type WHERE Code = 'ADJO IHL'";
                        // The type is looked up by a fixed code. Its id and ApprovalLevel feed the
                        // new header, and a missing row stops the request.
                        var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(getAdjTypeQuery).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = "Adjustment type Adjust-Out Loose not found. Please create it first";
                            return resp;
                        }
                        var needMoveBinQuery = @"
                                                SELECT
	                                                bin.BinId AS BinId,
                                                    zone.ZoneId AS ZoneId,
                                                    zone.WarehouseId AS WarehouseId
                                                FROM a_bin bin
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bin.IsActive AND btype.IsActive AND btype.Code = @BinTypeCode
	                                                AND zone.WarehouseId = @WarehouseId
                        ";
                        // The first active bin in an active bin type whose code equals LooseType
                        // and whose zone belongs to the warehouse. Its presence shows the
                        // warehouse has a loose bin set up.
                        var movableBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(needMoveBinQuery, new { BinTypeCode = requestBody.LooseType, WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // A row with a non-positive BinId is rejected the same way as no row.
                        if (movableBin == null || movableBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No " + requestBody.LooseType + " bin setup for this location";
                            return resp;
                        }

                        var getvirtCartQuery = @"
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
                                                            AND iserial.ItemUomId = @ItemUomId
                                                            AND iserial.ReservedFlag AND iserial.IsActive AND iserial.Batch IS NULL
                                                            AND btype.Code = @BinTypeCode
                                                            AND zone.WarehouseId = @WarehouseId
                        ";
                        // Only reserved, active serials with no batch, in a bin of the loose type
                        // in the same warehouse, qualify. With no ORDER BY, the database decides
                        // which row is taken when several match.
                        var virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(getvirtCartQuery, new
                        {
                            ItemMasterId = requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId,
                            BinTypeCode = requestBody.LooseType,
                            WarehouseId = requestBody.WarehouseId
                        }).ConfigureAwait(false);
                        if (virtualCarton == null)
                        {
                            resp.Success = false;
                            resp.Message = "No loose qty for selected SKU";
                            return resp;
                        }

                        // Validation
                        var activeAdjSerialQuery = @"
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
                        // A serial counts as taken when any active adjustment that is not
                        // cancelled, approved or rejected still has a line for it that is not
                        // completed, approved or rejected.
                        var haveActiveAdjOrder = await connection.QueryAsync<ulong>(activeAdjSerialQuery, new { ItemSerialId = virtualCarton.ItemSerialId }).ConfigureAwait(false);
                        if (haveActiveAdjOrder.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Serial already exist in another active adjustment order";
                            return resp;
                        }
                        // For example, BaseQty 10 and NewQty 12 gives -2, which is refused, while
                        // NewQty 10 passes and leaves 0.
                        if ((virtualCarton.BaseQty - requestBody.NewQty) < 0)
                        {
                            resp.Success = false;
                            resp.Message = "Loose qty is insufficient";
                            return resp;
                        }

                        // Prepare
                        var uxTimestamp = new DateTimeOffset(DateTime.Now);
                        // RefNo is "ADJ-" followed by the Unix seconds of the current local time.
                        // CurrentApprovalLevel starts at 0 against the type's TotalApprovalLevel.
                        var adjOrder = new a_adjustment()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = string.Format("ADJ-{0}", uxTimestamp.ToUnixTimeSeconds()),
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            Remark = requestBody.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        // The line's NewQty holds the remaining quantity and QtyToAdjust holds the
                        // amount taken out. For example, BaseQty 10 and request NewQty 3 store
                        // OriginalQty 10, NewQty 7 and QtyToAdjust 3. Batch is copied from the
                        // request, although the serial was chosen with a null batch.
                        var adjSerial = new a_adjustment_serial()
                        {
                            ItemSerialId = (long)virtualCarton.ItemSerialId,
                            OriginalQty = virtualCarton.BaseQty,
                            NewQty = (virtualCarton.BaseQty - requestBody.NewQty),
                            QtyToAdjust = requestBody.NewQty,
                            Batch = requestBody.BatchNo,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        // The line is reached only through this collection, so it must be attached
                        // before the bulk insert to be written at all.
                        adjOrder.a_adjustment_serial.Add(adjSerial);


                        // Inserts the header first. The AfterAction hook then sets AdjustmentId on
                        // the line, and the child selector inserts the a_adjustment_serial rows.
                        // Both rows are part of the ambient transaction.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkInsert<Cyrivel.Data.Model.a_adjustment>(adjOrder, order => order.a_adjustment_serial);
                        }).ConfigureAwait(false);

                        // Send Confirmation Email if settings found

                        var type = "Adjustment Request";
                        // The setting is matched by the fixed name "Adjustment Request" and the
                        // caller's company, and it must be active.
                        var needEmailQuery = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                        var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(needEmailQuery, new { Type = type, CompId = compId }).ConfigureAwait(false);

                        // Runs on the same connection inside the transaction, so it sees the rows
                        // just inserted and not yet committed.
                        var getAdjOrderQuery = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                        // Reads the order back by the AdjustmentId filled in by the insert, for the email.
                        var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(getAdjOrderQuery, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                        // Without a notification row, no email is queued, and the adjustment is
                        // still saved.
                        if (needEmail != null)
                        {
                            // Only the action is stored here, so nothing is sent yet. When
                            // invoked, Task.Run starts the send and the returned task is
                            // discarded, so the response does not wait for it.
                            sendEmail = () => Task.Run(async () => await Helpers.EmailHelper.SendAdjustmentEmail(compId: compId, id: selectedAdj.AdjustmentId, type: type));
                        }
                    }
                }

                // Complete only marks the scope. The commit happens when the using block disposes
                // it, and Success is set to true only on this path.
                scope.Complete();
                resp.Success = true;
            }
            // Runs after the scope's disposal has committed the data, so an email is started only
            // for an adjustment that was saved.
            sendEmail?.Invoke();
            return resp;
        }

    }
}
