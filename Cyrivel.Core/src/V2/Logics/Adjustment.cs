/*
 * Records stock adjustments and write-offs for item serials, and reports whether scanned EPCs
 * already sit on an open adjustment. The two write methods share one pattern. Each opens a new
 * transaction scope and configures a Dapper Plus context so that a parent's generated key is
 * copied onto its children before they are inserted. Each then builds an a_adjustment header with
 * one a_adjustment_serial per serial and bulk inserts the header and lines together. The write-off
 * path also groups the affected serials by item master into a_item_tran rows with one detail per
 * serial. The status check is a read-only Dapper query grouped by SKU and unit of measure.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using Z.Dapper.Plus;
using JsonDataClass;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.V2;
using JsonSerialAdjustPosting = JsonDataClass.Dorvanix.V2.JsonSerialAdjustPosting;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Adjustment
    {
        /// <summary>
        /// Create stock adjustment
        /// </summary>
        /// <param name="userId">User ID</param>
        /// <param name="compId">Company ID</param>
        /// <param name="adjustmentList">Adjustment List</param>
        public static async Task<JsonBatchResponse> CreateStockAdjustmentAsync(int userId, int compId, string ipAddress, string userName, JsonItemSerialList adjustmentList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // RequiresNew keeps this work out of any ambient transaction, and the async flow
            // option is needed so the scope stays current across the awaits below.
            TransactionOptions options = new TransactionOptions { Timeout = TimeSpan.FromMinutes(5), IsolationLevel = IsolationLevel.ReadCommitted };

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (CyrivelDataEntities entity = new CyrivelDataEntities())
                using (DbConnection connection = entity.Database.Connection)
                using (DapperPlusContext context = new DapperPlusContext(connection))
                {
                    context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);
                    // The navigation collection is ignored so it is not mapped as a column; after
                    // the header is inserted or merged, AfterAction writes the generated
                    // AdjustmentId onto every child, which is how the child rows get their foreign
                    // key.
                    context.Entity<a_adjustment>()
                        .Identity(order => order.AdjustmentId)
                        .Ignore(order => order.a_adjustment_serial)
                        .AfterAction((ActionType, order) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                        });
                    // Same parent-to-child key propagation for item transactions and their detail
                    // rows, keyed on the generated ItemTranId.
                    context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        });

                    // A missing "SA" type returns a failure before anything is written; the scope
                    // is disposed without Complete, so nothing commits.
                    a_adjustment_type adjustmentType = await Common.Common.GetAdjustmentType(connection, "SA");

                    if (adjustmentType == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Failed to create stock adjustment. Unable to find the required adjustment type";
                        return resp;
                    }

                    // Check whether serial exist
                    foreach (JsonItemSerial serial in adjustmentList.SerialList)
                    {
                        // Each posted serial is checked against the cached serial list; any
                        // exception escaping here leaves the scope uncompleted and rolls
                        // everything back.
                        Common.Common.ValidateItemSerial(EntityCacheProvider<jsonItemSerial>.GetDataList(connection, null), serial);
                    }

                    // The reference number is the current Unix time in whole seconds, so a value
                    // of 12345 seconds gives RefNo "ADJ-12345".
                    DateTimeOffset dto = new DateTimeOffset(System.DateTime.Now);

                    a_adjustment adjOrder = new a_adjustment
                    {
                        WarehouseId = adjustmentList.WarehouseId,
                        RefNo = $"ADJ-{dto.ToUnixTimeSeconds()}",
                        CountingReferenceCode = adjustmentList.CountingReferenceCode,
                        AdjustmentTypeId = adjustmentType.AdjustmentTypeId,
                        TotalApprovalLevel = adjustmentType.ApprovalLevel == 0 ? 1 : adjustmentType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now,
                    };
                    foreach (JsonItemSerial serial in adjustmentList.SerialList)
                    {
                        // OriginalQty keeps the posted quantity, while NewQty is 0 for a serial
                        // flagged deleted and 1 otherwise; for example, a serial posted with Qty 1
                        // and IsDeleted true is recorded as 1 to 0.
                        a_adjustment_serial adjSerial = new a_adjustment_serial
                        {
                            ItemSerialId = serial.ItemSerialId,
                            OriginalQty = serial.Qty,
                            NewQty = serial.IsDeleted ? 0 : 1,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = System.DateTime.Now,
                        };
                        adjOrder.a_adjustment_serial.Add(adjSerial);
                    }
                    // The header is inserted first, its AfterAction stamps AdjustmentId on the
                    // lines, and then the chained a_adjustment_serial collection is inserted.
                    await context.BulkActionAsync(action => action.BulkInsert(adjOrder, t => t.a_adjustment_serial)).ConfigureAwait(false);
                }
                // Only reached when every step above succeeded; disposing a completed scope
                // commits the header and lines together.
                scope.Complete();
                resp.Success = true;
            }
            // Success is set only after Complete; the early return leaves it false with a message.
            return resp;
        }

        /// <summary>
        /// Check EPC adjustment status and return the scanned SKU list
        /// </summary>
        /// <param name="epcList">EPC List</param>
        /// <returns>Scanned SKU list</returns>
        public static async Task<JsonSkuResponse> CheckEpcAdjStatus(List<string> epcList)
        {
            JsonSkuResponse resp = new JsonSkuResponse();
            // Dapper opens the closed connection for the query and closes it afterwards.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // IsActive is true when the serial has an active adjustment line that is not yet
                // approved, rejected or completed, or when the serial is written off. It depends
                // on the line join alone, so a line under a cancelled header still counts but
                // leaves Remark2 null. The inner joins drop serials with no bin or zone. A serial
                // with two open lines yields two rows.
                string sql = @"
                                SELECT
                                    iserial.ItemMasterId AS ItemMasterId, 
                                    sku.Code AS ItemMasterCode, 
                                    CONCAT_WS(' - ', sku.Description, color.Code, size.Code) AS ItemMasterDesc,
                                    iserial.ItemUomId AS ItemUomId, 
                                    uom.Code AS ItemUomCode,
                                    iserial.ItemSerialId AS ItemSerialId,
                                    iserial.Serial AS Serial,
                                    iserial.EncodedEPC AS EPC,
                                    iserial.Qty AS BaseQty,
                                    iserial.IsPallet As IsPallet,
                                    sku.Code AS Remark,
                                    true AS IsScan,
                                    adj.RefNo AS Remark2,
                                    zone.WarehouseId AS WarehouseId,
                                    (aserial.AdjustmentSerialId IS NOT NULL) OR iserial.IsWriteOff AS IsActive,
                                    IFNULL(iserial.ReservedFlag2, false) AS IsPendingSorting,
                                    iserial.IsPicked AS IsPicked,
                                    iserial.IsIssued AS IsIssued
                                FROM a_item_serial iserial
                                LEFT JOIN a_item_master sku 
                                    ON iserial.ItemMasterId = sku.ItemMasterId
                                LEFT JOIN a_item_uom uom 
                                    ON iserial.ItemUomId = uom.ItemUomId
                                LEFT JOIN a_item_color color
                                    ON sku.ItemColorId = color.ItemColorId
                                LEFT JOIN a_item_size size
                                    ON sku.ItemSizeId = size.ItemSizeId
                                LEFT JOIN a_adjustment_serial aserial 
                                    ON iserial.ItemSerialId = aserial.ItemSerialId
                                    AND aserial.IsActive AND NOT aserial.IsApproved AND NOT aserial.IsRejected AND NOT aserial.IsCompleted
                                LEFT JOIN a_adjustment adj 
                                    ON aserial.AdjustmentId = adj.AdjustmentId
                                    AND adj.IsActive AND NOT adj.IsCancelled
                                INNER JOIN a_bin bin
                                    ON iserial.BinId = bin.BinId
                                INNER JOIN a_zone zone
                                    ON bin.ZoneId = zone.ZoneId
                                WHERE iserial.EncodedEPC IN @EPC
                                    AND iserial.IsActive
                ";
                // Columns from ItemSerialId onward map to JsonOrderSerial and the earlier ones map
                // to JsonSKU, so each row becomes a SKU holding a one-element serial list.
                var rDetail = await connection.QueryAsync<JsonSKU, JsonOrderSerial, JsonSKU>(sql,
                    (orderDetail, orderSerial) =>
                    {
                        orderDetail.OrderSerialList = new List<JsonOrderSerial>();
                        orderDetail.OrderSerialList.Add(orderSerial);
                        return orderDetail;
                    }, new { EPC = epcList }, splitOn: "ItemSerialId").ConfigureAwait(false);
                // Rows are grouped by item master and unit of measure, keeping the first row's SKU
                // fields and merging the serials; for example, three EPCs of the same SKU and UOM
                // give one JsonSKU with three serials. Single() holds because the mapper built
                // each list with exactly one entry.
                resp.Details = rDetail.GroupBy(detail => new { detail.ItemMasterId, detail.ItemUomId }).Select(detailGroup =>
                {
                    JsonSKU item = detailGroup.First();
                    item.OrderSerialList = detailGroup.Select(itemDetail => itemDetail.OrderSerialList.Single()).ToList();
                    return item;
                }).ToList();
                // EPCs that match no active serial are simply absent from Details rather than
                // reported as errors.
                resp.Success = true;
            }

            return resp;
        }

        public static async Task<JsonDataClass.Dorvanix.V2.JsonResponse> UpdateDorvanixWriteOff(JsonSerialAdjustPosting requestBody, int userId)
        {
            // Every write-off line records an original quantity of 1, whatever the serial's stored
            // Qty.
            int ADJUSTMENT_QTY = 1;

            JsonDataClass.Dorvanix.V2.JsonResponse resp = new JsonDataClass.Dorvanix.V2.JsonResponse();
            // Same scope pattern as stock adjustment creation, with a one-minute timeout.
            TransactionOptions options = new TransactionOptions { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = IsolationLevel.ReadCommitted };

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, options, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);
                    context.Entity<a_adjustment>()
                        .Identity(order => order.AdjustmentId)
                        .Ignore(order => order.a_adjustment_serial)
                        .AfterAction((ActionType, order) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                        });
                    context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        });

                    // Get Serial record
                    string sqlSerial = "SELECT ItemSerialId FROM a_item_serial WHERE EncodedEPC IN @EPC AND IsActive AND (IsReceived OR IsPicked)";
                    // Only active serials that are received or picked are kept, so other EPCs drop
                    // out silently; if none match, the header below is still inserted with no
                    // lines.
                    IEnumerable<long> itemSerialList = await connection.QueryAsync<long>(sqlSerial, new { EPC = requestBody.EpcDetails }).ConfigureAwait(false);

                    // Get adjustment type
                    string sqlAdjustmentType = "SELECT * FROM a_adjustment_type WHERE Code = 'Write Off'";
                    // The type is looked up by the literal code 'Write Off'; if it is missing, the
                    // method returns before any write and the scope is not completed.
                    a_adjustment_type adjustmentType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(sqlAdjustmentType).ConfigureAwait(false);
                    if (adjustmentType == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Adjustment type (Write Off) not created";
                        return resp;
                    }

                    DateTimeOffset dto = new DateTimeOffset(System.DateTime.Now);
                    // TotalApprovalLevel is copied as stored here, without the 0-to-1 raise used
                    // when creating a stock adjustment.
                    a_adjustment adjOrder = new a_adjustment
                    {
                        WarehouseId = requestBody.WarehouseId,
                        RefNo = $"ADJ-{dto.ToUnixTimeSeconds()}",
                        AdjustmentTypeId = adjustmentType.AdjustmentTypeId,
                        TotalApprovalLevel = adjustmentType.ApprovalLevel,
                        CurrentApprovalLevel = 0,
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now,
                    };
                    // One line per resolved serial, taking it from the fixed quantity of 1 down to
                    // 0.
                    foreach (long ItemSerialId in itemSerialList)
                    {
                        a_adjustment_serial adjSerial = new a_adjustment_serial
                        {
                            ItemSerialId = ItemSerialId,
                            OriginalQty = ADJUSTMENT_QTY,
                            NewQty = 0,
                            IsActive = true,
                            CreatedBy = userId,
                            CreatedDate = System.DateTime.Now,
                        };
                        adjOrder.a_adjustment_serial.Add(adjSerial);
                    }
                    // Header first, then lines, with the AfterAction on a_adjustment supplying
                    // AdjustmentId to each line.
                    await context.BulkActionAsync(action => action.BulkInsert(adjOrder, t => t.a_adjustment_serial)).ConfigureAwait(false);

                    // Reads current quantity and item master from a_item_serial for the serials
                    // found above, tagging every row with the request warehouse and transaction
                    // type Writeoff (10); TransactionId is a placeholder that the loop below does
                    // not read.
                    string sqlTran = @"
                                                        SELECT
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            ItemMasterId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @Serial AND IsActive
                        ";
                    // Re-reads the quantity and item master for the same serial ids, with the
                    // request warehouse and write-off type echoed back in every row.
                    IEnumerable<TransactionModel>  tranDetailList =
                        await connection.QueryAsync<TransactionModel>(sqlTran, new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.Writeoff, Serial = itemSerialList }).ConfigureAwait(false);

                    // One 17-digit timestamp string down to milliseconds is shared by every
                    // transaction created in this call.
                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    List<a_item_tran> itemTranList = new List<a_item_tran>();
                    foreach (TransactionModel serialDetail in tranDetailList)
                    {
                        // Because TransactionId is identical for all rows, this lookup groups by
                        // item master alone. For example, serials of item 7 with Qty 1 and 1 plus
                        // a serial of item 9 with Qty 2 give two transactions: item 7 with
                        // TotalQty 2 and two details, and item 9 with TotalQty 2 and one detail.
                        a_item_tran tran = itemTranList.FirstOrDefault(x => x.TransactionId == TransactionId && x.ItemMasterId == serialDetail.ItemMasterId);
                        if (tran != null)
                        {
                            // An existing transaction for this item master gets the serial's
                            // quantity added and one more detail row.
                            tran.TotalQty = tran.TotalQty + serialDetail.Qty;
                            a_item_tran_detail tranDetail = new a_item_tran_detail
                            {
                                ItemSerialId = serialDetail.ItemSerialId,
                                Qty = serialDetail.Qty
                            };
                            tran.a_item_tran_detail.Add(tranDetail);
                        }
                        else
                        {
                            // The first serial of an item master opens a new inventory transaction
                            // seeded with that serial's quantity.
                            tran = new a_item_tran
                            {
                                TransactionId = TransactionId,
                                TranType = serialDetail.TransactionType.ToString(),
                                IsInventoryTransaction = true,
                                ItemMasterId = (int)serialDetail.ItemMasterId,
                                TotalQty = serialDetail.Qty,
                                TransactionWarehouseId = serialDetail.WarehouseId,
                                TransactionBy = userId,
                                TransactionDate = System.DateTime.Now
                            };
                            a_item_tran_detail tranDetail = new a_item_tran_detail
                            {
                                ItemSerialId = serialDetail.ItemSerialId,
                                Qty = serialDetail.Qty
                            };
                            tran.a_item_tran_detail.Add(tranDetail);
                            itemTranList.Add(tran);
                        }                        
                    }

                    // The insert is skipped when no serial rows came back, so no empty bulk call
                    // is made.
                    if (itemTranList.Any())
                    {
                        // Transactions are inserted first; their AfterAction copies each generated
                        // ItemTranId onto the details before AlsoBulkInsert writes them.
                        await context.BulkActionAsync(action => action.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail)).ConfigureAwait(false);
                    }
                }

                // The adjustment, its lines and the item transactions commit together or not at
                // all.
                scope.Complete();
                resp.Success = true;
            }
            return resp;
        }
    }
}
