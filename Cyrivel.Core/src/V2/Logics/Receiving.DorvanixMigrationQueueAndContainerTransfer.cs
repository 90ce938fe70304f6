/*
 * Splits serial-adjustment requests into rows of at most 500 serials in the a_api_queue table. It
 * also carries out a container-to-container serial transfer: the transfer is posted to the remote
 * inventory API first, then mirrored in the local serial, quantity and transaction tables. The
 * three enqueue methods share one pattern, where each queue row stores the request's name, path
 * and method beside a JSON copy of the request trimmed to one slice of serials. The
 * cross-warehouse and container variants slice per warehouse detail, so a row never spans two
 * warehouses. Every method does its database work inside an ambient TransactionScope with a
 * one-minute timeout and async flow enabled, so an exception before completion rolls all of its
 * writes back.
 */
using Cyrivel.Core.V1.Logics.Integration.DORVANIX;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using JsonDataClass.Dorvanix.SAP;
using JsonDataClass.Dorvanix.V2;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;
using JsonSerialAdjustPosting = JsonDataClass.Dorvanix.V2.JsonSerialAdjustPosting;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Queues the request's SerialIdDetails as a_api_queue rows of up to 500 serials each, all
        /// in one transaction. Success is set only after every row is written and the scope is
        /// marked complete. An empty list inserts no rows and still reports Success.
        /// </summary>
        public static async Task<JsonResponse> EnqueueDorvanixMigration(JsonSerialAdjustPosting requestBody)
        {
            var resp = new JsonResponse();
            // ReadCommitted with a one-minute limit; all inserts must finish within that time or
            // the transaction aborts.
            var opts = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // Async flow is enabled so the ambient transaction follows the awaits below; without
            // it the scope would not flow across the awaited inserts.
            using var scope = new TransactionScope(TransactionScopeOption.Required, opts, TransactionScopeAsyncFlowOption.Enabled);
            {
                #region Global Entities
                
                // The connection is created inside the scope so that it enlists in the ambient
                // transaction when Dapper opens it. Because it is declared in the inner block, it
                // is disposed before the scope.
                using var connection = new CyrivelDataEntities().Database.Connection;

                #endregion

                #region Create queue
                // The loop writes full 500-serial batches while more than batchCount*500 serials
                // exist, and the block after it writes whatever is left, which can itself be a
                // full batch. With 1200 serials the loop writes 0-499 and 500-999, stops at
                // 1200-1500, and the tail writes 200 from index 1000. With exactly 1000 the loop
                // writes only 0-499 and the tail writes 500 from index 500.
                int serialCount = requestBody.SerialIdDetails.Count, batchSize = 500, batchCount = 1;
                while (serialCount - (batchSize * batchCount) > 0)
                {
                    // Data holds a copy of the request carrying only this slice, so each queue row
                    // is a self-contained request of the same shape with the same posting fields,
                    // warehouse and user.
                    var data = System.Text.Json.JsonSerializer.Serialize(
                        new JsonSerialAdjustPosting
                        {
                            PostingName = requestBody.PostingName,
                            PostingPath = requestBody.PostingPath,
                            PostingMethod = requestBody.PostingMethod,
                            WarehouseId = requestBody.WarehouseId,
                            UserId = requestBody.UserId,
                            SerialIdDetails = requestBody.SerialIdDetails.GetRange(batchSize * (batchCount - 1), batchSize)
                        }
                    );
                    
                    var query = @"INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";

                    // Name, Path, Method and CreatedBy are copied unchanged onto every row.
                    // CreatedDate is local time taken per row, so rows of one request can differ
                    // slightly.
                    await connection.ExecuteAsync(query, new
                    {
                        Name = requestBody.PostingName,
                        Path = requestBody.PostingPath,
                        Method = requestBody.PostingMethod,
                        Data = data,
                        CreatedBy = requestBody.UserId,
                        CreatedDate = DateTime.Now
                    }).ConfigureAwait(false);


                    // Advancing batchCount moves the next slice start to 500*(batchCount-1), which
                    // the tail check below also relies on.
                    batchCount++;
                }

                // The remainder after the full batches is positive for any non-empty list, because
                // the loop stops while at least one serial is still unqueued. It is zero only for
                // an empty list.
                if (serialCount - (batchSize * (batchCount - 1)) > 0)
                {

                    // GetRange takes the leftover count, between 1 and 500, starting at the first
                    // unqueued index.
                    var data = System.Text.Json.JsonSerializer.Serialize(
                        new JsonSerialAdjustPosting
                        {
                            PostingName = requestBody.PostingName,
                            PostingPath = requestBody.PostingPath,
                            PostingMethod = requestBody.PostingMethod,
                            WarehouseId = requestBody.WarehouseId,
                            UserId = requestBody.UserId,
                            SerialIdDetails = requestBody.SerialIdDetails.GetRange(batchSize * (batchCount - 1), serialCount - (batchSize * (batchCount - 1)))
                        }
                    );
                    
                    var query = @"INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";

                    await connection.ExecuteAsync(query, new
                    {
                        Name = requestBody.PostingName,
                        Path = requestBody.PostingPath,
                        Method = requestBody.PostingMethod,
                        Data = data,
                        CreatedBy = requestBody.UserId,
                        CreatedDate = DateTime.Now
                    }).ConfigureAwait(false);
                }


                #endregion

                // Complete only marks the transaction for commit; the commit runs when scope is
                // disposed on leaving the method. Any exception before this line rolls every
                // queued row back.
                scope.Complete();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Same batching as EnqueueDorvanixMigration, but done per warehouse. Every queued row
        /// carries exactly one warehouse detail with at most 500 of that warehouse's serials, so a
        /// single job never mixes warehouses.
        /// </summary>
        public static async Task<JsonResponse> EnqueueDorvanixCrossWarehouseMigration(JsonCrossWarehouseAdjustPosting requestBody)
        {
            var resp = new JsonResponse();
            var opts = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // Same ambient scope settings as the single-warehouse method, so every detail's rows
            // share one transaction.
            using var scope = new TransactionScope(TransactionScopeOption.Required, opts, TransactionScopeAsyncFlowOption.Enabled);
            {
                #region Global Entities

                using var connection = new CyrivelDataEntities().Database.Connection;

                #endregion

                // Each warehouse detail is batched separately, so the slice counters restart at
                // zero for every detail.
                foreach(var detail in requestBody.Details)
                {
                    // Details whose serial list is empty are skipped and produce no rows.
                    if (detail.SerialIdList.Any())
                    {
                        #region Create queue
                        // Same arithmetic as the single-warehouse version, applied per detail. A
                        // warehouse with 501 serials yields one row of 500 and one of 1, and two
                        // warehouses with 300 each yield two rows of 300.
                        int serialCount = detail.SerialIdList.Count, batchSize = 500, batchCount = 1;
                        while (serialCount - (batchSize * batchCount) > 0)
                        {
                            var item = new JsonWarehouseSerial
                            {
                                WarehouseId = detail.WarehouseId,
                                SerialIdList = detail.SerialIdList.GetRange(batchSize * (batchCount - 1), batchSize)
                            };
                            // UserId and the posting name, path and method are copied from the
                            // outer request; the warehouse travels only inside the single detail
                            // item.
                            var data = System.Text.Json.JsonSerializer.Serialize(
                                new JsonCrossWarehouseAdjustPosting
                                {
                                    PostingName = requestBody.PostingName,
                                    PostingPath = requestBody.PostingPath,
                                    PostingMethod = requestBody.PostingMethod,
                                    UserId = requestBody.UserId,
                                    Details = new List<JsonWarehouseSerial> { item }
                                }
                            );

                            var query = @"INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";

                            await connection.ExecuteAsync(query, new
                            {
                                Name = requestBody.PostingName,
                                Path = requestBody.PostingPath,
                                Method = requestBody.PostingMethod,
                                Data = data,
                                CreatedBy = requestBody.UserId,
                                CreatedDate = DateTime.Now
                            }).ConfigureAwait(false);


                            batchCount++;
                        }

                        // Positive for any non-empty detail, since the empty case was filtered out
                        // above and the loop always leaves at least one serial.
                        if (serialCount - (batchSize * (batchCount - 1)) > 0)
                        {
                            var item = new JsonWarehouseSerial
                            {
                                WarehouseId = detail.WarehouseId,
                                SerialIdList = detail.SerialIdList.GetRange(batchSize * (batchCount - 1), serialCount - (batchSize * (batchCount - 1)))
                            };
                            var data = System.Text.Json.JsonSerializer.Serialize(
                                new JsonCrossWarehouseAdjustPosting
                                {
                                    PostingName = requestBody.PostingName,
                                    PostingPath = requestBody.PostingPath,
                                    PostingMethod = requestBody.PostingMethod,
                                    UserId = requestBody.UserId,
                                    Details = new List<JsonWarehouseSerial> { item }
                                }
                            );

                            var query = @"INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";

                            await connection.ExecuteAsync(query, new
                            {
                                Name = requestBody.PostingName,
                                Path = requestBody.PostingPath,
                                Method = requestBody.PostingMethod,
                                Data = data,
                                CreatedBy = requestBody.UserId,
                                CreatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        }


                        #endregion
                    }

                }


                // Rows from all details commit together, so a failed insert for a later warehouse
                // also removes rows already queued for earlier ones.
                scope.Complete();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Identical to EnqueueDorvanixCrossWarehouseMigration, except that each queued row also
        /// carries the request's Container.
        /// </summary>
        public static async Task<JsonResponse> EnqueueDorvanixContainerMigration(JsonCrossWarehouseAdjustPosting requestBody)
        {
            var resp = new JsonResponse();
            var opts = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // Same scope settings as the other enqueue methods; the whole request commits or rolls
            // back as one unit.
            using var scope = new TransactionScope(TransactionScopeOption.Required, opts, TransactionScopeAsyncFlowOption.Enabled);
            {
                #region Global Entities

                using var connection = new CyrivelDataEntities().Database.Connection;

                #endregion

                // Each detail restarts its own 500-serial slicing; details with no serials add no
                // rows.
                foreach (var detail in requestBody.Details)
                {
                    if (detail.SerialIdList.Any())
                    {
                        #region Create queue
                        int serialCount = detail.SerialIdList.Count, batchSize = 500, batchCount = 1;
                        while (serialCount - (batchSize * batchCount) > 0)
                        {
                            var item = new JsonWarehouseSerial
                            {
                                WarehouseId = detail.WarehouseId,
                                SerialIdList = detail.SerialIdList.GetRange(batchSize * (batchCount - 1), batchSize)
                            };
                            // Container is read from the outer request and copied into every row,
                            // so all warehouses' rows share the same value.
                            var data = System.Text.Json.JsonSerializer.Serialize(
                                new JsonCrossWarehouseAdjustPosting
                                {
                                    PostingName = requestBody.PostingName,
                                    PostingPath = requestBody.PostingPath,
                                    PostingMethod = requestBody.PostingMethod,
                                    UserId = requestBody.UserId,
                                    Container = requestBody.Container,
                                    Details = new List<JsonWarehouseSerial> { item }
                                }
                            );

                            var query = @"INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";

                            await connection.ExecuteAsync(query, new
                            {
                                Name = requestBody.PostingName,
                                Path = requestBody.PostingPath,
                                Method = requestBody.PostingMethod,
                                Data = data,
                                CreatedBy = requestBody.UserId,
                                CreatedDate = DateTime.Now
                            }).ConfigureAwait(false);


                            batchCount++;
                        }

                        if (serialCount - (batchSize * (batchCount - 1)) > 0)
                        {
                            var item = new JsonWarehouseSerial
                            {
                                WarehouseId = detail.WarehouseId,
                                SerialIdList = detail.SerialIdList.GetRange(batchSize * (batchCount - 1), serialCount - (batchSize * (batchCount - 1)))
                            };
                            var data = System.Text.Json.JsonSerializer.Serialize(
                                new JsonCrossWarehouseAdjustPosting
                                {
                                    PostingName = requestBody.PostingName,
                                    PostingPath = requestBody.PostingPath,
                                    PostingMethod = requestBody.PostingMethod,
                                    UserId = requestBody.UserId,
                                    Container = requestBody.Container,
                                    Details = new List<JsonWarehouseSerial> { item }
                                }
                            );

                            var query = @"INSERT INTO a_api_queue (Name, Path, Method, Data, CreatedBy, CreatedDate) VALUES (@Name, @Path, @Method, @Data, @CreatedBy, @CreatedDate)";

                            await connection.ExecuteAsync(query, new
                            {
                                Name = requestBody.PostingName,
                                Path = requestBody.PostingPath,
                                Method = requestBody.PostingMethod,
                                Data = data,
                                CreatedBy = requestBody.UserId,
                                CreatedDate = DateTime.Now
                            }).ConfigureAwait(false);
                        }


                        #endregion
                    }

                }


                // Marks all rows from all details for a single commit when the scope is disposed.
                scope.Complete();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Posts a container transfer of the given serial ids to the remote inventory API. On
        /// success it re-parents those serials under the destination carton, resets both cartons'
        /// quantities and records ContainerTransfer transactions, all inside one scope that also
        /// spans the remote call. userId and compId are passed to the remote call, and userId also
        /// stamps a new carton and is passed to GetItemTran.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixContainerTransfer(JsonSerialTransferPosting requestBody, int userId, int compId)
        {
            var resp = new JsonResponse();
            var opts = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };
            // The one-minute timeout covers the remote call as well as the local writes that
            // follow it.
            using var scope = new TransactionScope(TransactionScopeOption.Required, opts, TransactionScopeAsyncFlowOption.Enabled);
            {
                #region Global Entities

                using var connection = new CyrivelDataEntities().Database.Connection;
                // The Dapper Plus context works over the same connection, so its bulk operations
                // join the same transaction as the plain Dapper calls.
                using var context = new DapperPlusContext(connection);
                // Mapping ItemSerialId as the identity lets BulkMerge write the generated id back
                // into a newly created destination carton, which the ParentSerialId update later
                // uses.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);
                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                // The detail navigation is not written with the header. After an insert or merge,
                // the AfterAction copies each header's generated ItemTranId onto its details,
                // which gives the details their key before AlsoBulkInsert writes them.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId)
                    .Ignore(x => x.a_item_tran_detail).AfterAction((type, x) =>
                    {
                        if (type == DapperPlusActionKind.Insert || type == DapperPlusActionKind.Merge)
                        {
                            x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                        }
                    });

                #endregion

                var external = new ExternalApiCaller();

                // OriginCarton is matched on ItemSerialId, while Carton is matched on the Serial
                // text. destCarton is null when no carton with that serial exists yet.
                var originCarton = connection.QueryFirstOrDefault<a_item_serial>(@"SELECT * FROM a_item_serial WHERE ItemSerialId = @Carton", new { Carton = requestBody.OriginCarton });
                var destCarton = connection.QueryFirstOrDefault<a_item_serial>(@"SELECT * FROM a_item_serial WHERE Serial = @Carton", new { Carton = requestBody.Carton });

                // Loads each requested serial joined to its item master and UOM. Dapper expands IN
                // @Serials into one parameter per id, and splitOn marks where the master and UOM
                // columns begin in each combined row.
                var serials = connection.Query<a_item_serial, a_item_master, a_item_uom, a_item_serial>(@"
                                SELECT * FROM a_item_serial its
                                INNER JOIN a_item_master im ON im.ItemMasterId = its.ItemMasterId
                                INNER JOIN a_item_uom iu ON iu.ItemUomId = its.ItemUomId
                                WHERE its.ItemSerialId IN @Serials", (its, im, iu) =>
                {
                    its.a_item_master = im;
                    its.a_item_uom = iu;
                    return its;
                }, new { requestBody.Serials }, splitOn: "ItemMasterId, ItemUomId");

                // FromContainer is the origin's serial text and ToContainer the requested carton
                // text. Details group serials by item and UOM, and Qty counts serial rows rather
                // than summing their Qty column. Three serials of item A and two of item B in one
                // UOM give two details with Qty 3 and 2; Sku and UOM come from each group's first
                // serial.
                var serverRes = await external.PostInventoryContainerTransfer(connection, compId, userId, new DorvanixInventoryContainerTransferJson
                {
                    WarehouseId = requestBody.WarehouseId,
                    FromContainer = originCarton.Serial,
                    ToContainer = requestBody.Carton,
                    Details = serials.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(x => new DorvanixInventoryContainerTransferDetailJson
                    {
                        Sku = x.First().a_item_master.Code,
                        UOM = x.First().a_item_uom.Code,
                        Qty = x.Count(),
                    }).ToList()
                });

                // Local rows change only after the remote side reports success.
                if (serverRes.success)
                {
                    if (destCarton == null)
                    {
                        // A missing destination carton is created as an unreceived, active pallet
                        // in the origin carton's bin. It has no item, UOM or batch, and its Qty is
                        // the number of requested serials.
                        destCarton = new a_item_serial
                        {
                            Serial = requestBody.Carton,
                            EncodedEPC = requestBody.Carton,
                            Qty = requestBody.Serials.Count,
                            IsReceived = false,
                            BinId = originCarton.BinId,
                            ItemMasterId = null,
                            ItemUomId = null,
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
                        // An existing carton's Qty grows by the number of requested ids. That
                        // number comes from the request, not from how many rows the re-parent
                        // update matches.
                        destCarton.Qty += requestBody.Serials.Count;
                    }
                    // BulkMerge inserts or updates destCarton and, for a new carton, fills
                    // ItemSerialId through the identity mapping. It must therefore run before the
                    // re-parent update that reads that id.
                    context.BulkMerge(destCarton);

                    var query = @"UPDATE a_item_serial SET ParentSerialId = @Carton WHERE ItemSerialId IN @Serials AND IsActive";
                    // Only active serials are moved under the destination carton; inactive ids in
                    // the list are left where they are.
                    connection.Execute(query, new { Carton = destCarton.ItemSerialId, requestBody.Serials });

                    // The origin's quantity is recounted from its remaining active children
                    // instead of being decremented. If it held 10 active serials and 4 moved, the
                    // count is 6.
                    var count = connection.ExecuteScalar<int>(@"SELECT COUNT(*) FROM a_item_serial WHERE ParentSerialId = @Carton AND IsActive", new { Carton = originCarton.ItemSerialId });

                    var updateOriginQtyQuery = @"
                                                                UPDATE a_item_serial 
                                                                SET 
                                                                    Qty = @Qty
                                                                WHERE 
                                                                    ItemSerialId = @Carton 
                                                                    AND IsActive";
                    connection.Execute(updateOriginQtyQuery, new { Carton = originCarton.ItemSerialId, Qty = count });

                    // Builds one TransactionModel row per active moved serial directly in SQL.
                    // TransactionId is a fixed 0, warehouse and type come in as parameters, and
                    // Remark carries the carton pair.
                    var transactionQuery = @"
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
                    // The transaction type enum is cast to int so it is bound as a number. The
                    // Remark reads FROM: origin serial, TO: destination serial.
                    var transactions = await connection.QueryAsync<TransactionModel>(transactionQuery.ToString(), new
                    {
                        Warehouse = requestBody.WarehouseId,
                        Type = (int)JsonDataClass.TransactionType.ContainerTransfer,
                        Container = "FROM: " + originCarton.Serial +", TO: " + requestBody.Carton,
                        SerialId = requestBody.Serials
                    }).ConfigureAwait(false);
                    var tran = new List<a_item_tran>();

                    // The reference is local time down to the millisecond as 17 digits, and the
                    // same value is passed to GetItemTran for every row of this call.
                    var tranRef = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    tran.AddRange(InventoryHelper.GetItemTran(tranRef, transactions, IsInventoryTransaction: false, userId: userId));

                    // The bulk insert runs only when GetItemTran returned at least one header.
                    if (tran.Any())
                    {
                        // Headers are inserted first so the AfterAction can copy their generated
                        // ids onto the details, which AlsoBulkInsert then writes.
                        context.BulkInsert(tran).AlsoBulkInsert((tran) => tran.a_item_tran_detail);
                    }

                    resp.Success = true;
                    resp.Message = "Successfully transferred!";
                }
                else
                {
                    // On remote failure the remote message is passed back, and none of the local
                    // writes above run.
                    resp.Success = false;
                    resp.Message = serverRes.message;
                }
                // Complete is reached on both branches; on the failure branch this method itself
                // has written no rows.
                scope.Complete();
            }

            // Success reflects the remote outcome. A failing local write escapes as an exception
            // before Complete, which rolls the local writes back.
            return resp;

        }
    }
}
