/*
 * Moves a requested quantity of one item out of the warehouse's ECOMM bin serial and into its
 * virtual quarantine bin serial, recording the move as a completed QCON adjustment, all inside one
 * ambient transaction. It first looks up both bins and the adjustment type, and returns a failure
 * message if any is missing or the ECOMM serial holds too little. It then bulk-inserts the
 * adjustment with its serial line and reads that line back as transaction detail. Next it
 * subtracts the quantity from the ECOMM serial and adds it to the quarantine serial, creating that
 * serial if needed. Finally it writes item transaction rows and merges bin and zone summaries for
 * both bins.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        #region QRQC
        /// <summary>
        /// Returns a JsonResponse whose Success is true only after every step has run and the scope
        /// has been completed; each lookup failure returns early with Success false and a message,
        /// before anything is written.
        /// </summary>
        public static async Task<JsonResponse> UpdateQuarantineConversionAps(JsonSerialAdjustPosting requestBody, int userId)
        {
            var resp = new JsonResponse();
            // Gives the whole conversion one minute under ReadCommitted, so every read and write
            // below must finish inside that window or the scope aborts.
            var transactionOption = new System.Transactions.TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };
            // Async flow is enabled so the ambient transaction follows the awaits below; without
            // it the transaction would not carry across continuations.
            using (var scope = new System.Transactions.TransactionScope(System.Transactions.TransactionScopeOption.Required,
                transactionOption, System.Transactions.TransactionScopeAsyncFlowOption.Enabled))
            {
                // The entity context is used only to get its database connection; every query and
                // bulk action below runs on that one connection inside the scope.
                var db = new CyrivelDataEntities();
                using (var connection = db.Database.Connection)
                {
                    // The Dapper Plus context maps each entity to its table and identity column,
                    // so bulk inserts and merges write generated keys back onto the objects.
                    using (var context = new DapperPlusContext(connection))
                    {
                        // Serial and adjustment-serial rows need only a table and identity
                        // mapping, because they have no child collections here.
                        context.Entity<a_item_serial>(elem => elem
                           .Table("a_item_serial")
                           .Identity(serial => serial.ItemSerialId));
                        context.Entity<a_adjustment_serial>(elem => elem
                            .Table("a_adjustment_serial")
                            .Identity(serial => serial.AdjustmentSerialId));
                        // The child collection is ignored as a column, and after an insert or
                        // merge the new AdjustmentId is copied onto each child serial. This is
                        // what lets the chained child insert in step 2 store the right parent key.
                        context.Entity<a_adjustment>(elem => elem
                            .Table("a_adjustment")
                            .Identity(order => order.AdjustmentId)
                            .Ignore(order => order.a_adjustment_serial)
                            .AfterAction((ActionType, order) =>
                            {
                                // Only Insert and Merge produce a parent key worth propagating;
                                // other action kinds leave children untouched.
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                                }
                            }));
                        context.Entity<a_item_tran_detail>(elem => elem
                            .Table("a_item_tran_detail")
                            .Identity(x => x.ItemTranDetailId));
                        // Same parent-to-child key copy as for adjustments: ItemTranId is pushed
                        // onto each detail row so AlsoBulkInsert in step 6 links details to their
                        // transaction.
                        context.Entity<a_item_tran>(elem => elem
                            .Table("a_item_tran")
                            .Identity(x => x.ItemTranId)
                            .Ignore(x => x.a_item_tran_detail)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                }
                            }));
                        context.Entity<a_bin_summary_log>(elem => elem
                            .Table("a_bin_summary_log")
                            .Identity(x => x.BinSummaryLogId));
                        // Bin summaries copy BinSummaryId onto their log rows after a merge, so
                        // the AlsoBulkMerge of logs in step 6 carries the right summary key.
                        context.Entity<a_bin_summary>(elem => elem
                            .Table("a_bin_summary")
                            .Identity(x => x.BinSummaryId)
                            .Ignore(x => x.a_bin_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                                }
                            }));
                        context.Entity<a_zone_summary_log>(elem => elem
                            .Table("a_zone_summary_log")
                            .Identity(x => x.ZoneSummaryLogId));
                        // Zone summaries follow the same pattern, pushing ZoneSummaryId onto their
                        // log rows after insert or merge.
                        context.Entity<a_zone_summary>(elem => elem
                            .Table("a_zone_summary")
                            .Identity(x => x.ZoneSummaryId)
                            .Ignore(x => x.a_zone_summary_log)
                            .AfterAction((ActionType, x) =>
                            {
                                if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                {
                                    x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                                }
                            }));

                        //get ecomm bin
                        var ecommBinQry = @"
                                                SELECT
	                                                bin.BinId AS BinId,
                                                    zone.ZoneId AS ZoneId,
                                                    zone.WarehouseId AS WarehouseId
                                                FROM a_bin bin
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'ECOMM'
	                                                AND zone.WarehouseId = @WarehouseId
                        ";
                        
                        // Takes the first active ECOMM bin whose zone belongs to the request's
                        // warehouse; if several match, the row the database returns first is used.
                        var ecommBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(ecommBinQry, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                        // A null row or a non-positive BinId both count as no ECOMM bin, and the
                        // method returns before any write.
                        if (ecommBin == null || ecommBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = $"No ecomm bin setup for this location";

                            return resp;
                        }

                        //get virtual quarantine bin
                        var quarBinQry = @"
                                                SELECT
	                                                bin.BinId AS BinId,
                                                    zone.ZoneId AS ZoneId,
                                                    zone.WarehouseId AS WarehouseId
                                                FROM a_bin bin
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bin.IsActive AND btype.IsActive AND btype.Code = 'VIRTUAL_QUARANTINE'
	                                                AND zone.WarehouseId = @WarehouseId
                        ";

                        // Same lookup as the ECOMM bin, but for the active VIRTUAL_QUARANTINE bin
                        // type in the same warehouse.
                        var quarBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(quarBinQry, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                        if (quarBin == null || quarBin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = $"No virtual quarantine bin setup for this location";

                            return resp;
                        }

                        //get adjustment type
                        var adjTypeQry = @"SELECT * FROM a_adjustment_type WHERE Code = 'QCON'";

                        // The QCON type supplies the AdjustmentTypeId and the approval level
                        // copied onto the new adjustment.
                        var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(adjTypeQry).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = $"Adjustment type QCON not found. Please create it first";

                            return resp;
                        }

                        //step 1 get serials from ecomm bin
                        var selectSerialQry = @"
                                                            SELECT
	                                                            *
                                                            FROM a_item_serial
                                                            WHERE BinId = @BinId AND ItemMasterId = @ItemMasterId 
	                                                            AND IsActive AND ReservedFlag
                        ";
                        
                        // Picks the first active, reserved serial of the item in the ECOMM bin;
                        // only that single serial is drawn from, even if others exist.
                        var selectedEcommVirtualSerial = await connection.QueryFirstOrDefaultAsync<a_item_serial>(selectSerialQry, new
                        {
                            BinId = ecommBin.BinId,
                            ItemMasterId = requestBody.ItemMasterId
                        }).ConfigureAwait(false);

                        // A missing serial, or one holding less than NewQty, stops the conversion.
                        if (selectedEcommVirtualSerial == null || selectedEcommVirtualSerial.Qty < requestBody.NewQty)
                        {
                            resp.Success = false;
                            resp.Message = $"SKU has no available quantity to convert";

                            return resp;
                        }

                        //step 2 adjust stock from ecomm bin
                        DateTimeOffset now = new DateTimeOffset(DateTime.Now);
                        // RefNo has second resolution, for example ADJ-1700000000. Step 3 finds
                        // this adjustment again by its AdjustmentId together with the serial id.
                        var adjOrder = new a_adjustment()
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{now.ToUnixTimeSeconds()}",
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };

                        // The serial line records the quantities before and after the move. For
                        // example, Qty 10 and NewQty 4 give OriginalQty 10, NewQty 6 and
                        // QtyToAdjust 4. Here the request's NewQty is the amount moved, not the
                        // remaining stock. The line is created already completed by the same user.
                        var adjSerialObj = new a_adjustment_serial
                        {
                            ItemSerialId = selectedEcommVirtualSerial.ItemSerialId,
                            OriginalQty = selectedEcommVirtualSerial.Qty,
                            NewQty = selectedEcommVirtualSerial.Qty - requestBody.NewQty,
                            Batch = requestBody.BatchNo,
                            QtyToAdjust = requestBody.NewQty,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            IsCompleted = true,
                            CompletedBy = userId,
                            CompletedDate = DateTime.Now
                        };

                        // Attaching the line to the adjustment's collection lets the chained bulk
                        // insert write it after the parent, once AfterAction has set its
                        // AdjustmentId.
                        adjOrder.a_adjustment_serial.Add(adjSerialObj);

                        // After this call adjOrder.AdjustmentId holds the generated key, which
                        // step 3 needs in order to find the rows just inserted.
                        await context.BulkActionAsync(action => action.BulkInsert(adjOrder, order => order.a_adjustment_serial)).ConfigureAwait(false);

                        //step 3 item transaction from adjustment
                        var adjTranDetailQry = @"
                                                        SELECT
                                                            iserial.ItemSerialId,
                                                            aserial.AdjustmentSerialId AS TransactionId,
                                                            iserial.UnitCost AS Value,
                                                            iserial.ItemMasterId,
                                                            iserial.ItemUomId,
                                                            iserial.Batch,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            aserial.QtyToAdjust AS Qty
                                                        FROM a_item_serial iserial
                                                        INNER JOIN a_adjustment_serial aserial
                                                            ON iserial.ItemSerialId = aserial.ItemSerialId
                                                        INNER JOIN a_adjustment adj
                                                            ON aserial.AdjustmentId = adj.AdjustmentId
                                                        WHERE iserial.ItemSerialId = @ItemSerialId
                                                            AND adj.AdjustmentId = @AdjustmentId
                        ";
                        
                        // Builds transaction detail rows by joining the serial to the new
                        // adjustment line. Warehouse and transaction type come in as parameters,
                        // and Qty is the line's QtyToAdjust. The query reads no quantity from the
                        // serial itself, so running it before the step 4 update does not change
                        // its result.
                        var serialTranDetailList = await connection.QueryAsync<TransactionModel>(adjTranDetailQry,
                            new { Warehouse = requestBody.WarehouseId, Type = (int)JsonDataClass.TransactionType.QuarantineConversion, ItemSerialId = selectedEcommVirtualSerial.ItemSerialId, AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);

                        //step 4 adjust out serial qty

                        var updSerialOutQry = "UPDATE a_item_serial SET Qty = Qty - @ConvertQty, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId";
                        // The subtraction is done in SQL against the stored value rather than by
                        // writing back the value read earlier. With Qty 10 and a convert quantity
                        // of 4, the row becomes 6.
                        await connection.ExecuteAsync(updSerialOutQry, new { ConvertQty = requestBody.NewQty, UpdatedDate = DateTime.Now, ItemSerialId = selectedEcommVirtualSerial.ItemSerialId }).ConfigureAwait(false);

                        //step 5 if virtual quarantine item exist, increase virtual quarantin qty, if not, create new virtual quarantine item
                        var virtualQuarSerialQry = @"
                                                                SELECT 
	                                                                iserial.*
                                                                FROM a_item_serial iserial
                                                                INNER JOIN a_bin bin
	                                                                ON iserial.BinId = bin.BinId
                                                                WHERE iserial.ItemMasterId = @ItemMasterId AND iserial.IsActive AND iserial.ReservedFlag
	                                                                AND bin.BinId = @BinId
                        ";
                        // Looks for an active, reserved serial of the same item already sitting in
                        // the quarantine bin.
                        var getVirtualQuarSerial = await connection.QueryFirstOrDefaultAsync<a_item_serial>(virtualQuarSerialQry, new { ItemMasterId = requestBody.ItemMasterId, BinId = quarBin.BinId }).ConfigureAwait(false);

                        // An existing quarantine serial is topped up in SQL by the converted
                        // quantity. For example, 5 plus 4 becomes 9.
                        if (getVirtualQuarSerial != null)
                        {
                            var updSerialQry = "UPDATE a_item_serial SET Qty = Qty + @ConvertQty, UpdatedDate = @UpdatedDate WHERE ItemSerialId = @ItemSerialId";
                            await connection.ExecuteAsync(updSerialQry, new { ConvertQty = requestBody.NewQty, UpdatedDate = DateTime.Now, ItemSerialId = getVirtualQuarSerial.ItemSerialId }).ConfigureAwait(false);
                        }
                        else
                        {
                            var newVirtualQuarantineSerialList = new List<a_item_serial>();
                            // A new quarantine serial gets a serial and EPC built from the item
                            // and warehouse ids; item 57 in warehouse 3 gives VQ57W3. Its Qty is
                            // the converted amount, and it is marked received and reserved so that
                            // the lookup above finds it next time.
                            var newVirtualQuarantineSerial = new a_item_serial()
                            {
                                ItemMasterId = requestBody.ItemMasterId,
                                BinId = quarBin.BinId,
                                Serial = $"VQ{requestBody.ItemMasterId}W{quarBin.WarehouseId}",
                                EncodedEPC = $"VQ{requestBody.ItemMasterId}W{quarBin.WarehouseId}",
                                ItemUomId = requestBody.ItemUomId,
                                Qty = (decimal)requestBody.NewQty,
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

                            newVirtualQuarantineSerialList.Add(newVirtualQuarantineSerial);

                            // The bulk options set InsertIfNotExists before inserting the single
                            // new quarantine serial.
                            await context.UseBulkOptions(x => { x.InsertIfNotExists = true; }).BulkActionAsync(action => action.BulkInsert(newVirtualQuarantineSerialList)).ConfigureAwait(false);

                        }

                        //step 6 log transaction, log summary
                        var refNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // The transaction reference is a 17-digit local timestamp with millisecond
                        // resolution. InventoryHelper.GetItemTran turns it, the detail rows from
                        // step 3 and the user into item transaction objects.
                        var itemTranList = InventoryHelper.GetItemTran(refNo, serialTranDetailList, false, userId);

                        // Skips the bulk call when no transaction objects were produced, for
                        // example when step 3 returned no rows.
                        if (itemTranList.Any())
                        {
                            // Inserts the transactions first, then their details, which get
                            // ItemTranId through the AfterAction mapping above.
                            await context.BulkActionAsync(action => action.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail)).ConfigureAwait(false);
                        }

                        // Both touched bins, ECOMM as source and quarantine as destination, are
                        // listed with the same item and UOM so both bins' summaries are refreshed.
                        var binSummaries = new List<SummaryModelSimple>();
                        binSummaries.Add(new SummaryModelSimple()
                        {
                            BinDetail = ecommBin,
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId
                        });
                        binSummaries.Add(new SummaryModelSimple()
                        {
                            BinDetail = quarBin,
                            ItemMasterId = (int)requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId
                        });

                        // InventoryHelper computes bin summary rows for the two bins on the same
                        // connection, so it runs inside the transaction after the serial quantity
                        // changes.
                        var inventorySumary = new InventorySummary()
                        {
                            BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false)
                        };

                        if (inventorySumary.BinSummaryList.Any())
                        {
                            // BulkMerge upserts the summaries. Because Merge also triggers
                            // AfterAction, each log row receives its BinSummaryId before the logs
                            // are merged.
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log)).ConfigureAwait(false);
                        }

                        // Zone summaries are derived from the same two bin entries and are
                        // computed only after the bin summary merge has run.
                        inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);

                        if (inventorySumary.ZoneSummaryList.Any())
                        {
                            // Merges zone summaries and their logs, skipped when the helper
                            // returns an empty list.
                            await context.BulkActionAsync(action => action.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log)).ConfigureAwait(false);
                        }

                    }
                }
                // The scope commits only here, when disposed after Complete. Early returns and
                // exceptions leave the scope uncompleted, so enlisted work rolls back.
                scope.Complete();
                resp.Success = true;
            }
            // On the success path the response carries Success true and no message.
            return resp;
        }
        #endregion
    }
}
