/*
 * Registers RFID tag EPCs as item serials for one item master in a warehouse. Each method does all
 * its writes inside its own one-minute ReadCommitted TransactionScope, which commits only if the
 * method reaches scope.Complete. Both methods follow the same path: check the item master and the
 * EPC list, reject EPCs already on record, pick a bin, bulk insert one serial row per EPC, then
 * read the new rows back to build inventory transactions through InventoryHelper.
 * UpdateDorvanixFreePairing makes the serials active at once and books a receiving transaction.
 * UpdateDorvanixTagRegister inserts them inactive and reserved under a positive adjustment, which
 * it either approves on the spot or leaves pending, depending on the adjustment type's approval
 * level.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.Dorvanix.V2;
using MySql.Data.MySqlClient;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Z.Dapper.Plus;
using System.Transactions;
using System.Resources;
using System.Data.SqlClient;
using System.Net.Http;
using Cyrivel.Core.Logics;
using Cyrivel.Core.Models;
using System.Data.Entity;
using System.Threading;
using System.Net.NetworkInformation;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
       

        /// <summary>
        /// Pairs the submitted EPCs with an item master as active serials in an active bin of the
        /// warehouse, then records a receiving transaction for them. Returns Success false with a
        /// message on the first failed check. Every such check returns before any insert.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixFreePairing(JsonSerialAdjustPosting requestBody, int userId)
        {
            JsonResponse resp = new JsonResponse();

            // RequiresNew keeps this work out of any transaction the caller may already have open.
            // The timeout aborts the whole unit after one minute.
            TransactionOptions transactionOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            // Async flow is enabled so the ambient transaction follows each await below onto
            // whatever thread resumes it. Without it, the scope would not carry across the awaited
            // queries.
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (CyrivelDataEntities entities = new CyrivelDataEntities())
                {
                    // Dapper queries and DapperPlus bulk operations share this one connection, so
                    // they all enlist in the same scope and commit or roll back together.
                    using (DbConnection connection = entities.Database.Connection)
                    {
                        {
                            using (DapperPlusContext context = new DapperPlusContext(connection))
                            {
                                // Marks ItemSerialId as the identity column, so the bulk insert
                                // lets the database generate it.
                                context.Entity<a_item_serial>().Identity(iserial => iserial.ItemSerialId);

                                context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                                // The detail collection is excluded from the column mapping. After
                                // each inserted or merged header, AfterAction copies its generated
                                // ItemTranId onto its detail rows, so the chained AlsoBulkInsert
                                // writes details that point at the right header.
                                context.Entity<a_item_tran>().Table("a_item_tran")
                                    .Identity(x => x.ItemTranId)
                                    .Ignore(x => x.a_item_tran_detail)
                                    .AfterAction((ActionType, x) =>
                                    {
                                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                            x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                    });

                                #region validation
                                // Returns the Code of the item master only when it is active. A
                                // missing or inactive item master yields null and ends the
                                // request.
                                string query = "SELECT Code AS ItemMasterCode FROM a_item_master WHERE ItemMasterId = @ItemMasterId AND IsActive LIMIT 1";

                                string itemMaster = await connection.QueryFirstOrDefaultAsync<string>(query, new { ItemMasterId = requestBody.ItemMasterId }).ConfigureAwait(false);
                                if (string.IsNullOrEmpty(itemMaster))
                                {
                                    resp.Success = false;
                                    resp.Message = "Article variant is inactive or does not exist in the system";
                                    return resp;
                                }

                                // An empty EPC list is rejected before any query or insert uses
                                // it.
                                if (!requestBody.EpcDetails.Any())
                                {
                                    resp.Success = false;
                                    resp.Message = "No serial submitted";
                                    return resp;
                                }

                                // Dapper expands IN @EPC into one parameter per EPC. Only active
                                // serials count as taken here, so an EPC held only by an inactive
                                // row passes this check. The first match found is named in the
                                // message.
                                string checkItemSerial = "SELECT EncodedEPC FROM a_item_serial WHERE EncodedEPC IN @EPC AND IsActive LIMIT 1";
                                var existingEpc = await connection.QueryFirstOrDefaultAsync<string>(checkItemSerial, new { EPC = requestBody.EpcDetails }).ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(existingEpc))
                                {
                                    resp.Success = false;
                                    resp.Message = existingEpc + " has existed in the system";
                                    return resp;
                                }

                                // Picks the first active bin in any active zone of the warehouse.
                                // Nothing here filters on a receiving staging flag.
                                var receivingStagingBin = $@"
                                                SELECT
                                                    bin.BinId
                                                FROM a_warehouse warehouse
                                                INNER JOIN a_zone zone
                                                    ON warehouse.WarehouseId = zone.WarehouseId
                                                INNER JOIN a_bin bin
                                                    ON zone.ZoneId = bin.ZoneId
                                                WHERE warehouse.WarehouseId = @WarehouseId AND zone.IsActive 
                                                    AND bin.IsActive LIMIT 1
                        ";

                                // QueryFirstOrDefault<int> returns 0 when no row matches.
                                int binId = await connection.QueryFirstOrDefaultAsync<int>(receivingStagingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);

                                // A binId of 0 therefore means the warehouse has no active bin in
                                // an active zone.
                                if (binId == 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "No bin existed for this location";
                                    return resp;
                                }

                                existingEpc = await connection.QueryFirstOrDefaultAsync<string>(checkItemSerial, new { EPC = requestBody.EpcDetails }).ConfigureAwait(false);
                                if (!string.IsNullOrEmpty(existingEpc))
                                {
                                    resp.Success = false;
                                    resp.Message = existingEpc + " has existed in the system";
                                    return resp;
                                }
                                #endregion


                                #region insert
                                // Builds one active serial per EPC with quantity 1, where both
                                // Serial and EncodedEPC hold the EPC itself. Duplicate EPCs within
                                // one request are not collapsed, so each occurrence becomes its
                                // own row.
                                List<a_item_serial> serialInsertList = new List<a_item_serial>();

                                foreach (var newRfid in requestBody.EpcDetails)
                                {
                                    a_item_serial serialDb = new a_item_serial
                                    {
                                        ItemMasterId = requestBody.ItemMasterId,
                                        BinId = binId,
                                        Serial = newRfid,
                                        EncodedEPC = newRfid,
                                        ItemUomId = requestBody.ItemUomId,
                                        Qty = 1,
                                        PrintedCount = 1,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        UpdatedDate = DateTime.Now
                                    };

                                    serialInsertList.Add(serialDb);
                                }

                                // Inserted before the read-back below, which finds these rows by
                                // EPC to obtain their generated ItemSerialIds.
                                context.BulkInsert(serialInsertList);

                                // Reads the serials back shaped as TransactionModel rows.
                                // TransactionId is fixed to 0, and the warehouse and transaction
                                // type come from parameters, so each serial becomes one receiving
                                // line. The IsActive and NOT IsReceived filters keep only serials
                                // that are not yet received.
                                query = @"
                                                        SELECT
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE EncodedEPC IN @EPC AND ItemMasterId = @ItemMasterId AND IsActive AND NOT IsReceived
                        ";

                                // The Type parameter is the integer value of
                                // TransactionType.Receiving, cast because the SQL selects it as a
                                // plain column.
                                var itemSerialList = await connection.QueryAsync<TransactionModel>(query,
                                    new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.Receiving, EPC = requestBody.EpcDetails, ItemMasterId = requestBody.ItemMasterId }).ConfigureAwait(false);

                                // The timestamp string, formatted down to milliseconds as 17
                                // digits, goes to GetItemTran together with the serial lines. The
                                // headers it returns carry detail rows, which the next step
                                // inserts.
                                List<a_item_tran> itemTranList = Helpers.InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), itemSerialList, false, userId);

                                // Headers are inserted first and the AfterAction above stamps
                                // their ids on the details, then the details are inserted. An
                                // empty list skips both steps.
                                if (itemTranList.Any())
                                    context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);

                                #endregion
                            }
                        }

                        // Reaching this line is the only path that keeps the inserts. Leaving the
                        // scope any other way rolls them back.
                        scope.Complete();

                        resp.Success = true;

                        return resp;
                    }
                }
            }
        }



        /// <summary>
        /// Registers the submitted EPCs as inactive, reserved serials in the warehouse's receiving
        /// staging bin and records a positive adjustment of one unit per tag. If the 'RFID Tag
        /// Registration' type has an approval level of 0 or less, the adjustment is approved at
        /// once and the tags are activated and received. Otherwise the adjustment is saved pending
        /// and the tags stay reserved.
        /// </summary>
        public static async Task<JsonResponse> UpdateDorvanixTagRegister(JsonSerialAdjustPosting requestBody, int userId)
        {
            // Quantity each registered tag adds through its adjustment line: OriginalQty 0 becomes
            // NewQty 1.
            int registeredQty = 1;
            JsonResponse resp = new JsonResponse();

            TransactionOptions transactionOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted
            };

            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.RequiresNew, transactionOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                using (CyrivelDataEntities entities = new CyrivelDataEntities())
                {
                    using (DbConnection connection = entities.Database.Connection)
                    {
                        using (DapperPlusContext context = new DapperPlusContext(connection))
                        {
                            context.Entity<a_item_serial>().Identity(iserial => iserial.ItemSerialId);
                            context.Entity<a_adjustment_serial>().Identity(serial => serial.AdjustmentSerialId);
                            // Adjustment lines are written through their adjustment. AfterAction
                            // copies each new AdjustmentId onto the adjustment's lines before
                            // AlsoBulkInsert inserts them.
                            context.Entity<a_adjustment>().Identity(order => order.AdjustmentId)
                                .Ignore(order => order.a_adjustment_serial)
                                .AfterAction((ActionType, order) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                        order.a_adjustment_serial.ToList().ForEach(serial => serial.AdjustmentId = order.AdjustmentId);
                                });

                            // Uses the same header-then-detail mapping for inventory transactions
                            // as UpdateDorvanixFreePairing.
                            context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                            context.Entity<a_item_tran>().Table("a_item_tran")
                                .Identity(x => x.ItemTranId)
                                .Ignore(x => x.a_item_tran_detail)
                                .AfterAction((ActionType, x) =>
                                {
                                    if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                        x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                                });

                            #region validation
                            string query = "SELECT Code AS ItemMasterCode FROM a_item_master WHERE ItemMasterId = @ItemMasterId AND IsActive LIMIT 1";

                            string itemMaster = await connection.QueryFirstOrDefaultAsync<string>(query, new { ItemMasterId = requestBody.ItemMasterId }).ConfigureAwait(false);
                            if (string.IsNullOrEmpty(itemMaster))
                            {
                                resp.Success = false;
                                resp.Message = "Article variant is inactive or does not exist in the system";
                                return resp;
                            }

                            if (!requestBody.EpcDetails.Any())
                            {
                                resp.Success = false;
                                resp.Message = "No serial submitted";
                                return resp;
                            }

                            // This check has no IsActive filter, so any existing row, active or
                            // not, blocks the EPC. That includes tags registered earlier by this
                            // method that stay inactive while their adjustment awaits approval.
                            string checkItemSerial = "SELECT EncodedEPC FROM a_item_serial WHERE EncodedEPC IN @EPC LIMIT 1";
                            var existingEpc = await connection.QueryFirstOrDefaultAsync<string>(checkItemSerial, new { EPC = requestBody.EpcDetails }).ConfigureAwait(false);
                            if (!string.IsNullOrEmpty(existingEpc))
                            {
                                resp.Success = false;
                                resp.Message = existingEpc + " has existed in the system";
                                return resp;
                            }

                            // Selects bins flagged IsReceivingStaging in zones of the warehouse.
                            // With several such bins, QueryFirstOrDefault keeps whichever row the
                            // database returns first, since the query has no ORDER BY.
                            var receivingStagingBinQuery = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        zone.ZoneId,
                                                        zone.WarehouseId
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                        ";

                            // BinDetailSimple carries the bin, zone and warehouse ids, and it is
                            // reused later as the bin detail for the summary refresh.
                            BinDetailSimple receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(receivingStagingBinQuery, new { WarehouseId = requestBody.WarehouseId })
                                .ConfigureAwait(false);
                            // Null means no staging bin was found. The BinId check also rejects a
                            // row with a non-positive id.
                            if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                            {
                                resp.Success = false;
                                resp.Message = "No receiving staging bin setup for this location";
                                return resp;
                            }
                            #endregion


                            #region insert
                            List<a_item_serial> serialInsertList = new List<a_item_serial>();

                            foreach (var newRfid in requestBody.EpcDetails)
                            {
                                // Serials start inactive and reserved. Only the auto-approval
                                // branch below sets them to active, received and unreserved.
                                a_item_serial serialDb = new a_item_serial
                                {
                                    ItemMasterId = requestBody.ItemMasterId,
                                    BinId = receivingStagingBin.BinId,
                                    Serial = newRfid,
                                    EncodedEPC = newRfid,
                                    ItemUomId = requestBody.ItemUomId,
                                    Qty = 1,
                                    PrintedCount = 1,
                                    IsActive = false,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now,
                                    ReservedFlag = true,
                                    UpdatedDate = DateTime.Now
                                };

                                serialInsertList.Add(serialDb);
                            }

                            context.BulkInsert(serialInsertList);

                            // This lookup needs no IsActive filter, because the earlier check
                            // rejected any existing row with these EPCs. Within this transaction,
                            // the matches are the rows just inserted.
                            query = "SELECT ItemSerialId, ItemMasterId FROM a_item_serial WHERE EncodedEPC IN @EPC";
                            var itemSerialList = await connection.QueryAsync<a_item_serial>(query, new { EPC = requestBody.EpcDetails }).ConfigureAwait(false);

                            #endregion

                            //auto create positive adjustment, completed and approved when no approval is required
                            #region auto create adjustment 

                            query = "SELECT * FROM a_adjustment_type WHERE Code = 'RFID Tag Registration'";
                            // When the adjustment type is missing, the method returns after the
                            // serials were already bulk inserted. Because scope.Complete is
                            // skipped, disposing the scope rolls those inserts back.
                            var adjType = await connection.QueryFirstOrDefaultAsync<a_adjustment_type>(query).ConfigureAwait(false);

                            if (adjType == null)
                            {
                                resp.Success = false;
                                resp.Message = "Adjustment type (RFID Tag Registration) not created";
                                return resp;
                            }

                            // RefNo is 'ADJ-' followed by the Unix time in whole seconds. The
                            // transaction query below finds this adjustment's lines by this value.
                            var refNo = new DateTimeOffset(DateTime.Now);
                            a_adjustment adjOrder = new a_adjustment
                            {
                                WarehouseId = requestBody.WarehouseId,
                                RefNo = "ADJ-" + refNo.ToUnixTimeSeconds(),
                                AdjustmentTypeId = adjType.AdjustmentTypeId,
                                TotalApprovalLevel = adjType.ApprovalLevel,
                                CurrentApprovalLevel = 0,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            // Adds one adjustment line per serial read back, each moving quantity
                            // from 0 to registeredQty.
                            foreach (var detail in itemSerialList)
                            {
                                var adjSerialDetailDb = new a_adjustment_serial()
                                {
                                    ItemSerialId = detail.ItemSerialId,
                                    OriginalQty = 0,
                                    NewQty = registeredQty,
                                    IsActive = true,
                                    CreatedBy = userId,
                                    CreatedDate = DateTime.Now
                                };

                                adjOrder.a_adjustment_serial.Add(adjSerialDetailDb);
                            }

                            // Auto-approval path, taken when the adjustment type requires no
                            // approval levels.
                            if (adjType.ApprovalLevel <= 0)
                            {
                                // This update must run before the transaction query below, which
                                // keeps only rows where iserial.IsActive is true. If the order
                                // were reversed, that query would return no lines and no
                                // transactions would be booked.
                                query = "UPDATE a_item_serial SET IsActive = true, IsReceived = true, ReservedFlag = false, ReceivedBy = @UserId, ReceivedDate = @ReceivedDate WHERE ItemSerialId IN @ItemSerialIds";
                                // Dapper expands the projected ItemSerialId sequence into the IN
                                // list.
                                await connection.ExecuteAsync(query, new { UserId = userId, ReceivedDate = DateTime.Now, ItemSerialIds = itemSerialList.Select(x => x.ItemSerialId) }).ConfigureAwait(false);

                                adjOrder.IsApproved = true;
                                adjOrder.ApprovedBy = userId;
                                // Approval and completion dates reuse CreatedDate, so the header
                                // and all its lines carry one timestamp.
                                adjOrder.ApprovedDate = adjOrder.CreatedDate;

                                foreach (var serial in adjOrder.a_adjustment_serial)
                                {
                                    serial.IsCompleted = true;
                                    serial.CompletedBy = userId;
                                    serial.CompletedDate = adjOrder.CreatedDate;
                                    serial.IsApproved = true;
                                    serial.ApprovedBy = userId;
                                    serial.ApprovedDate = adjOrder.CreatedDate;
                                }

                                // The adjustment is written here, before the query below joins
                                // its lines, so that each line has its AdjustmentSerialId.
                                context.BulkInsert(adjOrder).AlsoBulkInsert(order => order.a_adjustment_serial);

                                // Joins each serial to its new adjustment line, so TransactionId
                                // holds the AdjustmentSerialId and ties each inventory transaction
                                // to the line that caused it. The type passed is AdjustmentPlus
                                // rather than Receiving.
                                query = @"
                                                            SELECT
                                                                iserial.ItemSerialId,
                                                                adserial.AdjustmentSerialId AS TransactionId,
                                                                iserial.Qty,
                                                                iserial.ItemMasterId,
                                                                iserial.ItemUomId,
                                                                @Warehouse AS WarehouseId,
                                                                @Type AS TransactionType
                                                            FROM a_item_serial iserial
                                                            INNER JOIN a_adjustment_serial adserial
	                                                            ON iserial.ItemSerialId = adserial.ItemSerialId
                                                            INNER JOIN a_adjustment adj
	                                                            ON adserial.AdjustmentId = adj.AdjustmentId
                                                            WHERE iserial.EncodedEPC IN @EPC AND iserial.IsActive
                                                                AND adj.RefNo = @AdjRef
                            ";

                                var adserialList = await connection.QueryAsync<TransactionModel>(query,
                                    new { Warehouse = requestBody.WarehouseId, Type = (int)TransactionType.AdjustmentPlus, EPC = requestBody.EpcDetails, AdjRef = adjOrder.RefNo }).ConfigureAwait(false);

                                // Uses the same helper and timestamp format as the pairing path,
                                // but is fed with adjustment lines and passes true as the flag
                                // argument.
                                List<a_item_tran> itemTranList = Helpers.InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), adserialList, true, userId);

                                if (itemTranList.Any())
                                    context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);

                                // Builds a single summary request for the staging bin, item master
                                // and unit of measure, since every registered serial went into
                                // that one bin.
                                List<SummaryModelSimple> binSummaries = new List<SummaryModelSimple>();
                                binSummaries.Add(new SummaryModelSimple { BinDetail = receivingStagingBin, ItemMasterId = requestBody.ItemMasterId, ItemUomId = requestBody.ItemUomId });

                                InventorySummary inventorySumary = new InventorySummary();
                                // Bin summaries are computed on this connection after the serials
                                // were activated above, so the count includes them. They are then
                                // upserted together with their log rows through BulkMerge.
                                inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(binSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.BinSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                }

                                // Zone summaries, then warehouse summaries, are computed from the
                                // same request. Each call comes after the level beneath it has
                                // been merged on this connection.
                                inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.ZoneSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                }

                                inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(binSummaries, connection).ConfigureAwait(false);
                                if (inventorySumary.WarehouseSummaryList.Any())
                                {
                                    context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                }

                            }

                            // When approval is required, the adjustment is written here, with
                            // CurrentApprovalLevel 0, and the tags stay inactive and reserved.
                            if (adjType.ApprovalLevel > 0)
                                context.BulkInsert(adjOrder).AlsoBulkInsert(order => order.a_adjustment_serial);

                            #endregion
                        }

                        // Commits the serials and the adjustment together. On the auto-approval
                        // path, the serial updates, transactions and summaries are committed with
                        // them.
                        scope.Complete();

                        resp.Success = true;

                        return resp;
                    }
                }
            }
        }
    }
}
