/*
 * Registers new carton serials for one item and UOM in a warehouse's receiving staging bin, queues
 * one label print per serial, and records inventory transactions plus bin, zone and warehouse
 * summaries. All database work shares one connection inside one ambient transaction. Lookups first
 * validate the item, UOM, printer and both staging bins, and return an error response early on any
 * miss. Serials are then regenerated until none collides with a stored one, and are bulk inserted
 * with their children. For auto-received requests, ERP receiving and transfer posts are either
 * prepared or logged as disabled, and prepared posts start only after the scope is disposed.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using JsonDataClass.APS;
using JsonDataClass.HHT;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using System.Data.Entity;
using System.Collections.Generic;
using Dapper;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;
using IntegrationHelper = Cyrivel.Core.V2.Helpers.IntegrationHelper;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Returns a JsonResponse whose Success flag and Message report the outcome; on success it
        /// also carries the first generated serial and its database id. compId selects the
        /// company's integration settings and ERP caller, and userId is stamped on the serials and
        /// print queue rows it creates.
        /// </summary>
        public static async Task<JsonResponse> UpdateTagRegisterAps(JsonSerialGeneratePosting requestBody, int compId, int userId)
        {
            var resp = new JsonResponse();
            // Declared outside the transaction scope so the response can read the first serial
            // after the scope ends; each pass of the duplicate loop below rebuilds it.
            var itemSerialList = new List<a_item_serial>();

            // Read-committed isolation with a one-minute limit: the whole registration, including
            // the bulk inserts and summary merges, must finish within that timeout or the
            // transaction aborts.
            var txOption = new TransactionOptions
            {
                Timeout = TimeSpan.FromMinutes(1),
                IsolationLevel = IsolationLevel.ReadCommitted
            };

            // Collects the ERP posts to run later. It is declared outside the scope so it survives
            // the scope's disposal, and it stays null when no post is prepared.
            Action postToErp = null;
            // Async flow is enabled because the method awaits inside the scope; TransactionScope
            // otherwise does not carry the ambient transaction across awaits.
            using (var scope = new TransactionScope(TransactionScopeOption.Required, txOption, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Dapper queries and Dapper Plus bulk operations all use this one connection,
                // taken from the entity context, so they share the ambient transaction.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                using (var context = new DapperPlusContext(connection))
                {
                    // These mappings must be configured before any bulk call. Identity tells
                    // Dapper Plus to read each generated key back into the entity.
                    context.Entity<a_printing_queue>()
                        .Identity(queue => queue.QueueId);
                    // Parent mappings ignore their child navigation so the collection is not
                    // treated as a column. An after-action copies the new parent key into each
                    // child, so AlsoBulkInsert or AlsoBulkMerge then writes the children with that
                    // foreign key set.
                    context.Entity<a_item_serial>()
                        .Identity(serial => serial.ItemSerialId)
                        .Ignore(serial => serial.a_printing_queue)
                        .AfterAction((ActionType, serial) =>
                        {
                            // Only insert and merge produce a parent key worth propagating; other
                            // action kinds leave the children untouched.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                serial.a_printing_queue.ToList().ForEach(queue => queue.ItemSerialId = serial.ItemSerialId);
                            }
                        });
                    context.Entity<a_item_tran_detail>()
                        .Table("a_item_tran_detail")
                        .Identity(x => x.ItemTranDetailId);
                    // Same parent/child pattern as the serial mapping, here for item transactions
                    // and their detail rows, with explicit table names.
                    context.Entity<a_item_tran>()
                        .Table("a_item_tran")
                        .Identity(x => x.ItemTranId)
                        .Ignore(x => x.a_item_tran_detail)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = x.ItemTranId);
                            }
                        });
                    context.Entity<a_warehouse_summary_log>()
                        .Table("a_warehouse_summary_log")
                        .Identity(x => x.WarehouseSummaryLogId);
                    // Each summary level (warehouse, zone, bin) pairs with its log table the same
                    // way, so merged summaries pass their key to any new log rows.
                    context.Entity<a_warehouse_summary>()
                        .Table("a_warehouse_summary")
                        .Identity(x => x.WarehouseSummaryId)
                        .Ignore(x => x.a_warehouse_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = x.WarehouseSummaryId);
                            }
                        });
                    context.Entity<a_zone_summary_log>()
                        .Table("a_zone_summary_log")
                        .Identity(x => x.ZoneSummaryLogId);
                    context.Entity<a_zone_summary>()
                        .Table("a_zone_summary")
                        .Identity(x => x.ZoneSummaryId)
                        .Ignore(x => x.a_zone_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = x.ZoneSummaryId);
                            }
                        });
                    context.Entity<a_bin_summary_log>()
                        .Table("a_bin_summary_log")
                        .Identity(x => x.BinSummaryLogId);
                    context.Entity<a_bin_summary>()
                        .Table("a_bin_summary")
                        .Identity(x => x.BinSummaryId)
                        .Ignore(x => x.a_bin_summary_log)
                        .AfterAction((ActionType, x) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                x.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = x.BinSummaryId);
                            }
                        });

                    //Check item if it is still in the system
                    const string checkItemMaster = "SELECT Code AS ItemMasterCode FROM a_item_master WHERE ItemMasterId = @ItemMasterId AND IsActive LIMIT 1";
                    // The item code read here is reused later as the source of the serial's four
                    // item characters and as the ERP product code; a missing row yields null.
                    var checkItemMasterResult = await connection.QueryFirstOrDefaultAsync<string>(checkItemMaster, new { ItemMasterId = (ulong)requestBody.ItemMasterId }).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(checkItemMasterResult))
                    {
                        resp.Success = false;
                        resp.Message = "SKU is inactive or does not exist in the system";
                        // Returning inside the scope without Complete disposes it uncommitted and
                        // skips the ERP posts; nothing has been written at this point.
                        return resp;
                    }

                    //Check UOM if it is still in the system
                    const string checkItemUom = "SELECT Code AS ItemUomCode FROM a_item_uom WHERE ItemUomId = @ItemUomId AND IsActive LIMIT 1";
                    // The UOM code is only used in the ERP payloads and in the
                    // disabled-integration log messages.
                    var checkItemUomResult = await connection.QueryFirstOrDefaultAsync<string>(checkItemUom, new { ItemUomId = (ulong)requestBody.ItemUomId }).ConfigureAwait(false);
                    if (string.IsNullOrEmpty(checkItemUomResult))
                    {
                        resp.Success = false;
                        resp.Message = "UOM is inactive or does not exist in the system";
                        return resp;
                    }

                    // A missing cost row is not an error. The decimal query then yields 0, and
                    // that zero flows into each serial's UnitCost and into the ERP Rate and Gross.
                    const string queryItemCost = "SELECT UnitCost FROM a_unit_cost WHERE ItemUomId = @ItemUomId AND IsActive LIMIT 1";
                    var checkItemCostResult = await connection.QueryFirstOrDefaultAsync<decimal>(queryItemCost, new { ItemUomId = (ulong)requestBody.ItemUomId }).ConfigureAwait(false);

                    //Query printer
                    var query = requestBody.IsAutoReceived ? "SELECT PrinterId FROM a_printer WHERE PrinterId = @Printer AND IsActive" : "SELECT PrinterId FROM a_printer WHERE Type = 'Pairing' AND IsActive";
                    // Auto-received requests must name an active printer. Otherwise the first
                    // active printer of type Pairing is taken, and the request's PrinterId, though
                    // passed, is not referenced by that query. No matching row returns 0, which
                    // the check below rejects.
                    var printerId = await connection.QueryFirstOrDefaultAsync<int>(query, new { Printer = requestBody.PrinterId }).ConfigureAwait(false);
                    if (printerId <= 0)
                    {
                        resp.Success = false;
                        resp.Message = "Printer for carton serial is inactive or does not exist in the system";
                        return resp;
                    }

                    // Finds an active bin flagged for receiving staging in the requested
                    // warehouse. With several matches the first row returned is used, since the
                    // query has no ordering. New serials are placed in this bin.
                    const string queryReceivingStagingBin = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        bin.Description AS BinCode,
	                                                    zone.ZoneId,
	                                                    warehouse.WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON zone.WarehouseId = warehouse.WarehouseId
                                                    WHERE warehouse.WarehouseId = @WarehouseId AND bin.IsReceivingStaging AND bin.IsActive
                        ";
                    var receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(queryReceivingStagingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                    if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                    {
                        resp.Success = false;
                        resp.Message = "No receiving staging bin setup for this location";
                        return resp;
                    }

                    // Same lookup for the putaway staging bin, filtering on the zone's warehouse
                    // id, which the join makes equal to the warehouse's. It is only read by the
                    // transfer post and its disabled log, yet its absence still fails the whole
                    // request.
                    const string queryPutawayStagingBin = @"
                                                    SELECT 
	                                                    bin.BinId,
                                                        bin.Description AS BinCode,
	                                                    zone.ZoneId,
	                                                    warehouse.WarehouseId,
                                                        warehouse.Code AS WarehouseCode
                                                    FROM a_bin bin
                                                    INNER JOIN a_zone zone
	                                                    ON bin.ZoneId = zone.ZoneId
                                                    INNER JOIN a_warehouse warehouse
	                                                    ON zone.WarehouseId = warehouse.WarehouseId
                                                    WHERE zone.WarehouseId = @WarehouseId AND bin.IsPutawayStaging AND bin.IsActive
                        ";
                    var putawayStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(queryPutawayStagingBin, new { WarehouseId = requestBody.WarehouseId }).ConfigureAwait(false);
                    if (putawayStagingBin == null || putawayStagingBin.BinId <= 0)
                    {
                        resp.Success = false;
                        resp.Message = "No putaway staging bin setup for this location";
                        return resp;
                    }

                    // Printer id padded to at least two digits: 7 gives 07, while 123 stays 123
                    // and lengthens the serial.
                    var printIdDigit = printerId.ToString().PadLeft(2, '0');
                    // First four characters of the item code, left-padded with zeros when shorter:
                    // AB123 gives AB12, and X1 gives 00X1.
                    var itemMasterDigit = checkItemMasterResult.Length > 4 ? checkItemMasterResult.Substring(0, 4).PadLeft(4, '0') : checkItemMasterResult.PadLeft(4, '0');
                    // Local date written as the year without century and without a leading zero,
                    // then two-digit month and day, so it can be five or six characters. It also
                    // scopes the counter below.
                    var batchNo = DateTime.Now.ToString("yMMdd");
                    var startPoint = string.Empty;
                    var hasDuplication = true;

                    // Each pass reads the latest counter for this batch and builds the whole set
                    // of serials from it. The loop stops only when none of them already exists in
                    // a_item_serial; a collision discards the set and starts again from a fresh
                    // read.
                    while (hasDuplication)
                    {
                        // Cleared so a retry does not keep serials from the rejected pass.
                        itemSerialList.Clear();
                        const string queryStartPoint = @"
                                                            SELECT 
                                                                TRIM(LEADING '0' FROM SUBSTRING(`Serial`, -8)) + 1 AS StartPoint
                                                            FROM
                                                                a_item_serial
                                                            WHERE
                                                                Batch = @Batch AND !IsPallet
                                                            ORDER BY ItemSerialId DESC
                                                            LIMIT 1
                            ";
                        // The query takes the last eight characters of the newest non-pallet
                        // serial in this batch, strips leading zeros and adds one in SQL, so a
                        // serial ending 00000041 yields 42. With no row the scalar is 0.
                        var latestId = await connection.ExecuteScalarAsync<int>(queryStartPoint, new { Batch = batchNo }).ConfigureAwait(false);
                        // 0 means the batch has no serial yet, so numbering starts at 1.
                        latestId = latestId == 0 ? 1 : latestId;

                        // With latestId 42 and SerialCount 3, the counters are 00000042, 00000043
                        // and 00000044.
                        for (var i = 0; i < requestBody.SerialCount; i++)
                        {
                            startPoint = (latestId + i).ToString().PadLeft(8, '0');
                            // Serial and EncodedEPC hold the same string: the fixed prefix, the
                            // printer digits, the item digits, the batch and the eight-digit
                            // counter. Each serial is created already received, with quantity 1
                            // and the looked-up unit cost, and with the UOM id also stored in
                            // ReservedInt.
                            var serial = new a_item_serial
                            {
                                ItemMasterId = requestBody.ItemMasterId,
                                BinId = receivingStagingBin.BinId,
                                Batch = batchNo,
                                Serial = "FFAA" + printIdDigit + itemMasterDigit + batchNo + startPoint,
                                EncodedEPC = "FFAA" + printIdDigit + itemMasterDigit + batchNo + startPoint,
                                ItemUomId = requestBody.ItemUomId,
                                UnitCost = checkItemCostResult,
                                Qty = 1M,
                                PrintedCount = 1,
                                IsActive = true,
                                IsReceived = true,
                                ReservedInt = requestBody.ItemUomId,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                ReceivedBy = userId,
                                ReceivedDate = DateTime.Now,
                                UpdatedDate = DateTime.Now
                            };
                            // One unprinted queue entry per serial for the resolved printer; its
                            // ItemSerialId is filled by the after-action once the serial is
                            // inserted.
                            serial.a_printing_queue.Add(new a_printing_queue
                            {
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrinterId = printerId,
                                IsPrinted = false,
                            });
                            itemSerialList.Add(serial);
                        }

                        const string checkDuplicatedSerial = "SELECT ItemSerialId FROM a_item_serial WHERE Serial IN @Serial";
                        // Dapper expands the IN list from the sequence, so all generated serials
                        // are checked in one query; any returned id means at least one of them
                        // collides.
                        if (!(await connection.QueryAsync<long>(checkDuplicatedSerial, new
                        {
                            Serial = itemSerialList.Select(x => x.Serial)
                        }).ConfigureAwait(false)).Any())
                        {
                            hasDuplication = false;
                        }
                    }

                    // Serials are inserted first so their keys exist; the after-action then links
                    // each print queue row before that row is inserted.
                    context.BulkInsert(itemSerialList)
                        .AlsoBulkInsert(serial => serial.a_printing_queue);


                    // Reads the just-inserted serials back by their serial strings within the same
                    // transaction. TransactionId is fixed at 0, and the warehouse and the Register
                    // transaction type are supplied as constant columns.
                    const string queryinTransactionSerial = @"
                                                        SELECT
                                                            ItemSerialId,
                                                            0 AS TransactionId,
                                                            Qty,
                                                            UnitCost AS Value,
                                                            ItemMasterId,
                                                            ItemUomId,
                                                            @Warehouse AS WarehouseId,
                                                            @Type AS TransactionType
                                                        FROM a_item_serial
                                                        WHERE Serial IN @Serial
                        ";
                    var inTransactionSerial = await connection.QueryAsync<TransactionModel>(queryinTransactionSerial, new
                    {
                        Warehouse = requestBody.WarehouseId,
                        Type = (int)JsonDataClass.TransactionType.Register,
                        Serial = itemSerialList.Select(x => x.Serial)
                    }).ConfigureAwait(false);

                    // The millisecond timestamp string and these rows are handed to the helper.
                    // Whatever transactions it returns are inserted with their detail rows, and an
                    // empty result skips the insert.
                    var listItemTran = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), inTransactionSerial, true, userId);
                    if (listItemTran.Any())
                    {
                        context.BulkInsert(listItemTran)
                        .AlsoBulkInsert(tran => tran.a_item_tran_detail);
                    }

                    // A single summary key covers this registration: the receiving staging bin,
                    // item, UOM and batch. The same list drives all three summary levels.
                    var binSummaries = new List<SummaryModelSimple>
                    {
                        new SummaryModelSimple
                        {
                            BinDetail = receivingStagingBin,
                            ItemMasterId = requestBody.ItemMasterId,
                            ItemUomId = requestBody.ItemUomId,
                            Batch = batchNo
                        }
                    };

                    //Insert into summary record
                    var inventorySumary = new InventorySummary
                    {
                        BinSummaryList = await InventoryHelper.GetBinSummarySerialCountWithBatch(binSummaries, connection).ConfigureAwait(false)
                    };
                    // BulkMerge updates existing summary rows or inserts new ones, and the
                    // after-action passes each summary's key to its log rows before AlsoBulkMerge
                    // writes them. The helpers receive the same connection, so their reads run
                    // within this transaction.
                    if (inventorySumary.BinSummaryList.Any())
                    {
                        context.BulkMerge(inventorySumary.BinSummaryList)
                            .AlsoBulkMerge(summary => summary.a_bin_summary_log);
                    }
                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(binSummaries, connection).ConfigureAwait(false);
                    if (inventorySumary.ZoneSummaryList.Any())
                    {
                        context.BulkMerge(inventorySumary.ZoneSummaryList)
                            .AlsoBulkMerge(summary => summary.a_zone_summary_log);
                    }
                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummarySerialCount(binSummaries, connection).ConfigureAwait(false);
                    if (inventorySumary.WarehouseSummaryList.Any())
                    {
                        context.BulkMerge(inventorySumary.WarehouseSummaryList)
                            .AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                    }

                    // Created for every request but used only in the auto-received branches, where
                    // its endpoint property names choose which integration setting is checked.
                    ApsErpCaller erpCaller = new ApsErpCaller(compId, userId);

                    // Both ERP branches depend on IsAutoReceived; when it is false, nothing is
                    // posted or logged beyond the inventory rows.
                    if (requestBody.IsAutoReceived)
                    {
                        // nameof passes the endpoint property's name, not its value, as the key of
                        // the integration setting checked for this company.
                        if (await IntegrationHelper.EnableIntegrationAps(compId, nameof(erpCaller.ErpReceivingEndpoint)).ConfigureAwait(false))
                        {
                            //Send to aps
                            var currToken = DateTimeOffset.Now;
                            // DocNo is RCV followed by the current Unix time in whole seconds.
                            var integrationDetails = new
                            {
                                Details = new[]
                                {
                                    new
                                    {
                                        // The branch code is the warehouse code, and the ERP
                                        // warehouse code is the receiving staging bin's
                                        // description, which the query reads as BinCode.
                                        Header = new ApsReceivingJson
                                        {
                                            DocNo = string.Format("RCV{0}", currToken.ToUnixTimeSeconds()),
                                            Date = DateTime.Now.EncodeToIntegerDate().ToString(),
                                            Branch__Code = receivingStagingBin.WarehouseCode,
                                            Warehouse__Code = receivingStagingBin.BinCode
                                        },
                                        Lines = new List<ApsReceivingDetailJson>
                                        {
                                            new ApsReceivingDetailJson
                                            {
                                                // One line covers the whole batch. Quantity is the
                                                // serial count and Gross is unit cost times count,
                                                // so a cost of 12.50 with 4 serials gives Rate 12.50
                                                // and Gross 50.00.
                                                Product__Code = checkItemMasterResult,
                                                Unit__Code = checkItemUomResult,
                                                Quantity = requestBody.SerialCount,
                                                Rate = checkItemCostResult.ToString(),
                                                Gross = (checkItemCostResult * requestBody.SerialCount).ToString()
                                            }
                                        }
                                    }
                                }
                            };

                            // The ERP call runs in the background and is not awaited. Its outcome
                            // does not affect the response or the transaction. It is started only
                            // after the scope has committed, so its own database calls do not
                            // join this transaction.
                            postToErp += () => Task.Run(() => erpCaller.PostReceiving(compId, userId, integrationDetails));
                        }
                        else
                        {
                            // With integration disabled, a system log row records what would have
                            // been sent. It is written on the same connection, so it commits or
                            // rolls back with the rest.
                            const string createSystemLog = "INSERT INTO a_system_log SET Operation = @Operation, Description = @Description, TransactedDate = @UpdatedDate";
                            var logMessage = string.Format("Tag Registration Integration Disabled | Warehouse: {0} | Item Master: {1} | UOM: {2} | Unit Cost: {3} | Quantity: {4}",
                                receivingStagingBin.WarehouseCode,
                                checkItemMasterResult,
                                checkItemUomResult,
                                checkItemCostResult,
                                requestBody.SerialCount);

                            await connection.ExecuteAsync(createSystemLog, new { Operation = "Tag Registration", Description = logMessage, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                        }
                    }

                    // A second, independent check for the receiving-to-putaway transfer. Either
                    // post can be enabled without the other, and each adds its own action to
                    // postToErp.
                    if (requestBody.IsAutoReceived)
                    {
                        // Uses the transfer endpoint's property name as the setting key.
                        if (await IntegrationHelper.EnableIntegrationAps(compId, nameof(erpCaller.ErpRCVTransferEndpoint)).ConfigureAwait(false))
                        {
                            //Send to aps
                            var currToken = DateTimeOffset.Now;
                            var integrationDetails = new
                            {
                                Details = new[]
                                {
                                    new
                                    {
                                        // DocNo uses the RCVT prefix. The transfer moves the
                                        // quantity from the receiving staging bin (InvTag) to the
                                        // putaway staging bin (InvTag2), under the putaway
                                        // warehouse's code.
                                        Header = new ApsRCVTransferJson
                                        {
                                            DocNo = string.Format("RCVT{0}", currToken.ToUnixTimeSeconds()),
                                            Date = DateTime.Now.EncodeToIntegerDate().ToString(),
                                            Branch__Code = putawayStagingBin.WarehouseCode,
                                            InvTag__Code = receivingStagingBin.BinCode,
                                            InvTag2__Code = putawayStagingBin.BinCode
                                        },
                                        Lines = new List<ApsRCVTransferDetailJson>
                                        {
                                            new ApsRCVTransferDetailJson
                                            {
                                                Product__Code = checkItemMasterResult,
                                                Unit__Code = checkItemUomResult,
                                                Quantity = requestBody.SerialCount,
                                                Rate = checkItemCostResult.ToString(),
                                                Gross = (checkItemCostResult * requestBody.SerialCount).ToString()
                                            }
                                        }
                                    }
                                }
                            };

                            // Also fire-and-forget, started after the commit. Its result is not
                            // awaited or reported back.
                            postToErp += () => Task.Run(() => erpCaller.PostRCVTransfer(compId, userId, integrationDetails));
                        }
                        else
                        {
                            // Logged under the same Operation label as the receiving log; only the
                            // description text tells the two apart.
                            const string createSystemLog = "INSERT INTO a_system_log SET Operation = @Operation, Description = @Description, TransactedDate = @UpdatedDate";
                            var logMessage = string.Format("Receiving Transfer Integration Disabled | Warehouse: {0} | Item Master: {1} | UOM: {2} | Unit Cost: {3} | Quantity: {4}",
                                putawayStagingBin.WarehouseCode,
                                checkItemMasterResult,
                                checkItemUomResult,
                                checkItemCostResult,
                                requestBody.SerialCount);

                            await connection.ExecuteAsync(createSystemLog, new { Operation = "Tag Registration", Description = logMessage, UpdatedDate = DateTime.Now }).ConfigureAwait(false);
                        }
                    }
                }

                // Marks the scope for commit. The commit itself happens when the scope is disposed
                // at its closing brace, after the connection has already been disposed.
                scope.Complete();
                resp.Success = true;
                // The response reports only the first serial of the batch; its ItemSerialId was
                // filled by the identity mapping during BulkInsert.
                resp.Serial = itemSerialList.FirstOrDefault().Serial;
                resp.SerialId = (ulong)itemSerialList.FirstOrDefault().ItemSerialId;
                // ReceivedDate is a fresh timestamp, not the value stored on the serials.
                resp.ReceivedDate = DateTime.Now;
            }
            // The multicast delegate runs the receiving post and then the transfer post, in the
            // order they were added, each queuing its own task. It is null when neither was
            // prepared, including every early-return path.
            postToErp?.Invoke();

            return resp;
        }
    }
}
