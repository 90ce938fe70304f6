/*
 * Pairs submitted EPC values with a receiving order as new item serials, or unpairs them by
 * deactivating existing ones. Both methods run inside a new ReadCommitted TransactionScope with a
 * one-minute timeout and open a connection from CyrivelDataEntities. They then configure a
 * DapperPlusContext so bulk inserts copy generated keys from parent rows to child rows. Next they
 * validate the order and the serials and write or deactivate rows, and they recompute GeneratedQty
 * for the affected receiving details. Last, they hand the affected serial rows to
 * InventoryHelper.GetItemTran to record item transactions. When a check fails they return Success
 * false with a Message and do not call scope.Complete, so nothing written in the scope is
 * committed.
 */
using JsonDataClass;
using Cyrivel.Data.Model;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Transactions;
using System;
using Dapper;
using System.Data.SqlClient;
using System.Data.Common;
using Cyrivel.Core.V2.Models;
using System.Linq;
using Z.Dapper.Plus;
using Polly;
using Cyrivel.Core.V2.Helpers;
using JsonDataClass.Dorvanix.V2;
using JsonDataClass.HHT;
using JsonResponse = JsonDataClass.Dorvanix.V2.JsonResponse;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Creates one a_item_serial and one linked a_receiving_serial per submitted EPC in the
        /// warehouse's receiving staging bin. It then refreshes the detail quantities and records
        /// Pairing transactions for the new rows. Checks run in this order: order state, empty
        /// request, in-request duplicates, EPCs already active in the database, staging bin
        /// present.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixFactoryPairing(JsonFactoryReceivingPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();
            // Collects every new serial, with its receiving serial attached as a child, so that
            // one bulk insert writes all of them.
            List<a_item_serial> itemSerialList = new List<a_item_serial>();

            // The one-minute timeout covers every query and bulk insert below; if it is exceeded,
            // the transaction cannot complete and the writes roll back.
            TransactionOptions txOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted };
            // RequiresNew keeps this work apart from any transaction the caller holds, and
            // TransactionScopeAsyncFlowOption.Enabled lets the ambient transaction carry across
            // the awaits below.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, txOption, TransactionScopeAsyncFlowOption.Enabled))
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(connection))
            {
                // The child collection is ignored so the serial itself is mapped as a flat row.
                // After each insert or merge, the database-generated ItemSerialId is copied onto
                // every attached receiving serial, so the later AlsoBulkInsert writes the correct
                // foreign key.
                context.Entity<a_item_serial>().Ignore(serial => serial.a_receiving_serial)
                .AfterAction((action, serial) =>
                {
                    if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                    {
                        serial.a_receiving_serial.ToList().ForEach(rcvSerial =>
                        {
                            rcvSerial.ItemSerialId = serial.ItemSerialId;
                        });
                    }
                });
                // Marks the key as database-generated so the bulk insert reads it back, which the
                // AfterAction above depends on.
                context.Entity<a_item_serial>().Identity(x => x.ItemSerialId);
                context.Entity<a_receiving_serial>().Identity(x => x.ReceivingSerialId);
                // Same parent-to-child key propagation for item transactions: each generated
                // ItemTranId is stamped onto its detail rows before they are bulk inserted.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((action, x) =>
                {
                    if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                    {
                        x.a_item_tran_detail.ToList().ForEach(s =>
                        {
                            s.ItemTranId = x.ItemTranId;
                        });
                    }
                });

                // Any returned row means the order is generated, received, inactive, cancelled or
                // closed; only an active order in none of those states can take new serials.
                string checkToggleSql = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND (IsGenerated OR IsReceived OR NOT IsActive OR IsCancelled OR IsClosed)";
                if ((await connection.QueryAsync<ulong>(checkToggleSql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false)).Any())
                {
                    resp.Success = false;
                    resp.Message = "Order has been closed or deactivated";
                    return resp;
                }

                // Rejects a request whose detail lines carry no serials at all, including a
                // request with no detail lines.
                if (!requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC).Any())
                {
                    resp.Success = false;
                    resp.Message = "No serial submitted";
                    return resp;
                }

                // Only active serials count as duplicates, so an EPC whose earlier serial was
                // deactivated by unpairing can be registered again. An EPC listed more than once
                // within the same request is rejected first.
                if (requestBody.Details.SelectMany(x => x.OrderSerialList).GroupBy(x => x.EPC).Any(g => g.Count() > 1))
                {
                    resp.Success = false;
                    resp.Message = "Some serials are submitted more than once";
                    return resp;
                }
                // Dapper expands IN @EPC into one parameter per value. Because of the IsActive
                // filter, an EPC whose earlier serial was unpaired does not block a new pairing.
                string checkExistSql = @"SELECT ItemSerialId FROM a_item_serial WHERE EncodedEPC IN @EPC AND IsActive";
                if ((await connection.QueryAsync<ulong>(checkExistSql, new { EPC = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC) }).ConfigureAwait(false)).Any())
                {
                    resp.Success = false;
                    resp.Message = "Some serials have been regisered before";
                    return resp;
                }

                // Get receiving staging bin
                a_bin stagingBin = StandardHelper.GetStagingBinLocation(requestBody.WarehouseId, true, false);
                // Without a staging bin the new serials would have no BinId, so the request stops
                // here before any insert.
                if (stagingBin == null)
                {
                    resp.Success = false;
                    resp.Message = "No receiving staging bin in this location";
                    return resp;
                }

                // Insert new serial
                string batch = DateTime.Now.ToString("yMMdd");
                // foreach model (SKU)
                foreach (JsonSKU model in requestBody.Details)
                {
                    // Each serial is a single unit: both the item serial and the receiving serial
                    // are created with Qty 1.
                    foreach (JsonOrderSerial serialModel in model.OrderSerialList)
                    {
                        // Serial and EncodedEPC both hold the EPC. EncodedEPC is the column that
                        // the duplicate check and the later transaction query match on.
                        a_item_serial serial = new a_item_serial()
                        {
                            Serial = serialModel.EPC,
                            EncodedEPC = serialModel.EPC,
                            Batch = batch,
                            Qty = 1,
                            BinId = stagingBin.BinId,
                            ItemMasterId = (int)model.ItemMasterId,
                            ItemUomId = (int)model.ItemUomId,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,
                            UpdatedDate = DateTime.Now,
                            PrintedCount = 0,
                            IsActive = true,
                        };
                        // ReceivingDetailId ties the serial to its order detail line. ItemSerialId
                        // is left unset here because the AfterAction mapping fills it in after the
                        // parent row is inserted.
                        a_receiving_serial rcvSerial = new a_receiving_serial()
                        {
                            ReceivingDetailId = (long)model.DetailId,
                            Qty = 1,
                            IsActive = true,
                            IsPrinted = true,
                            CreatedBy = userId,
                            CreatedDate = DateTime.Now,

                        };
                        // Attaching the child to the navigation collection is what lets
                        // AlsoBulkInsert find it and lets AfterAction stamp the parent key onto
                        // it.
                        serial.a_receiving_serial.Add(rcvSerial);
                        itemSerialList.Add(serial);
                    }
                }
                // Parents are inserted first so their identities exist; then each serial's
                // receiving serials are inserted with the copied ItemSerialId.
                context.BulkInsert(itemSerialList).AlsoBulkInsert(serial => serial.a_receiving_serial);

                // Update generatedQty in detail summary 
                string updateDtlSql = @"
                                                            UPDATE
                                                                a_receiving_detail AS rdtl
                                                            INNER JOIN 
                                                            (
                                                                SELECT 
                                                                    rdtl.ReceivingDetailId,
                                                                    sum(rserial.Qty * rserial.IsActive) AS GeneratedQty 
                                                                FROM a_receiving_detail rdtl
                                                                LEFT JOIN a_receiving_serial rserial
                                                                    ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                                WHERE rserial.ReceivingDetailId IN @DetailId
                                                                GROUP BY rdtl.ReceivingDetailId
                                                            ) AS rsummary
                                                                ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                            SET rdtl.GeneratedQty = rsummary.GeneratedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                            WHERE rdtl.ReceivingId = @OrderId
                        ";
                // Recomputes GeneratedQty from all serial rows, not by adding to the old value,
                // and counts Qty times IsActive so deactivated rows count as zero. For example, a
                // detail with three Qty 1 serials, one of them inactive, gets 1 + 1 + 0 = 2. Only
                // details listed in the request and belonging to OrderId are updated.
                await connection.ExecuteAsync(updateDtlSql, new
                {
                    DetailId = requestBody.Details.Select(x => x.DetailId),
                    UserId = userId,
                    UpdatedDate = DateTime.Now,
                    OrderId = requestBody.OrderId,
                }).ConfigureAwait(false);

                // Reads back the rows just inserted. This works because they are visible inside
                // the same transaction, so this query must run after the bulk insert. The
                // ReceivingSerialId becomes the TransactionId, and the warehouse and type are
                // echoed in as constant columns.
                string getSerialTranDetailSql = @"
                                                            SELECT
                                                                iserial.ItemSerialId AS ItemSerialId,
                                                                rserial.ReceivingSerialId AS TransactionId,
                                                                iserial.Qty AS Qty,
                                                                iserial.ItemMasterId AS ItemMasterId,
                                                                iserial.ItemUomId AS ItemUomId,
                                                                @Warehouse AS WarehouseId,
                                                                @Type AS TransactionType
                                                            FROM a_receiving_serial rserial
                                                            INNER JOIN a_item_serial iserial
                                                                ON rserial.ItemSerialId = iserial.ItemSerialId
                                                            WHERE iserial.EncodedEPC IN @EPC AND rserial.IsActive AND iserial.IsActive
                        ";
                // Only active serial pairs for the submitted EPCs are returned, so earlier
                // deactivated serials with the same EPC are not included.
                IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(getSerialTranDetailSql, new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.Pairing, EPC = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC) }).ConfigureAwait(false);

                // A 17-digit timestamp (year through milliseconds) and the fetched rows are passed
                // to GetItemTran, which builds the transaction headers with their detail lines.
                List<a_item_tran> itemTran = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialTranDetailList, false, userId);
                // Skips the bulk insert when GetItemTran produced no transactions.
                if (itemTran.Any())
                {
                    // Headers are inserted first; the AfterAction mapping copies each ItemTranId
                    // to its details before they are inserted.
                    context.BulkInsert(itemTran).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                }

                // Marks the scope for commit when it is disposed; an exception anywhere above
                // skips this line and every write rolls back.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }


        /// <summary>
        /// Reverses pairing for the submitted serials. It deactivates both the item serial and the
        /// receiving serial, refreshes the detail quantities and records UnPair transactions.
        /// Status checks and updates match on ItemSerialId, while the transaction query matches on
        /// EPC, so the request must carry both for each serial.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixFactoryUnpair(JsonFactoryReceivingPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();

            TransactionOptions txOption = new TransactionOptions() { Timeout = TimeSpan.FromMinutes(1), IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted };
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, txOption, TransactionScopeAsyncFlowOption.Enabled))
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            using (DapperPlusContext context = new DapperPlusContext(connection))
            {
                // Only the transaction mapping is needed here because this method inserts no
                // serials; it still copies generated ItemTranId values onto detail rows.
                context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((action, x) =>
                {
                    if (action == DapperPlusActionKind.Insert || action == DapperPlusActionKind.Merge)
                    {
                        x.a_item_tran_detail.ToList().ForEach(s =>
                        {
                            s.ItemTranId = x.ItemTranId;
                        });
                    }
                });

                // Unpairing follows the same order-state rule as pairing: a generated, received,
                // inactive, cancelled or closed order cannot be changed.
                string checkToggleSql = @"SELECT ReceivingId FROM a_receiving WHERE ReceivingId = @OrderId AND (IsGenerated OR IsReceived OR NOT IsActive OR IsCancelled OR IsClosed)";
                if ((await connection.QueryAsync<ulong>(checkToggleSql, new { OrderId = requestBody.OrderId }).ConfigureAwait(false)).Any())
                {
                    resp.Success = false;
                    resp.Message = "Order has been closed or deactivated";
                    return resp;
                }

                // Rejects the whole request if any serial is already inactive or has moved on:
                // received, picked, issued, in transit, missing, written off or sold. An already
                // unpaired serial therefore cannot be unpaired twice.
                string checkInUsedSql = @"SELECT ItemSerialId FROM a_item_serial WHERE ItemSerialId IN @SerialId AND (!IsActive OR IsReceived OR IsPicked OR IsIssued OR IsTransferTransit OR IsMissing OR IsWriteOff OR IsSold)";
                if ((await connection.QueryAsync<ulong>(checkInUsedSql, new { SerialId = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId) }).ConfigureAwait(false)).Any())
                {
                    resp.Success = false;
                    resp.Message = "One or more serials are in used";
                    return resp;
                }

                // Get transaction detail first before update item serial
                string getSerialTranDetailSql = @"
                                                        SELECT
                                                            iserial.ItemSerialId AS ItemSerialId,
                                                            rserial.ReceivingSerialId AS TransactionId,
                                                            iserial.Qty AS Qty,
                                                            iserial.ItemMasterId AS ItemMasterId,
                                                            iserial.ItemUomId AS ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_receiving_serial rserial
                                                        INNER JOIN a_item_serial iserial
                                                            ON rserial.ItemSerialId = iserial.ItemSerialId
                                                        WHERE iserial.EncodedEPC IN @EPC AND iserial.IsActive AND rserial.IsActive
                        ";
                // This query filters on IsActive for both tables. Once the two updates below
                // deactivate the rows, they would no longer match and no UnPair transaction would
                // be recorded.
                IEnumerable<TransactionModel> serialTranDetailList = await connection.QueryAsync<TransactionModel>(getSerialTranDetailSql, new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.UnPair, EPC = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.EPC) }).ConfigureAwait(false);

                // Update item serial (delete)
                string updateItemSerialSql = @"UPDATE a_item_serial SET IsActive = false, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                // Deactivating rather than deleting keeps the row for history. Because the pairing
                // duplicate check counts only active serials, this also frees the EPC to be paired
                // again.
                await connection.ExecuteAsync(updateItemSerialSql, new
                {
                    SerialId = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                    UpdatedDate = DateTime.Now,

                }).ConfigureAwait(false);

                // Update receiving serial (delete)
                string updateRcvSerialSql = @"UPDATE a_receiving_serial SET IsActive = false, DeactivatedBy = @UserId, DeactivatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId";
                // Also records who deactivated the receiving serial. This must happen before the
                // recompute below, which reads rserial.IsActive.
                await connection.ExecuteAsync(updateRcvSerialSql, new
                {
                    SerialId = requestBody.Details.SelectMany(x => x.OrderSerialList).Select(x => x.ItemSerialId),
                    UpdatedDate = DateTime.Now,
                    UserId = userId,

                }).ConfigureAwait(false);

                // Update detail summary (generatedQty)
                string updateDtlSql = @"
                                                        UPDATE
                                                            a_receiving_detail AS rdtl
                                                        INNER JOIN 
                                                        (
                                                            SELECT 
                                                                rdtl.ReceivingDetailId,
                                                                sum(rserial.Qty * rserial.IsActive) AS GeneratedQty 
                                                            FROM a_receiving_detail rdtl
                                                            LEFT JOIN a_receiving_serial rserial
                                                                ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                            WHERE rserial.ReceivingDetailId IN @DetailId
                                                            GROUP BY rdtl.ReceivingDetailId
                                                        ) AS rsummary
                                                            ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                        SET rdtl.GeneratedQty = rsummary.GeneratedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                        WHERE rdtl.ReceivingId = @OrderId
                        ";
                // Same recompute as in pairing: the deactivated serials now count as zero. For
                // example, a detail with three active serials drops to 2 after one is unpaired,
                // and to 0 if all are unpaired, since the inactive rows still join.
                await connection.ExecuteAsync(updateDtlSql, new
                {
                    DetailId = requestBody.Details.Select(x => x.DetailId),
                    UserId = userId,
                    UpdatedDate = DateTime.Now,
                    OrderId = requestBody.OrderId,
                }).ConfigureAwait(false);

                // Insert transaction
                List<a_item_tran> itemTran = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), serialTranDetailList, false, userId);
                // No transactions are inserted when the earlier query found no active rows for the
                // submitted EPCs.
                if (itemTran.Any())
                {
                    // Inserts the UnPair transaction headers and then their details, which are
                    // linked through the ItemTranId copied by the AfterAction mapping.
                    context.BulkInsert(itemTran).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                }

                // Commits the deactivations, the quantity update and the transactions together;
                // any earlier exception leaves all of them rolled back.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }

    }
}
