/*
 * Simulates receiving load for testing by writing serial-level receiving data into an open
 * receiving order whose reference starts with TEST, and creates such orders with one detail line
 * per item master. ReceivingTranLoadTestingV3 runs in one ADO.NET transaction: it picks a test
 * order, chooses random pending item/UOM lines, attaches free serials to them, recalculates
 * received quantities, moves those serials to the warehouse's receiving staging bin, then writes
 * item transactions and bin, zone and warehouse summaries through Dapper Plus.
 * CreateTestMasterRcvOrderDorvanix builds the order that the first method later searches for,
 * inside a TransactionScope. Both methods register Dapper Plus parent/child mappings first, so
 * later bulk inserts can copy generated parent ids onto child rows.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class General
    {
        /// <summary>
        /// Receives at most orderLineNumLimit distinct item/UOM lines of one test order, with up to
        /// serialCountPerLine serials each. Success is true only when a test order was found. Any
        /// exception rolls back every write and is rethrown to the caller.
        /// </summary>
        public static async Task<JsonResponse> ReceivingTranLoadTestingV3(int userId, int orderLineNumLimit, int serialCountPerLine)
        {
            JsonResponse resp = new JsonResponse();

            using (var connection = GetConnection())
            {
                // The connection must be open before BeginTransaction is called, and every query
                // below passes through this connection so it runs inside the transaction.
                connection.Open();
                using (var transaction = connection.BeginTransaction(System.Data.IsolationLevel.ReadCommitted))
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        // The mappings tell Dapper Plus which table and identity column each
                        // entity uses, so bulk inserts write generated keys back into the objects.
                        context.Entity<a_receiving_serial>().Table("a_receiving_serial").Identity(x => x.ReceivingSerialId);
                        context.Entity<a_item_tran_detail>().Table("a_item_tran_detail").Identity(x => x.ItemTranDetailId);
                        // Ignore keeps the child collection from being treated as a column.
                        // AfterAction runs after the parent insert and copies the new ItemTranId
                        // onto each detail, so the chained AlsoBulkInsert writes children with a
                        // valid foreign key.
                        context.Entity<a_item_tran>().Table("a_item_tran").Identity(x => x.ItemTranId).Ignore(x => x.a_item_tran_detail).AfterAction((x, action) =>
                        {
                            if (x == DapperPlusActionKind.BulkInsert || x == DapperPlusActionKind.Insert)
                            {
                                action.a_item_tran_detail.ToList().ForEach(s => s.ItemTranId = action.ItemTranId);
                            }
                        });
                        context.Entity<a_warehouse_summary_log>().Table("a_warehouse_summary_log").Identity(x => x.WarehouseSummaryLogId);
                        // Same parent/child pattern as item transactions: merged summaries pass
                        // their generated id to their log rows before those rows are merged.
                        context.Entity<a_warehouse_summary>().Table("a_warehouse_summary").Identity(x => x.WarehouseSummaryId).Ignore(x => x.a_warehouse_summary_log).AfterAction((x, action) =>
                        {
                            if (x == DapperPlusActionKind.BulkInsert || x == DapperPlusActionKind.Insert)
                            {
                                action.a_warehouse_summary_log.ToList().ForEach(s => s.WarehouseSummaryId = action.WarehouseSummaryId);
                            }
                        });
                        context.Entity<a_zone_summary_log>().Table("a_zone_summary_log").Identity(x => x.ZoneSummaryLogId);
                        context.Entity<a_zone_summary>().Table("a_zone_summary").Identity(x => x.ZoneSummaryId).Ignore(x => x.a_zone_summary_log).AfterAction((x, action) =>
                        {
                            if (x == DapperPlusActionKind.BulkInsert || x == DapperPlusActionKind.Insert)
                            {
                                action.a_zone_summary_log.ToList().ForEach(s => s.ZoneSummaryId = action.ZoneSummaryId);
                            }
                        });
                        context.Entity<a_bin_summary_log>().Table("a_bin_summary_log").Identity(x => x.BinSummaryLogId);
                        context.Entity<a_bin_summary>().Table("a_bin_summary").Identity(x => x.BinSummaryId).Ignore(x => x.a_bin_summary_log).AfterAction((x, action) =>
                        {
                            if (x == DapperPlusActionKind.BulkInsert || x == DapperPlusActionKind.Insert)
                            {
                                action.a_bin_summary_log.ToList().ForEach(s => s.BinSummaryId = action.BinSummaryId);
                            }
                        });


                        try
                        {
                            // Without an ORDER BY, any open, active order whose reference starts
                            // with TEST may be returned.
                            string strReceiving = @"SELECT * FROM a_receiving WHERE ReceivingRefNo LIKE 'TEST%' AND IsActive AND NOT IsClosed AND NOT IsCancelled LIMIT 1";


                            // Returns null when no such order exists, which sends control to the
                            // else branch.
                            var selectedRcv = await connection.QueryFirstOrDefaultAsync<a_receiving>(strReceiving).ConfigureAwait(false);

                            if (selectedRcv != null)
                            {
                                // Rows are grouped per item and UOM: PendingQty is the total open
                                // quantity over the group, and MAX picks the highest detail id to
                                // own the new serials. RAND ordering with the limit selects a
                                // random subset of lines on each run.
                                string strDetail = $@"
                                                                SELECT
                                                                    MAX(rdtl.ReceivingDetailId) AS DetailId,
                                                                    rdtl.ItemMasterId AS ItemMasterId,
                                                                    rdtl.ItemUomId AS ItemUomId,
                                                                    SUM(rdtl.Qty - rdtl.ReceivedQty) AS PendingQty
                                                                FROM a_receiving rcv
                                                                INNER JOIN a_receiving_detail rdtl
                                                                    ON rcv.ReceivingId = rdtl.ReceivingId
                                                                WHERE rcv.ReceivingId = @ReceivingId
                                                                    AND rdtl.IsActive AND rdtl.Qty > 0 AND (rdtl.Qty - rdtl.ReceivedQty) > 0
                                                                GROUP BY ItemMasterId, ItemUomId ORDER BY RAND() LIMIT @OrderLineNumLimit
                                ";

                                var rcvDetailRows = await connection.QueryAsync<JsonSKU>(strDetail, new { ReceivingId = selectedRcv.ReceivingId, OrderLineNumLimit = orderLineNumLimit }).ConfigureAwait(false);
                                // Materialised so the list can be iterated here and read again for
                                // the detail id list after the inserts.
                                var rcvDetails = rcvDetailRows.ToList();


                                List<a_receiving_serial> rcvSerialList = new List<a_receiving_serial>();
                               
                                foreach (var detail in rcvDetails)
                                {
                                    // Caps serials per line at the pending quantity. Example:
                                    // PendingQty 3 with serialCountPerLine 5 gives 3, and
                                    // PendingQty 12 gives 5. The cast truncates any fraction, so
                                    // 2.5 becomes 2.
                                    int serialCountLimit = detail.PendingQty > serialCountPerLine ? serialCountPerLine : (int)detail.PendingQty;


                                    // Only serials of the same item and UOM in none of the
                                    // received, picked, issued, in-transit or sold states qualify.
                                    // The query has no ordering, so which free serials come back
                                    // is up to the database.
                                    string strSerial = $@"
                                                                SELECT
                                                                    ItemSerialId
                                                                FROM a_item_serial
                                                                WHERE ItemMasterId = @ItemMasterId AND ItemUomId = @ItemUomId
                                                                    AND IsActive AND NOT IsReceived AND NOT IsPicked AND NOT IsIssued
                                                                    AND NOT IsTransferTransit AND NOT IsSold
                                                                LIMIT @SerialCountLimit
                                    ";

                                    var serialList = await connection.QueryAsync<ulong>(strSerial, new { ItemMasterId = detail.ItemMasterId, ItemUomId = detail.ItemUomId, SerialCountLimit = serialCountLimit }).ConfigureAwait(false);

                                    foreach (var ser in serialList)
                                    {
                                        // Each serial counts as one unit, and it is marked
                                        // received at the moment it is created.
                                        var rcvsrl = new a_receiving_serial
                                        {
                                            ItemSerialId = (long)ser,
                                            ReceivingDetailId = (long)detail.DetailId,
                                            Qty = 1,
                                            IsActive = true,
                                            IsReceived = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            ReceivedBy = userId,
                                            ReceivedDate = DateTime.Now,
                                        };
                                        rcvSerialList.Add(rcvsrl);
                                    }
                                }

                                // After the bulk insert, the generated ReceivingSerialId values
                                // are written back into the list items through the identity
                                // mapping above.
                                context.BulkInsert(rcvSerialList);

                                if (rcvSerialList.Any())
                                {
                                    // Sets ReceivedQty to the total of all active, received serial
                                    // rows of each chosen detail, not just the new ones. Example:
                                    // a detail that already had 2 serials and gets 5 new ones ends
                                    // with ReceivedQty 7. The outer WHERE limits the update to
                                    // details of this order.
                                    var strUpdateRcvDetail = @"
                                                                    UPDATE
                                                                        a_receiving_detail AS rdtl
                                                                    INNER JOIN 
                                                                    (
                                                                        SELECT 
                                                                            rdtl.ReceivingDetailId, 
                                                                            sum(rserial.Qty) AS ReceivedQty 
                                                                        FROM a_receiving_detail rdtl
                                                                        INNER JOIN a_receiving_serial rserial
                                                                            ON rdtl.ReceivingDetailId = rserial.ReceivingDetailId
                                                                        WHERE rserial.ReceivingDetailId IN @ReceivingDetailId
                                                                            AND rserial.IsActive AND rserial.IsReceived
                                                                        GROUP BY rdtl.ReceivingDetailId
                                                                    ) AS rsummary
                                                                        ON rdtl.ReceivingDetailId = rsummary.ReceivingDetailId
                                                                    SET rdtl.ReceivedQty = rsummary.ReceivedQty, rdtl.UpdatedBy = @UserId, rdtl.UpdatedDate = @UpdatedDate
                                                                    WHERE rdtl.ReceivingId = @ReceivingId
                                    ";

                                    var rcvDetailIdList = rcvDetails.Select(x => x.DetailId).ToList();
                                    // Dapper expands the list parameter into the IN clause.
                                    await connection.ExecuteAsync(strUpdateRcvDetail, new { ReceivingDetailId = rcvDetailIdList, UserId = userId, UpdatedDate = DateTime.Now, ReceivingId = selectedRcv.ReceivingId }).ConfigureAwait(false);

                                    //update bin to staging
                                    string strBin = @"
                                                                SELECT 
	                                                                bin.BinId,
                                                                    zone.ZoneId,
                                                                    zone.WarehouseId
                                                                FROM a_bin bin
                                                                INNER JOIN a_zone zone
	                                                                ON bin.ZoneId = zone.ZoneId
                                                                WHERE zone.WarehouseId = @WarehouseId AND bin.IsReceivingStaging
                                    ";

                                    // Takes the first staging bin found in any zone of the order's
                                    // warehouse.
                                    var receivingStagingBin = await connection.QueryFirstOrDefaultAsync<BinDetailSimple>(strBin, new { WarehouseId = selectedRcv.WarehouseId }).ConfigureAwait(false);

                                    // Returning here skips Commit, so the serial rows and quantity
                                    // updates above are discarded when the transaction is
                                    // disposed.
                                    if (receivingStagingBin == null || receivingStagingBin.BinId <= 0)
                                    {
                                        resp.Success = false;
                                        resp.Message = "No receiving staging bin setup for this location";
                                        return resp;
                                    }

                                    // The ReservedFlag2 guard skips serials that already carry
                                    // that flag. The same UpdatedDate value is written to both
                                    // date columns.
                                    var strUpdateBin = "UPDATE a_item_serial SET BinId = @BinId, IsReceived = true, ReservedFlag2 = true, ReceivedDate = @UpdatedDate, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @SerialId AND IsActive AND (ReservedFlag2 IS NULL OR NOT ReservedFlag2)";

                                    // The serial ids come from the in-memory list, so only serials
                                    // attached in this run are moved.
                                    await connection.ExecuteAsync(strUpdateBin, new { BinId = receivingStagingBin.BinId, UpdatedDate = DateTime.Now, SerialId = rcvSerialList.Select(x => x.ItemSerialId) }).ConfigureAwait(false);


                                    // Builds one stock movement per serial. MAX picks the newest
                                    // receiving row when a serial was received before, and
                                    // OriginBin is the staging bin just set. Receiving is passed
                                    // through as the transaction type unchanged.
                                    string strSerial2 = $@"
                                                                    SELECT
	                                                                    iserial.ItemSerialId AS ItemSerialId,
	                                                                    MAX(rserial.ReceivingSerialId) AS TransactionId,
	                                                                    iserial.Qty AS Qty,
	                                                                    iserial.ItemMasterId AS ItemMasterId,
	                                                                    iserial.ItemUomId AS ItemUomId,
	                                                                    @Warehouse AS WarehouseId,
	                                                                    @Type AS TransactionType,
                                                                        iserial.BinId AS OriginBin
                                                                    FROM a_receiving_serial rserial
                                                                    INNER JOIN a_item_serial iserial
	                                                                    ON rserial.ItemSerialId = iserial.ItemSerialId
                                                                    WHERE iserial.ItemSerialId IN @SerialId AND rserial.IsActive AND iserial.IsActive
                                                                    GROUP BY iserial.ItemSerialId
                                    ";

                                    // The transaction type is passed as the enum's integer value
                                    // so it can be bound as a plain SQL parameter.
                                    var listRcv = await connection.QueryAsync<TransactionModel>(strSerial2, new { Warehouse = selectedRcv.WarehouseId, Type = (int)JsonDataClass.TransactionType.Receiving, SerialId = rcvSerialList.Select(x => x.ItemSerialId) }).ConfigureAwait(false);
                                    // A 17-digit timestamp string down to milliseconds is passed
                                    // to the helper together with the movement rows.
                                    var itemTranList = InventoryHelper.GetItemTran(DateTime.Now.ToString("yyyyMMddHHmmssfff"), listRcv, true, userId);

                                    if (itemTranList.Any())
                                    {
                                        // Item transaction headers are inserted first; the
                                        // AfterAction above then fills in ItemTranId on their
                                        // details before those details are inserted.
                                        context.BulkInsert(itemTranList).AlsoBulkInsert(tran => tran.a_item_tran_detail);
                                    }

                                    List<SummaryModelSimple> listSummaries = new List<SummaryModelSimple>();
                                    // Builds one summary key per distinct item/UOM pair among the
                                    // moved serials, all pointing at the staging bin. Example:
                                    // serials of two items, one of them in two UOMs, give three
                                    // keys.
                                    listSummaries.AddRange(listRcv.GroupBy(x => new { x.ItemMasterId, x.ItemUomId }).Select(y => new SummaryModelSimple { BinDetail = receivingStagingBin, ItemMasterId = (int)y.Key.ItemMasterId, ItemUomId = (int)y.Key.ItemUomId }).ToList());

                                    InventorySummary inventorySumary = new InventorySummary();
                                    // Levels are written in bin, zone, warehouse order. Each
                                    // helper receives the same connection after the previous level
                                    // was merged, so within this transaction it can read what was
                                    // merged before.
                                    inventorySumary.BinSummaryList = await InventoryHelper.GetBinSummarySerialCount(listSummaries, connection).ConfigureAwait(false);

                                    if (inventorySumary.BinSummaryList.Any())
                                    {
                                        // BulkMerge inserts new summary rows or updates existing
                                        // ones, and newly inserted parents pass their id to their
                                        // log rows.
                                        context.BulkMerge(inventorySumary.BinSummaryList).AlsoBulkMerge(summary => summary.a_bin_summary_log);
                                    }

                                    // Runs after the bin merge above, so zone totals are computed
                                    // with the staging bin changes already in place.
                                    inventorySumary.ZoneSummaryList = await InventoryHelper.GetZoneSumaryFromBinSummary(listSummaries, connection).ConfigureAwait(false);

                                    if (inventorySumary.ZoneSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.ZoneSummaryList).AlsoBulkMerge(summary => summary.a_zone_summary_log);
                                    }

                                    // Runs after the zone merge above, in the same way.
                                    inventorySumary.WarehouseSummaryList = await InventoryHelper.GetWarehouseSummaryFromZoneSummary(listSummaries, connection).ConfigureAwait(false);

                                    if (inventorySumary.WarehouseSummaryList.Any())
                                    {
                                        context.BulkMerge(inventorySumary.WarehouseSummaryList).AlsoBulkMerge(summary => summary.a_warehouse_summary_log);
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                // The order is not found, so nothing is written and only this
                                // message is returned.
                                resp.Message = "No receiving order with prefix 'TEST'";
                            }

                            // Overrides any earlier value, so the result depends only on whether
                            // an order was found.
                            resp.Success = selectedRcv != null;
                            // Commit runs on the no-order path too; in that case no writes have
                            // been made.
                            transaction.Commit();
                            return resp;
                        }
                        catch (Exception ex)
                        {
                            // Rollback undoes every insert, update and merge of this run before
                            // the exception is rethrown unchanged.
                            transaction.Rollback();
                            throw;
                        }
                    }
                }

            }
        }

        /// <summary>
        /// Creates one ASN receiving order with a TEST prefix whose detail lines cover every item
        /// master that has a base UOM. These are the orders that ReceivingTranLoadTestingV3 looks
        /// for.
        /// </summary>
        public static async Task<JsonResponse> CreateTestMasterRcvOrderDorvanix(int userId)
        {
            JsonResponse resp = new JsonResponse();

            // Allows up to five minutes at ReadCommitted. Async flow must be enabled so the
            // ambient transaction survives the awaits below.
            var option = new System.Transactions.TransactionOptions { Timeout = new TimeSpan(0, 0, 5, 0), IsolationLevel = System.Transactions.IsolationLevel.ReadCommitted };
            using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, option, TransactionScopeAsyncFlowOption.Enabled))
            {
                // Uses the connection of the entity context, which joins the ambient scope when it
                // is opened.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    using (var context = new DapperPlusContext(connection))
                    {
                        context.Entity<a_receiving_detail>().Table("a_receiving_detail").Identity(x => x.ReceivingDetailId);
                        // Ignore keeps the detail collection out of the column mapping, and
                        // AfterAction stamps the generated ReceivingId on each detail, so the
                        // chained detail insert has its foreign key.
                        context.Entity<a_receiving>().Table("a_receiving").Identity(x => x.ReceivingId).Ignore(x => x.a_receiving_detail).AfterAction((x, action) =>
                        {
                            if (x == DapperPlusActionKind.BulkInsert || x == DapperPlusActionKind.Insert)
                            {
                                action.a_receiving_detail.ToList().ForEach(s => s.ReceivingId = action.ReceivingId);
                            }
                        });

                        List<a_receiving> rcvList = new List<a_receiving>();

                        // Grouping by ItemMasterId alone gives one row per item master, so each
                        // item gets at most one detail line.
                        string strUom = "SELECT ItemMasterId, ItemUomId FROM a_item_uom WHERE IsBase AND IsActive GROUP BY ItemMasterId";
                        var listUom = await connection.QueryAsync<a_item_uom>(strUom).ConfigureAwait(false);

                        // The Unix-seconds suffix makes each reference start with TEST, which the
                        // LIKE 'TEST%' search in the load test matches.
                        var now = new DateTimeOffset(DateTime.Now);

                        // Company and warehouse are fixed values here, so every order created this
                        // way belongs to the same warehouse.
                        var rcv = new a_receiving
                        {
                            CompanyId = 1,
                            WarehouseId = 1736,
                            DocType = "ASN",
                            ReceivingRefNo = $"TEST{now.ToUnixTimeSeconds()}",
                            IsActive = true,
                            CreatedDate = DateTime.Now,
                            CreatedBy = userId,
                        };

                        foreach (var item in listUom)
                        {
                            // Each line asks for 10000 units, which leaves a large pending
                            // quantity for repeated load runs.
                            var rcvDetail = new a_receiving_detail
                            {
                                ItemMasterId = item.ItemMasterId,
                                ItemUomId = item.ItemUomId,
                                Qty = 10000,
                                IsActive = true,
                                CreatedDate = DateTime.Now,
                                CreatedBy = userId,
                            };

                            rcv.a_receiving_detail.Add(rcvDetail);
                        }

                        rcvList.Add(rcv);

                        // The list always holds the one order added just above, so this branch
                        // runs even when no item has a base UOM, inserting a header with no
                        // details.
                        if(rcvList.Any())
                        {
                            // The header is inserted first, then the details, which by then carry
                            // the generated ReceivingId.
                            await context.BulkActionAsync(action =>
                            {
                                action.BulkInsert(rcvList).AlsoBulkInsert(receiving => receiving.a_receiving_detail);
                            }).ConfigureAwait(false);
                        }

                    }

                }

                // Complete marks the scope to commit on dispose. If an exception skips this call,
                // disposing the scope rolls the inserts back.
                scope.Complete();
                resp.Success = true;
            }

            return resp;
        }
    }
}
