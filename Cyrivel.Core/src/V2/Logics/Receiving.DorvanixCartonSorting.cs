/*
 * Moves serialized items into cartons in the database and keeps carton quantities, parent links
 * and related records in step. Each public method opens its own new transaction scope with a
 * one-minute timeout and takes its connection from a fresh entity context. Raw Dapper queries and
 * Dapper Plus bulk operations run on that same connection. The shared path is to find the
 * destination carton by its serial text or create it as a pallet record, merge it so its identity
 * is known, then point the moved serials' ParentSerialId at it. The container transfer also writes
 * inventory transactions and commits only if the external API reports success, while reverse
 * sorting also links serials to order details and recomputes picked quantities.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using Dapper;
using System.Transactions;
using System.Linq.Expressions;
using JsonDataClass.Dorvanix.SAP;
using System.Data.Common;
using System.Data.Entity;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using System.Collections.Concurrent;
using JsonDataClass.Dorvanix.V2;
using JsonDataClass.HHT;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    /* ## Documentation ## 
     * 
     * - UpdateDorvanixContainerTransfer_V2
     * - UpdateDorvanixReverseSorting
     * 
     *    
    */
    public static partial class Receiving
    {
        /// <summary>
        /// Transfers the requested serials from an origin carton, found by id, into a destination
        /// carton, found by serial text. It records a ContainerTransfer inventory transaction for
        /// them and reports the move to the external API. The database work is kept only when that
        /// API reports success; otherwise the scope is disposed without completing, everything is
        /// rolled back, and the API's message is returned.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixContainerTransfer_V2(JsonSerialTransferPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();
            var log = new LogHelper
            {
                CompId = compId,
                Controller = "ContainerTransfer",
                Action = "UpdateDorvanixContainerTransfer_V2"
            };

            // The scope stays open while the external API is awaited at the end, so the one-minute
            // timeout covers that call as well as the database work. ReadCommitted replaces the
            // Serializable isolation that TransactionScope uses by default.
            var transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
           
            // RequiresNew keeps this unit separate from any ambient transaction of the caller.
            // Async flow is required so the scope stays current across the awaits below.
            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                    // Dapper and Dapper Plus both use this connection, so their commands fall
                    // under the scope opened above.
                    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                    {
                        using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                        {

                            // Mapping the identity lets BulkMerge write the generated ItemSerialId
                            // back onto a new carton, and the parent update below depends on that
                            // id.
                            context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);
                            context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                            // Once item transactions are inserted, their new ItemTranId is copied
                            // onto each child detail, so AlsoBulkInsert writes the correct foreign
                            // key. The navigation collection is ignored so it is not treated as a
                            // column.
                            context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId)
                                .Ignore(x => x.a_item_tran_detail)
                                .AfterAction((ActionType, x) =>
                                {
                                    if (ActionType == Z.Dapper.Plus.DapperPlusActionKind.Insert || ActionType == Z.Dapper.Plus.DapperPlusActionKind.BulkInsert)
                                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                });

                            // Created per call and used only for the final container-transfer
                            // post.
                            Cyrivel.Core.V1.Logics.Integration.DORVANIX.ExternalApiCaller wmsApi = new Cyrivel.Core.V1.Logics.Integration.DORVANIX.ExternalApiCaller();


                            // The origin carton must exist. Its BinId, ItemSerialId and Serial are
                            // read later without a null check, so a missing origin throws and the
                            // scope rolls back.
                            var originCarton = await connection.QueryFirstOrDefaultAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE ItemSerialId = @Carton", new { Carton = requestBody.OriginCarton }).ConfigureAwait(false);
                            var destCarton = await connection.QueryFirstOrDefaultAsync<a_item_serial>("SELECT * FROM a_item_serial WHERE Serial = @Carton", new { Carton = requestBody.Carton }).ConfigureAwait(false);

                            // Each joined row is split at the ItemMasterId and ItemUomId columns
                            // into serial, item master and UOM objects, which are wired together.
                            // This supplies the SKU and UOM codes for the API payload.
                            var transferSerials = await connection.QueryAsync<a_item_serial, a_item_master, a_item_uom, a_item_serial>(@"
                                SELECT * FROM a_item_serial its
                                INNER JOIN a_item_master im ON im.ItemMasterId = its.ItemMasterId
                                INNER JOIN a_item_uom iu ON iu.ItemUomId = its.ItemUomId
                                WHERE its.ItemSerialId IN @Serials
                            ", map: (its, im, iu) => { its.a_item_master = im; its.a_item_uom = iu; return its; }
                            , param: new { Serials = new List<long>(requestBody.Serials) }
                            , splitOn: "ItemMasterId, ItemUomId").ConfigureAwait(false);

                            // A missing destination is created as an unreceived pallet in the
                            // origin carton's bin, with default item and UOM ids and a Qty equal
                            // to the number of requested serials.
                            if (destCarton == null)
                            {
                                destCarton = new a_item_serial
                                {
                                    Serial = requestBody.Carton,
                                    EncodedEPC = requestBody.Carton,
                                    Qty = requestBody.Serials.Count,
                                    IsReceived = false,
                                    BinId = originCarton.BinId,
                                    ItemMasterId = default,
                                    ItemUomId = default,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 1,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    Batch = null,
                                    IsPallet = true
                                };

                            }
                            else
                            {
                                // An existing destination gains the request count rather than
                                // being recounted. For example, Qty 5 plus 3 serials gives 8, and
                                // repeating the same request would add 3 again.
                                destCarton.Qty += requestBody.Serials.Count;
                            }

                            // BulkMerge inserts or updates depending on whether the record already
                            // has an identity, and fills ItemSerialId for a new carton.
                            context.BulkMerge(destCarton);

                            var sqlUpdateParent = $@"UPDATE a_item_serial SET ParentSerialId = @Carton WHERE ItemSerialId IN @Serials AND IsActive";
                            // Uses the destination id produced by the merge, so this must run
                            // after BulkMerge. Only active serials are reparented.
                            await connection.ExecuteAsync(sqlUpdateParent, new { Serials = requestBody.Serials, Carton = destCarton.ItemSerialId }).ConfigureAwait(false);

                            // The origin's quantity is recounted after the reparent rather than
                            // decremented, so it equals its active children still left. For
                            // example, 10 children with 3 moved gives 7.
                            var totalItem = await connection.ExecuteScalarAsync<int>(@"SELECT COUNT(*) FROM a_item_serial WHERE ParentSerialId = @Carton AND IsActive", new { Carton = originCarton.ItemSerialId }).ConfigureAwait(false);

                            await connection.ExecuteAsync(@"
                                                            UPDATE a_item_serial 
                                                            SET 
                                                                Qty = @Qty
                                                            WHERE 
                                                                ItemSerialId = @Carton 
                                                                AND IsActive
                        ", new { Carton = originCarton.ItemSerialId, Qty = totalItem }).ConfigureAwait(false);

                            // Produces one TransactionModel per active moved serial, carrying its
                            // own Qty, item and UOM, the request's warehouse, the
                            // ContainerTransfer type, and a remark of the form FROM: origin
                            // serial, TO: destination serial. TransactionId is selected as 0.
                            string query = @"
                                                        SELECT 
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType,
                                                            @Container AS Remark
                                                        FROM a_item_serial
                                                        WHERE ItemSerialId IN @SerialId AND IsActive
                        ";

                            var tranModel = await connection.QueryAsync<TransactionModel>(query.ToString(), new
                            {
                                Warehouse = requestBody.WarehouseId,
                                Type = (int)JsonDataClass.TransactionType.ContainerTransfer,
                                SerialId = requestBody.Serials,
                                Container = $"FROM: {originCarton.Serial}, TO: {requestBody.Carton}"
                            }).ConfigureAwait(false);

                            List<a_item_tran> itran = new List<a_item_tran>();
                            // A 17-digit local timestamp down to milliseconds, shared as the batch
                            // number by every transaction built in this call.
                            string BatchNo = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            itran.AddRange(InventoryHelper.GetItemTran(BatchNo, tranModel, false, userId, ""));

                            if (itran.Any())
                            {
                                // Headers are inserted first so the AfterAction hook can stamp
                                // their ids on the details before AlsoBulkInsert writes them.
                                context.BulkInsert(itran)
                                    .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                            }

                            // The payload groups the requested serials by item and UOM and sends
                            // one count per group, taking codes from the first serial in each
                            // group. For example, two serials of A/EA and one of B/EA become lines
                            // A EA 2 and B EA 1.
                            var response = await wmsApi.PostInventoryContainerTransfer(connection, compId, userId, new DorvanixInventoryContainerTransferJson
                            {
                                WarehouseId = requestBody.WarehouseId,
                                FromContainer = originCarton.Serial,
                                ToContainer = requestBody.Carton,
                                Details = transferSerials
                                                    .GroupBy(x => new { x.ItemMasterId, x.ItemUomId })
                                                    .Select(x => new DorvanixInventoryContainerTransferDetailJson
                                                    {
                                                        Sku = x.First().a_item_master.Code,
                                                        UOM = x.First().a_item_uom.Code,
                                                        Qty = x.Count()
                                                    }).ToList()
                            });

                            // Completing the scope is the only commit point. If the call throws,
                            // the scope is disposed uncompleted in the same way and the exception
                            // propagates.
                            if (response.success)
                            {
                                scope.Complete();
                                resp.Success = true;
                                resp.Message = "Successfully transferred!";
                            }
                            else
                            {
                                // The API's own message becomes the failure reason returned to the
                                // caller.
                                resp.Success = false;
                                resp.Message = response.message;
                            }

                        }
                    }
            }

            return resp;
        }

        /// <summary>
        /// Puts the requested serials into a carton found by serial text, creating it as a pallet
        /// in the warehouse staging bin when missing. It writes no inventory transaction, makes no
        /// API call, reparents serials without an IsActive filter, and leaves the old parent's Qty
        /// unchanged. Message is never set, and the scope commits whenever nothing throws.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixMigrationCartonization(JsonSerialTransferPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();
            var transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };


            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                    {
                        using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                        {

                            // Only the serial entity needs an identity mapping here, because the
                            // carton is the only record bulk-written.
                            context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);

                            // Looked up on every call, though its BinId is used only when a new
                            // carton has to be created.
                            var cartonBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, true);

                            var query = @"
                                                                SELECT 
                                                                    *
                                                                FROM
                                                                    a_item_serial
                                                                WHERE
                                                                    Serial = @Serial
                                                            ";
                            // Synchronous lookup by serial text. If several rows share the serial,
                            // the first one returned is used.
                            var destCartonSerial = connection.QueryFirstOrDefault<a_item_serial>(query, new { Serial = requestBody.Carton });

                            if (destCartonSerial == null)
                            {
                                destCartonSerial = new a_item_serial
                                {
                                    Serial = requestBody.Carton,
                                    EncodedEPC = requestBody.Carton,
                                    Qty = requestBody.Serials.Count,
                                    IsReceived = false,
                                    BinId = cartonBin.BinId,
                                    ItemMasterId = default,
                                    ItemUomId = default,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 1,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    Batch = null,
                                    IsPallet = true
                                };

                            }
                            else
                            {
                                // Incremented by the request count, not recounted, so sending the
                                // same serials twice counts them twice.
                                destCartonSerial.Qty += requestBody.Serials.Count;
                            }

                            context.BulkMerge(destCartonSerial);

                            var updateParentQuery = @"
                                                        UPDATE a_item_serial 
                                                        SET 
                                                            ParentSerialId = @CartonSerial
                                                        WHERE
                                                            ItemSerialId IN @Serials
                                                   ";

                            // Inactive serials are reparented as well, because this update has no
                            // IsActive filter.
                            await connection.ExecuteAsync(updateParentQuery, new { Serials = requestBody.Serials, CartonSerial = destCartonSerial.ItemSerialId }).ConfigureAwait(false);
                        }
                    }

                    // Reached only when every step above succeeded; the scope commits as it is
                    // disposed after this point.
                    scope.Complete();
                    resp.Success = true;

            }
            return resp;
        }

        /// <summary>
        /// Puts the serials of an order's details into a carton whose serial is passed in Remark,
        /// and links each serial to its misc order detail. It then recomputes each detail's
        /// PickedQty from all serials now linked to it, and saves the order header and details in
        /// bulk.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixReverseSorting(JsonSerialPosting requestBody, int userId, int compId)
        {
            JsonResponse resp = new JsonResponse();

            var transactionOptions = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            using (var scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
            {
                    using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                    {
                        using (var context = new Z.Dapper.Plus.DapperPlusContext(connection))
                        {
                            context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);

                            // Passed true, as in the migration cartonization, and used only for a
                            // newly created carton's BinId.
                            var stagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, true);

                            var cartonQuery = @"
                                                                SELECT 
                                                                    *
                                                                FROM
                                                                    a_item_serial
                                                                WHERE
                                                                    Serial = @Serial
                                                            ";

                            var destCartonSerial = connection.QueryFirstOrDefault<a_item_serial>(cartonQuery, new { Serial = requestBody.Remark });

                            if (destCartonSerial == null)
                            {
                                // Qty counts every serial across all details. For example, details
                                // holding 2 and 3 serials give 5, and the same sum is added to an
                                // existing carton below.
                                destCartonSerial = new a_item_serial
                                {
                                    Serial = requestBody.Remark,
                                    EncodedEPC = requestBody.Remark,
                                    Qty = requestBody.Details.SelectMany(x => x.OrderSerialList).Count(),
                                    IsReceived = false,
                                    BinId = stagingBin.BinId,
                                    ItemMasterId = default,
                                    ItemUomId = default,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 1,
                                    IsActive = true,
                                    UpdatedDate = DateTime.Now,
                                    Batch = null,
                                    IsPallet = true
                                };

                            }
                            else
                            {
                                destCartonSerial.Qty += requestBody.Details.SelectMany(x => x.OrderSerialList).Count();
                            }

                            context.BulkMerge(destCartonSerial);

                            var updateParentQuery = @"
                                                        UPDATE a_item_serial 
                                                        SET 
                                                            ParentSerialId = @CartonSerial
                                                        WHERE
                                                            ItemSerialId IN @Serials
                                                   ";

                            // Reparents the same flattened serial ids to the carton, without an
                            // IsActive filter.
                            await connection.ExecuteAsync(updateParentQuery, new { Serials = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId), CartonSerial = destCartonSerial.ItemSerialId }).ConfigureAwait(false);

                            List<a_misc_serial> miscSerials = new List<a_misc_serial>();

                            // One a_misc_serial row of Qty 1 is built per serial per detail, with
                            // both ids cast to long. A serial listed under two details gets a row
                            // under each.
                            foreach (JsonSKU detail in requestBody.Details)
                            {
                                miscSerials.AddRange(from i in detail.OrderSerialList
                                               select new a_misc_serial
                                               {
                                                   MiscDetailId = (long)detail.DetailId,
                                                   ItemSerialId = (long)i.ItemSerialId,
                                                   IsActive = true,
                                                   CreatedBy = userId,
                                                   CreatedDate = DateTime.Now,
                                                   Qty = 1M
                                               });
                            }

                            if (miscSerials.Any())
                            {
                                // Inserted before the order is read back, so the read below
                                // already sees these new rows when it counts.
                                context.BulkInsert(miscSerials);
                            }

                            // The LEFT JOIN keeps details that have no serials. Such a detail
                            // comes back as a single row whose serial part is null.
                            string orderQuery = @"
                                        SELECT *
                                        FROM a_misc msc
                                        INNER JOIN a_misc_detail mscdtl 
                                            ON mscdtl.MiscId = msc.MiscId
                                        LEFT     JOIN a_misc_serial mscsrl
                                            ON mscsrl.MiscDetailId = mscdtl.MiscDetailId
                                        WHERE msc.MiscId = @Order
                                    ";

                            // Dapper creates new header and detail objects for every row, so each
                            // mapped header holds one detail and at most one serial. The grouping
                            // below merges them.
                            var miscOrder = connection.Query<a_misc, a_misc_detail, a_misc_serial, a_misc>(
                            orderQuery,
                            (header, dtl, srl) =>
                            {
                                if (srl != null)
                                {
                                    dtl.a_misc_serial = dtl.a_misc_serial ?? new List<a_misc_serial>();
                                    dtl.a_misc_serial.Add(srl);
                                }

                                header.a_misc_detail = header.a_misc_detail ?? new List<a_misc_detail>();
                                header.a_misc_detail.Add(dtl);

                                return header;
                            },
                            param: new { Order = requestBody.OrderId },
                            splitOn: "MiscDetailId, MiscSerialId");

                            if (miscOrder != null)
                            {
                                // Regroups the rows by MiscId and keeps the first header, then
                                // regroups its details by MiscDetailId and keeps the first detail
                                // of each. For example, three rows for detail 10 carrying serials
                                // 1, 2 and 3 become one detail holding all three.
                                var result = miscOrder
                                    .GroupBy(x => x.MiscId)
                                    .Select(g =>
                                    {
                                        var header = g.First();
                                        header.a_misc_detail = g.Select(p => p.a_misc_detail.Single())
                                                .GroupBy(a => a.MiscDetailId)
                                                .Select(v =>
                                                {
                                                    var firstDetail = v.First();
                                                    // A detail with any serial has one row per serial,
                                                    // each holding exactly one, so Single succeeds for
                                                    // every row of that group.
                                                    if (firstDetail.a_misc_serial.Count > 0)
                                                        firstDetail.a_misc_serial = v.Select(b => b.a_misc_serial.Single()).ToList();

                                                    return firstDetail;
                                                }).ToList();

                                        return header;
                                    }).FirstOrDefault();

                                // PickedQty is set to the total of linked serials, not raised by
                                // this request. For example, 2 earlier serials plus 3 new ones
                                // give 5.
                                foreach (var x in result.a_misc_detail)
                                {
                                    x.PickedQty = x.a_misc_serial.Count;
                                }

                                // Writes the merged header and every regrouped detail in one bulk
                                // update.
                                context.BulkUpdate(result)
                                    .AlsoBulkUpdate(x => x.a_misc_detail);
                            }
                        }
                    }

                    // Commits once all steps above have finished without throwing.
                    scope.Complete();
                    resp.Success = true;

            }
            return resp;
        }


        #region "Private Function"

        /// <summary>
        /// Forwards an ASN scanning payload to the external API on the given connection. Exceptions
        /// from the call reach the caller.
        /// </summary>
        private async static Task PostASNScanning(DbConnection connection, int compId, int userId, ulong orderId, DorvanixASNScanningJson integrateHeader, bool IsTransfer = false)
        {
            Cyrivel.Core.V1.Logics.Integration.DORVANIX.ExternalApiCaller wmsApi = new Cyrivel.Core.V1.Logics.Integration.DORVANIX.ExternalApiCaller();

            await wmsApi.PostASNScanning(connection, compId, userId, integrateHeader).ConfigureAwait(false);
        }


        /// <summary>
        /// Forwards a scanning amendment the same way, but any exception is logged through Serilog
        /// and swallowed. The caller therefore continues whether or not the post worked.
        /// </summary>
        private async static Task PostScanningAmendment(DbConnection connection, int compId, int userId, ulong orderId, DorvanixScanningAmendmentJson integrateHeader)
        {
            Cyrivel.Core.V1.Logics.Integration.DORVANIX.ExternalApiCaller wmsApi = new Cyrivel.Core.V1.Logics.Integration.DORVANIX.ExternalApiCaller();
            try
            {
                await wmsApi.PostScanningAmendment(connection, compId, userId, integrateHeader).ConfigureAwait(false);

            }
            catch (Exception ex)
            {
                Serilog.Log.Error("Error Information: {@Error}", new { Error = LogHelper.GetExceptionMessage(ex) });
            }

        }
        #endregion
    }
}
