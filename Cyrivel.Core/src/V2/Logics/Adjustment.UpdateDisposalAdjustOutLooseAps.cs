/*
 * Creates an adjust-out order for loose stock and answers two lookups for handheld stock
 * conversion. UpdateDisposalAdjustOutLooseAps runs its checks in order: adjustment type, loose
 * bin, the reserved "virtual carton" serial, open adjustments on that serial, and quantity already
 * held by open disposals. Any failed check returns early. When all pass, it bulk-inserts one
 * adjustment header with one serial line inside an ambient transaction, and starts a notification
 * email only after the transaction scope has ended. GetConversionBinSuggestionAps lists candidate
 * bins for a SKU. QueryQuarConversionSkuByBarcodeAps resolves a barcode to a SKU and UOM and fills
 * in its ECOMM quantities. Each method opens its own connection, and the methods share no state.
 */
using System;
using Cyrivel.Data.Model;
using System.Transactions;
using Dapper;
using System.Threading.Tasks;
using System.Linq;
using JsonDataClass.HHT;
using Cyrivel.Core.V2.Models;
using Z.Dapper.Plus;
using Cyrivel.Core.V2.Helpers;
using System.Data.Common;
using System.Data;
using JsonDataClass.Standard;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Returns Success false with a message on the first failed check. Those returns leave the
        /// scope without calling Complete, so disposing it rolls back the ambient transaction.
        /// compId is used only to find the notification and to send the email. userId is stamped
        /// into CreatedBy on both new rows.
        /// </summary>
        public static async Task<JsonResponse> UpdateDisposalAdjustOutLooseAps(JsonSerialAdjustPosting requestBody, int compId, int userId)
        {
            JsonResponse resp = new JsonResponse();
            // One-minute timeout with read-committed isolation for every query and the bulk insert
            // below.
            TransactionOptions txOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Holds the deferred email so it can be invoked after the scope is disposed. It stays
            // null when the company has no active notification or when a check fails.
            Action sendEmail = null;
            // AsyncFlowOption.Enabled lets the ambient transaction follow the awaits below.
            // Without it, the scope is not carried across await continuations.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, txOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                // All Dapper queries and the Dapper Plus bulk insert share this one connection, so
                // they all run inside the same ambient scope.
                using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (DapperPlusContext context = new DapperPlusContext(connection))
                    {
                        // Maps each entity to its table and identity column, so keys the database
                        // generates on insert are written back onto the objects.
                        context.Entity<a_item_serial>().Table("a_item_serial").Identity(serial => serial.ItemSerialId);

                        context.Entity<a_adjustment_serial>().Table("a_adjustment_serial").Identity(serial => serial.AdjustmentSerialId);
                        // The child collection is ignored as a column. After a header insert or
                        // update, AfterAction copies the generated AdjustmentId onto every child
                        // serial. This is what lets the later child insert carry the parent key.
                        context.Entity<a_adjustment>().Table("a_adjustment").Identity(order => order.AdjustmentId).Ignore(order => order.a_adjustment_serial)
                            .AfterAction((action, order) =>
                            {
                                if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Update)
                                {
                                    order.a_adjustment_serial.ToList().ForEach(serial =>
                                    {
                                        serial.AdjustmentId = order.AdjustmentId;
                                    });
                                }
                            });

                        // Item transaction detail rows get their ItemTranId from the parent
                        // mapping that follows.
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // Same parent-then-child key copying as the adjustment mapping, here for
                        // item transactions and their details.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Update)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s =>
                                {
                                    s.ItemTranId = x.ItemTranId;
                                });
                            }
                        });

                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        // Same key copying from bin summary to its log rows.
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Update)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s =>
                                {
                                    s.BinSummaryId = x.BinSummaryId;
                                });
                            }
                        });

                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        // Same key copying from zone summary to its log rows.
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Update)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s =>
                                {
                                    s.ZoneSummaryId = x.ZoneSummaryId;
                                });
                            }
                        });

                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // Same key copying from warehouse summary to its log rows.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((action, x) =>
                        {
                            if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Update)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s =>
                                {
                                    s.WarehouseSummaryId = x.WarehouseSummaryId;
                                });
                            }
                        });

                        //DO adjust 
                        string adjTypeQuery = @"SELECT * FROM a_adjustment_type WHERE Code = 'ADJO IHL'";
                        // The type is found by its fixed code. Its AdjustmentTypeId and
                        // ApprovalLevel are copied into the new header. If it is missing, the
                        // method stops before anything is written.
                        a_adjustment_type adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(adjTypeQuery).ConfigureAwait(false);
                        if (adjType == null)
                        {
                            resp.Success = false;
                            resp.Message = "Adjustment type Adjust-Out Loose not found. Please create it first";
                            return resp;
                        }

                        // Finds an active bin, of an active bin type whose code equals the
                        // request's LooseType, in the requested warehouse.
                        string binQuery = @"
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
                        // The bin found is used only as an existence check. Its ids are not
                        // written to the order.
                        BinDetailSimple bin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(binQuery, new { BinTypeCode = requestBody.LooseType, WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                        // A null result or a non-positive BinId both count as no loose bin.
                        if (bin == null || bin.BinId <= 0)
                        {
                            resp.Success = false;
                            resp.Message = "No " + requestBody.LooseType + " bin setup for this location";
                            return resp;
                        }

                        // Virtual carton data
                        string virtualCartonQuery = @"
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
                        // Takes the first reserved, active, batchless serial of this SKU and UOM
                        // in a loose-type bin of the warehouse. Its Qty becomes BaseQty, the
                        // quantity the adjustment is measured against.
                        JsonOrderSerial virtualCarton = await connection.QueryFirstOrDefaultAsync<JsonOrderSerial>(virtualCartonQuery, new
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

                        // Check if carton is already used in other active do
                        string validateSerialQuery = @"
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
                        // Any active header that is not cancelled, approved or rejected, with a
                        // line on this serial that is not completed, approved or rejected, blocks
                        // a second order on the same serial.
                        if ((await connection.QueryAsync<ulong>(validateSerialQuery, new { ItemSerialId = virtualCarton.ItemSerialId }).ConfigureAwait(false)).Any())
                        {
                            resp.Success = false;
                            resp.Message = "Serial already exist in another active adjustment order";
                            return resp;
                        }

                        // check reserve qty in Adjust Stock Disposal
                        string disposalQuery = @"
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
                                ";
                        // Sums QtyToAdjust over open lines of the two disposal types. Only
                        // reserved, active, batchless serials of this SKU anywhere in the
                        // warehouse count; UOM and bin type are not filtered. IFNULL yields 0 when
                        // no line matches.
                        int reservedQty = await connection.QueryFirstOrDefaultAsync<int>(disposalQuery, new
                        {
                            ItemMasterId = virtualCarton.ItemMasterId,
                            WarehouseId = requestBody.WarehouseId
                        }).ConfigureAwait(false);

                        // requestBody.NewQty is the quantity to take out, not the level left.
                        // Example: BaseQty 50, reservedQty 20, NewQty 30 gives 0 and passes.
                        // NewQty 31 gives -1 and is rejected.
                        if ((virtualCarton.BaseQty - reservedQty - (int)requestBody.NewQty) < 0)
                        {
                            resp.Success = false;
                            resp.Message = "Loose qty is insufficient";
                            return resp;
                        }

                        // RefNo is built from the Unix seconds of the current local time.
                        // DateTimeOffset applies the local offset before converting.
                        DateTimeOffset epochDate = new DateTimeOffset(DateTime.Now);
                        // The header starts at approval level 0 of the type's total. It is
                        // inserted with its one serial line below.
                        a_adjustment adjOrder = new a_adjustment
                        {
                            WarehouseId = requestBody.WarehouseId,
                            RefNo = $"ADJ-{epochDate.ToUnixTimeSeconds()}",
                            AdjustmentTypeId = adjType.AdjustmentTypeId,
                            TotalApprovalLevel = adjType.ApprovalLevel,
                            CurrentApprovalLevel = 0,
                            Remark = requestBody.Remark,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now
                        };
                        // The request's NewQty is stored as QtyToAdjust, and the line's NewQty is
                        // what remains. Example: BaseQty 50 and request 30 give OriginalQty 50,
                        // NewQty 20, QtyToAdjust 30.
                        a_adjustment_serial serial = new a_adjustment_serial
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
                        // The line is attached to the header so the bulk insert and the
                        // AfterAction key copying can reach it.
                        adjOrder.a_adjustment_serial.Add(serial);

                        // Inserts the header first. Its AfterAction then stamps the new
                        // AdjustmentId onto the line, and the child selector then inserts the
                        // line. All of this runs inside the scope, so a later failure undoes both
                        // rows.
                        await context.BulkActionAsync(action =>
                        {
                            action.BulkInsert(adjOrder, order => order.a_adjustment_serial);
                        }).ConfigureAwait(false);

                        string type = "Adjustment Request";
                        // An active notification with this name for the company decides whether an
                        // email is sent.
                        string isExistEmailQuery = "SELECT * FROM a_notification WHERE IsActive AND Name = @Type AND CompanyId = @CompId";
                        a_notification needEmail = await connection.QueryFirstOrDefaultAsync<a_notification>(isExistEmailQuery, new { Type = type, CompId = compId }).ConfigureAwait(false);
                        string getNewDOQuery = "SELECT * FROM a_adjustment WHERE AdjustmentId = @AdjustmentId";
                        // The new header is read back by the AdjustmentId generated by the insert
                        // above, for the email.
                        a_adjustment selectedAdj = await connection.QueryFirstOrDefaultAsync<a_adjustment>(getNewDOQuery, new { AdjustmentId = adjOrder.AdjustmentId }).ConfigureAwait(false);
                        // selectedAdj is read inside the transaction and captured by the closure,
                        // so the email uses the header as inserted.
                        if (needEmail != null)
                        {
                            // Task.Run starts the send on the thread pool. The returned task is
                            // not awaited, so the response does not wait for the email.
                            sendEmail = () => Task.Run(async () =>
                            {
                                return await EmailHelper.SendAdjustmentEmail(compId, selectedAdj.AdjustmentId, type);
                            });
                        }
                    }
                }
                // Reached only when every check passes. Commit happens when the scope is disposed,
                // which is just after Success is set.
                scope.Complete();
                resp.Success = true;
            }

            // Invoked after the scope is disposed, so the email starts only after the insert has
            // been committed.
            sendEmail?.Invoke();
            return resp;
        }

        /// <summary>
        /// Returns bins that hold stock of the SKU in a non-base UOM with a positive active count.
        /// Staging bins and a fixed list of excluded bin types are left out, and only bins in the
        /// warehouse's zones count. Success is true even when the list is empty.
        /// </summary>
        public static async Task<JsonBinResponse> GetConversionBinSuggestionAps(ulong itemMasterId, int warehouseId)
        {
            JsonBinResponse resp = new JsonBinResponse();
            using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // Several summary rows in one bin collapse into one row per BinId. Bins are
                // ordered by the smallest Batch among their rows, so a bin holding an earlier
                // batch comes before one holding only later batches.
                string query = @"
                                        SELECT
	                                        bin.BinId AS BinId,
	                                        bin.Code AS Code,
	                                        zone.Code AS ZoneCode
                                        FROM a_bin_summary bsummary
                                        INNER JOIN a_item_uom uom
	                                        ON bsummary.ItemUomId = uom.ItemUomId
                                        INNER JOIN a_bin bin
	                                        ON bsummary.BinId = bin.BinId
                                        INNER JOIN a_bin_type btype
	                                        ON bin.BinTypeId = btype.BinTypeId
                                        INNER JOIN a_zone zone
	                                        ON bin.ZoneId = zone.ZoneId
                                        WHERE bsummary.IsActive AND bsummary.Count > 0
	                                        AND bsummary.ItemMasterId = @ItemMasterId
	                                        AND NOT uom.IsBase
	                                        AND bin.IsActive AND NOT bin.IsPickingStaging AND NOT bin.IsIssuanceStaging
	                                        AND btype.Code NOT IN ('ECOMM', 'SALES_RETURN', 'QUARANTINE', 'DMGEXPIRED', 'VIRTUAL_QUARANTINE', 'DO_CANCEL', 'DISPOSAL')
	                                        AND zone.WarehouseId = @WarehouseId
                                        GROUP BY bsummary.BinId
                                        ORDER BY MIN(bsummary.Batch)
                ";
                // An empty result gives an empty Bins list rather than null.
                resp.Bins = (await connection.QueryAsync<JsonBin>(query, new
                {
                    ItemMasterId = itemMasterId,
                    WarehouseId = warehouseId
                }).ConfigureAwait(false)).ToList();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Resolves a barcode to a SKU and UOM, then fills in AvailQty and ReservedQty for the
        /// warehouse's ECOMM bins. warehouseId plays no part in the barcode lookup itself. It is
        /// used only in the two quantity queries.
        /// </summary>
        public static async Task<JsonSkuResponse> QueryQuarConversionSkuByBarcodeAps(string barcode, int warehouseId)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            using (IDbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The UOM must be the one the barcode maps to and must belong to the same SKU.
                // Both the SKU and the UOM must be active.
                string query = @"
                                            SELECT
	                                            sku.ItemMasterId AS ItemMasterId,
	                                            sku.Code AS ItemMasterCode,
	                                            sku.Description AS ItemMasterDesc,
	                                            uom.ItemUomId AS ItemUomId,
	                                            uom.Code AS ItemUomCode,
                                                barcode.Barcode AS Barcode
                                            FROM a_sku_barcode_map barcode
                                            INNER JOIN a_item_master sku
	                                            ON barcode.ItemMasterId = sku.ItemMasterId
                                            INNER JOIN a_item_uom uom
	                                            ON sku.ItemMasterId = uom.ItemMasterId AND barcode.ItemUomId = uom.ItemUomId
                                            WHERE barcode.Barcode = @Barcode AND sku.IsActive AND uom.IsActive
                ";
                // If a barcode matches several rows, the first is used. Null means the barcode is
                // unknown.
                resp.Detail = await connection.QueryFirstOrDefaultAsync<JsonSKU>(query, new { Barcode = barcode }).ConfigureAwait(false);
                if (resp.Detail != null)
                {
                    string availQtyQuery = @"
                                                SELECT
	                                                IFNULL(SUM(bsum.Count), 0) AS AvailQty
                                                FROM a_bin_summary bsum
                                                INNER JOIN a_bin bin
	                                                ON bsum.BinId = bin.BinId
                                                INNER JOIN a_bin_type btype
	                                                ON bin.BinTypeId = btype.BinTypeId
                                                INNER JOIN a_zone zone
	                                                ON bin.ZoneId = zone.ZoneId
                                                WHERE bsum.IsActive AND bsum.ItemMasterId = @ItemMasterId AND bin.IsActive 
                                                    AND btype.Code = 'ECOMM' AND zone.IsActive AND zone.WarehouseId = @WarehouseId
                    ";
                    // The Counts of all matching ECOMM bin summary rows are summed. When no
                    // row exists, the value defaults to 0.
                    resp.Detail.AvailQty = await connection.QueryFirstOrDefaultAsync<int>(availQtyQuery, new { ItemMasterId = resp.Detail.ItemMasterId, WarehouseId = warehouseId }).ConfigureAwait(false);
                    // On this failure Detail stays filled with the SKU fields and an AvailQty of
                    // 0, so the caller still receives the SKU details.
                    if (resp.Detail.AvailQty <= 0)
                    {
                        resp.Success = false;
                        resp.Message = "No qty in ECOMM bin to convert for this SKU";
                        return resp;
                    }

                    // Counts quantity on picking serials that are picked but not yet issued, over
                    // reserved, active, batchless serials in the warehouse's ECOMM bins.
                    string reservedQtyQuery = @"
                                                    SELECT
	                                                    IFNULL(SUM(pserial.Qty), 0) AS ReservedQty
                                                    FROM a_picking_serial pserial
                                                    INNER JOIN a_item_serial iserial
	                                                    ON pserial.ItemSerialId = iserial.ItemSerialId
                                                    INNER JOIN a_bin bin
	                                                    ON iserial.BinId = bin.BinId
                                                    INNER JOIN a_bin_type btype
	                                                    ON bin.BinTypeId = btype.BinTypeId
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE iserial.ItemMasterId = @ItemMasterId AND btype.Code = 'ECOMM' AND zone.WarehouseId = @WarehouseId 
	                                                    AND iserial.Batch IS NULL AND iserial.ReservedFlag AND iserial.IsActive
	                                                    AND pserial.IsActive AND pserial.IsPicked AND NOT pserial.IsIssued
                        ";
                    // ReservedQty is returned beside AvailQty and not subtracted from it. Example:
                    // AvailQty 40 and ReservedQty 15 come back as 40 and 15. IFNULL makes it 0
                    // when nothing is picked.
                    resp.Detail.ReservedQty = await connection.QueryFirstOrDefaultAsync<uint>(reservedQtyQuery, new { ItemMasterId = resp.Detail.ItemMasterId, WarehouseId = warehouseId }).ConfigureAwait(false);
                    resp.Success = true;
                    return resp;
                }
                else
                {
                    // Detail is null here, so the caller gets only the message.
                    resp.Success = false;
                    resp.Message = "Barcode does not exist in the system";
                    return resp;
                }
            }
        }
    }
}
