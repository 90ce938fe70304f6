/*
 * Records an adjust-in of loose stock for one item and unit in a warehouse. It creates a pending
 * adjustment order against one placeholder serial that stands for all loose stock of that item in
 * bins of the requested loose type. All database work runs on the Entity Framework context's
 * connection inside one ambient transaction: it looks up the adjustment type and target bin, finds
 * or inserts the placeholder serial, refuses an existing placeholder that a pending adjustment
 * already holds, and bulk-inserts the order with its one detail row through Dapper Plus. Any early
 * return leaves the scope uncompleted, so nothing is committed. When an email notification is
 * configured for the company, it is queued inside the transaction but started only after the scope
 * is disposed.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using System;
using System.Linq;
using System.Transactions;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using System.Data.Common;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns Success false with a message when the adjustment type, the loose bin or a free
        /// placeholder serial is missing, and Success true once the scope has been completed.
        /// compId is used only for the notification lookup and the email; userId is stamped as
        /// creator and receiver on the rows written.
        /// </summary>
        public static async Task<JsonResponse> UpdateAdjustInLooseAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            var resp = new JsonResponse();

            // Read-committed isolation with a one-minute timeout; if the work inside the scope
            // takes longer, the transaction is aborted instead of committed.
            var opt = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // Only the context's underlying connection is used; every read and write below goes
            // through Dapper or Dapper Plus on that connection rather than through the context's
            // change tracking.
            var DBContext = new CyrivelDataEntities();

            // Assigned only near the end of the success path, so every early return leaves it null
            // and a refused request sends no email.
            Func<Task> sendEmail = null;

            // Async flow is enabled so the ambient transaction follows the awaited calls across
            // threads; without it, work after the first await would run outside the transaction.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, opt, TransactionScopeAsyncFlowOption.Enabled))
            {
                // The connection is closed when this block ends, before the scope itself is
                // disposed and its outcome applied.
                using (DbConnection connection = DBContext.Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    #region Config Dapper Plus

                    // Each mapping names the table after the entity class and marks its key as an
                    // identity column, so Dapper Plus leaves the key out of inserts and writes the
                    // generated value back into the object.
                    context.Entity<a_item_serial>()
                            .Table(nameof(a_item_serial))
                            .Identity(serial => serial.ItemSerialId);

                    context.Entity<a_adjustment_serial>()
                            .Table(nameof(a_adjustment_serial))
                            .Identity(serial => serial.AdjustmentSerialId);

                    // The child collection is ignored so it is not mapped as a column. After the
                    // parent row is inserted, AfterAction copies the generated AdjustmentId into
                    // each child, which gives the child rows their foreign key before the chained
                    // insert writes them.
                    context.Entity<a_adjustment>()
                            .Table(nameof(a_adjustment))
                            .Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction((ActionType, order) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                                    order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                            });

                    // The item transaction, bin, zone and warehouse summary mappings follow the
                    // same parent-then-child pattern, although only the adjustment entities are
                    // written through the context in this method.
                    context.Entity<a_item_tran_detail>()
                            .Table(nameof(a_item_tran_detail))
                            .Identity(x => x.ItemTranDetailId);

                    context.Entity<a_item_tran>()
                            .Table(nameof(a_item_tran))
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            });

                    context.Entity<a_bin_summary_log>()
                            .Table(nameof(a_bin_summary_log))
                            .Identity(x => x.BinSummaryLogId);

                    context.Entity<a_bin_summary>()
                            .Table(nameof(a_bin_summary))
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            });

                    context.Entity<a_zone_summary_log>()
                            .Table(nameof(a_zone_summary_log))
                            .Identity(x => x.ZoneSummaryLogId);

                    context.Entity<a_zone_summary>()
                            .Table(nameof(a_zone_summary))
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            });

                    context.Entity<a_warehouse_summary_log>()
                            .Table(nameof(a_warehouse_summary_log))
                            .Identity(x => x.WarehouseSummaryLogId);

                    context.Entity<a_warehouse_summary>()
                            .Table(nameof(a_warehouse_summary))
                            .Identity(x => x.WarehouseSummaryId)
                            .Ignore(x => x.a_warehouse_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.InsertOrUpdate)
                                    x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            });

                    #endregion

                    #region Adjust-In Loose auto tagging

                    // The adjustment type supplies both the AdjustmentTypeId and the number of
                    // approval levels for the new order; if no row with this code exists, the
                    // method stops before writing anything.
                    var sqlGetAdjType = @"SELECT * FROM a_adjustment_type WHERE Code = 'ADJI IHL'";
                    var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(sqlGetAdjType).ConfigureAwait(false);

                    if (adjType == null)
                    {
                        resp.Success = false;
                        resp.Message = "Adjustment type Adjust-In Loose not found. Please create it first";
                        return resp;
                    }

                    // Finds an active bin of an active bin type whose code equals the requested
                    // loose type, within the requested warehouse. With no ORDER BY, when several
                    // bins qualify, the first row the database returns is used.
                    var sqlGetVirtualBin = @"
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
                    var virtualBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(sqlGetVirtualBin, new
                    {
                        BinTypeCode = requestBody.LooseType,
                        WarehouseId = requestBody.WarehouseId
                    }).ConfigureAwait(false);

                    // A BinId of zero or less is treated the same as no row.
                    if (virtualBin == null || virtualBin.BinId <= 0)
                    {
                        resp.Success = false;
                        resp.Message = $"No {requestBody.LooseType} bin setup for this location";
                        return resp;
                    }

                    // Looks for the placeholder serial: active, reserved, with no batch, for the
                    // requested item and unit, in any bin of the loose type in the warehouse. Its
                    // Qty is read as BaseQty, the quantity the adjustment starts from.
                    var sqlCheckVirtualCarton = @"
                                                            SELECT 
                                                                ais.ItemSerialId AS ItemSerialId, 
                                                                ais.Qty AS BaseQty, 
                                                                ais.ItemMasterId AS ItemMasterId
                                                            FROM a_item_serial ais
                                                            INNER JOIN a_bin b 
                                                                ON ais.BinId = b.BinId
                                                            INNER JOIN a_bin_type bt 
                                                                ON b.BinTypeId = bt.BinTypeId
                                                            INNER JOIN a_zone zone
                                                                ON b.ZoneId = zone.ZoneId
                                                            WHERE ais.ItemMasterId = @ItemMasterId
                                                                AND ais.ReservedFlag AND ais.IsActive AND ais.Batch IS NULL
                                                                AND bt.Code = @BinTypeCode
                                                                AND ais.ItemUomId = @ItemUomId
                                                                AND zone.WarehouseId = @WarehouseId
                        ";
                    var virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sqlCheckVirtualCarton, new
                    {
                        ItemMasterId = requestBody.ItemMasterId,
                        ItemUomId = requestBody.ItemUomId,
                        BinTypeCode = requestBody.LooseType,
                        WarehouseId = requestBody.WarehouseId
                    }).ConfigureAwait(false);

                    //auto tagging
                    if (virtualCarton == null)
                    {
                        // An unmatched loose type leaves the prefix empty, so the serial is just
                        // the item id, a W and the warehouse id.
                        string prefix = string.Empty;

                        switch (requestBody.LooseType)
                        {
                            // For example, ECOMM with item 15 in warehouse 3 gives the serial and
                            // EPC "EC15W3".
                            case "ECOMM":
                                prefix = "EC";
                                break;
                            case "SALES_RETURN":
                                prefix = "SR";
                                break;
                            case "VIRTUAL_QUARANTINE":
                                prefix = "VQ";
                                break;
                        }

                        // The new row is built to match the lookup above: IsActive and
                        // ReservedFlag are true, Batch is not set, and the bin has the loose type,
                        // so the same query can find it again. It starts at quantity zero; the
                        // adjustment order, not this insert, carries the quantity being added.
                        var newVirtualCarton = new a_item_serial
                        {
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            BinId = virtualBin.BinId,
                            Serial = $"{prefix}{requestBody.ItemMasterId}W{requestBody.WarehouseId}",
                            EncodedEPC = $"{prefix}{requestBody.ItemMasterId}W{requestBody.WarehouseId}",
                            ItemUomId = requestBody.ItemUomId,
                            Qty = 0,
                            PrintedCount = 1,
                            IsActive = true,
                            IsReceived = true,
                            ReservedInt = requestBody.ItemUomId,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            ReceivedBy = userId,
                            ReceivedDate = DateTime.Now,
                            UpdatedDate = DateTime.Now,
                            ReservedFlag = true
                        };

                        //create temp carton as placeholder
                        var sqlInsertVirtualCarton = @"
                                                                INSERT INTO 
                                                                    a_item_serial
                                                                    (
                                                                        ItemMasterId, BinId, Serial,
                                                                        EncodedEPC, ItemUomId, Qty,
                                                                        PrintedCount, IsActive, IsReceived,
                                                                        ReservedInt, CreatedBy, CreatedDate,
                                                                        ReceivedBy, ReceivedDate, UpdatedDate,
                                                                        ReservedFlag
                                                                    )
                                                                VALUES
                                                                    (
                                                                        @ItemMasterId, @BinId, @Serial,
                                                                        @EncodedEPC, @ItemUomId, @Qty,
                                                                        @PrintedCount, @IsActive, @IsReceived,
                                                                        @ReservedInt, @CreatedBy, @CreatedDate,
                                                                        @ReceivedBy, @ReceivedDate, @UpdatedDate,
                                                                        @ReservedFlag
                                                                    )
                            ";
                        // ExecuteAsync returns only the affected row count, not the generated
                        // ItemSerialId.
                        await connection.ExecuteAsync(sqlInsertVirtualCarton, newVirtualCarton).ConfigureAwait(false);

                        // Re-running the lookup inside the same transaction reads back the
                        // just-inserted row, supplying its ItemSerialId and a BaseQty of zero.
                        virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(sqlCheckVirtualCarton, new
                        {
                            ItemMasterId = requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId,
                            BinTypeCode = requestBody.LooseType,
                            WarehouseId = requestBody.WarehouseId
                        }).ConfigureAwait(false);
                    }

                    //make sure not in any of the draft a_adjustment_serial
                    else
                    {
                        // Only an existing placeholder is checked, since a freshly inserted one
                        // cannot be in any adjustment yet. A detail counts as pending when its
                        // order is active and not cancelled, approved or rejected, and the detail
                        // itself is not completed, approved or rejected; one such row is enough to
                        // refuse the request.
                        var sqlCheckAdjustmentDraft = @"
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
                        var activeAdjustment = await connection.QueryAsync<ulong>(sqlCheckAdjustmentDraft, new
                        {
                            ItemSerialId = virtualCarton.ItemSerialId
                        }).ConfigureAwait(false);

                        if (activeAdjustment.Any())
                        {
                            resp.Success = false;
                            resp.Message = "Serial already exist in another active adjustment order";
                            return resp;
                        }
                    }

                    //Auto adjust order
                    DateTimeOffset unixEpoch = new DateTimeOffset(DateTime.Now);

                    // The order starts at approval level zero out of the type's configured total;
                    // AdjustmentId is filled in by the bulk insert.
                    var adjOrder = new a_adjustment
                    {
                        WarehouseId = requestBody.WarehouseId,
                        RefNo = $"ADJ-{unixEpoch.ToUnixTimeSeconds()}",
                        AdjustmentTypeId = adjType.AdjustmentTypeId,
                        TotalApprovalLevel = adjType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        Remark = requestBody.Remark,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // The detail records the placeholder's current quantity and the quantity after
                    // adding the requested amount. For example, a BaseQty of 10 and a requested
                    // NewQty of 4 give OriginalQty 10, NewQty 14 and QtyToAdjust 4. AdjustmentId
                    // is not set here but copied in by the AfterAction mapping.
                    var newAdjSerial = new a_adjustment_serial
                    {
                        ItemSerialId = (long)virtualCarton.ItemSerialId,
                        OriginalQty = virtualCarton.BaseQty,
                        NewQty = (decimal)(virtualCarton.BaseQty + requestBody.NewQty),
                        QtyToAdjust = (decimal)requestBody.NewQty,
                        Batch = requestBody.BatchNo,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    // Adding the detail to the navigation collection is what lets the chained
                    // BulkInsert reach it.
                    adjOrder.a_adjustment_serial.Add(newAdjSerial);

                    await context.BulkActionAsync(action =>
                    {
                        // Inserts the order, which triggers AfterAction to set AdjustmentId on its
                        // details, then inserts the details from the order's a_adjustment_serial
                        // collection.
                        action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                    }).ConfigureAwait(false);

                    #endregion

                    #region Send Email

                    // The same name is used to find the notification setting and is passed to the
                    // email helper.
                    var type = "Adjustment Request";

                    // An email is queued only if the company has an active notification with this
                    // name.
                    var sqlNeedSendEmail = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                    var needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(sqlNeedSendEmail, new
                    {
                        Type = type,
                        CompId = compId
                    }).ConfigureAwait(false);

                    // The stored order is read back by the identity set on insert to get the
                    // AdjustmentId passed to the email helper.
                    var sqlGetAdjOrderNum = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                    var selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(sqlGetAdjOrderNum, new
                    {
                        AdjustmentId = adjOrder.AdjustmentId
                    }).ConfigureAwait(false);

                    if (needEmail != null)
                    {
                        // The email task is started after commit and never awaited, so the
                        // response does not wait for the email to be sent.
                        sendEmail = () => Cyrivel.Core.V2.Helpers.EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                    }

                    #endregion
                }

                // Complete is reached only on the success path. The commit itself happens when the
                // scope is disposed at the end of this block; if that fails, an exception is
                // thrown before any email is started.
                scope.Complete();
                resp.Success = true;
            }

            // Because this runs outside the using block, the helper runs with no ambient
            // transaction from this method.
            if (sendEmail != null)
            {
                // Task.Run starts the helper on the thread pool, and the returned task is not
                // awaited by the caller.
                var res = Task.Run(sendEmail);
                // The continuation runs only on failure and reads the exception, which marks it as
                // observed so it is not reported as an unobserved task exception.
                res.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
            }

            return resp;
        }
    }
}
