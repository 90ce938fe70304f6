/*
 * Records receiving and putaway for a batch of item serial IDs against the receiving tables. Each
 * method opens its own connection and transaction, flags the serial rows, recomputes per-line
 * quantities from the flagged serials, and then flags whole receiving orders whose active lines
 * are fully covered. After commit, each method hands per-serial transaction rows and per-item
 * summary keys to InventoryHelper. Receiving uses only the staging bin, while putaway uses both
 * the staging bin and the target bin. The receiving method's flags feed the putaway method,
 * because putaway quantities count only serials already marked received.
 */
using System;
using System.Linq;
using System.Web;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.HHT;
using Cyrivel.Core.V2.Models;

using System.Data.Common;
using Cyrivel.Core.V2.Helpers;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class Receiving
    {
        /// <summary>
        /// Marks the given serials received, rolls the change up to their receiving lines and
        /// orders, and returns a response whose Success is set to true only once the commit has
        /// been reached.
        /// </summary>
        public static async Task<JsonResponse> UpdateGenerateReceivingDetailsHHT(int compId, int warehouseId, int userId, string userName, string ipAddress, List<ulong> serials)
        {
            // Carries the caller's company, IP and user name, so both the background log entry and
            // the error log below are tagged with them.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateGenerateReceivingDetailsHHT",
                CompId = compId
            };

            JsonResponse resp = new JsonResponse();

            // Every statement below runs on this one connection, which is opened here and disposed
            // when the block ends.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                await connection.OpenAsync();
                DbTransaction transaction = connection.BeginTransaction();
                try
                {
                    // Only active serials are flagged, and the timestamp comes from the database
                    // clock via now(), not from the application server.
                    string query_1 = "UPDATE a_item_serial SET IsReceived = true, ReceivedBy = @UserId, ReceivedDate = now() WHERE ItemSerialId IN @Serial AND IsActive";
                    await connection.ExecuteAsync(query_1, new { UserId = userId, Serial = serials }).ConfigureAwait(false);

                    // Mirrors the flag onto the receiving serial rows, which are what the line and
                    // order roll-ups below read.
                    string query_2 = "UPDATE a_receiving_serial SET IsReceived = true, ReceivedBy = @UserId, ReceivedDate = now() WHERE ItemSerialId IN @Serial AND IsActive";
                    await connection.ExecuteAsync(query_2, new { UserId = userId, Serial = serials }).ConfigureAwait(false);

                    var builder_3 = new System.Text.StringBuilder();
                    builder_3.Append("UPDATE a_receiving_detail AS a ");
                    // The subquery sums Qty over all active, received serials on the lines touched
                    // by this call. The result then becomes the line's ReceivedQty.
                    builder_3.Append("INNER JOIN (SELECT a.ReceivingDetailId, sum(b.Qty) AS ReceivedQty FROM a_receiving_detail a ");
                    builder_3.Append("INNER JOIN a_receiving_serial b ON a.ReceivingDetailId = b.ReceivingDetailId ");
                    // Lines are picked by any serial row matching the batch, active or not. A line
                    // whose serials are all inactive or unreceived yields no group row, so the
                    // inner join skips it and its ReceivedQty keeps its old value. Example:
                    // received serial rows of Qty 5 and 3 plus an inactive one of Qty 2 give
                    // ReceivedQty 8.
                    builder_3.Append("WHERE a.ReceivingDetailId IN (SELECT ReceivingDetailId FROM a_receiving_serial WHERE ItemSerialId IN @Serial) ");
                    builder_3.Append("AND b.IsActive AND b.IsReceived ");
                    builder_3.Append("GROUP BY a.ReceivingDetailId) AS b ");
                    builder_3.Append("ON a.ReceivingDetailId = b.ReceivingDetailId ");
                    builder_3.Append("SET a.ReceivedQty = b.ReceivedQty");
                    await connection.ExecuteAsync(builder_3.ToString(), new { Serial = serials }).ConfigureAwait(false);

                    var builder_4 = new System.Text.StringBuilder();
                    // Collects each receiving order holding at least one of these serials as
                    // active and received. GROUP BY returns each ID once, and these IDs limit the
                    // order update below.
                    builder_4.Append("SELECT a.ReceivingId FROM a_receiving a ");
                    builder_4.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                    builder_4.Append("INNER JOIN a_receiving_serial c ON b.ReceivingDetailId = c.ReceivingDetailId ");
                    builder_4.Append("WHERE c.ItemSerialId IN @Serial ");
                    builder_4.Append("AND c.IsActive AND c.IsReceived ");
                    builder_4.Append("GROUP BY a.ReceivingId ");
                    var orderIds = await connection.QueryAsync<int>(builder_4.ToString(), new { Serial = serials }).ConfigureAwait(false);

                    var builder_5 = new System.Text.StringBuilder();
                    builder_5.Append("UPDATE a_receiving AS a ");
                    builder_5.Append("INNER JOIN (SELECT a.ReceivingId, sum(b.Qty) AS RegisteredQty, sum(b.ReceivedQty) AS ReceivedQty FROM a_receiving a ");
                    builder_5.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                    builder_5.Append("WHERE a.ReceivingId IN @OrderId ");
                    builder_5.Append("AND b.IsActive ");
                    builder_5.Append("GROUP BY a.ReceivingId) AS b ");
                    builder_5.Append("ON a.ReceivingId = b.ReceivingId ");
                    // Only true is ever written here, so an order already flagged stays flagged.
                    // An order that is complete and touched again gets its ReceivedBy and
                    // ReceivedDate overwritten.
                    builder_5.Append("SET a.IsReceived = true, a.ReceivedBy = @UserId, a.ReceivedDate = now() ");
                    // An order is flagged only when the received total over its active lines
                    // reaches the registered total. Example: line Qty 10 and 5 with ReceivedQty 10
                    // and 3 gives 13 < 15, which leaves it unflagged.
                    builder_5.Append("WHERE b.ReceivedQty >= b.RegisteredQty ");
                    await connection.ExecuteAsync(builder_5.ToString(), new { UserId = userId, OrderId = orderIds }).ConfigureAwait(false);

                    var builder_6 = new System.Text.StringBuilder();
                    // Builds one inventory transaction row per matching receiving serial row,
                    // using ReceivingSerialId as its TransactionId and stamping the warehouse and
                    // type as constants. There is no IsActive filter, so a serial on several
                    // receiving serial rows yields several rows.
                    builder_6.Append("SELECT b.ItemSerialId AS ItemSerialId, a.ReceivingSerialId AS TransactionId, b.Qty AS Qty, b.ItemMasterId AS ItemMasterId, @Warehouse AS WarehouseId, @Type AS TransactionType ");
                    builder_6.Append("FROM a_receiving_serial a ");
                    builder_6.Append("INNER JOIN a_item_serial b ");
                    builder_6.Append("ON a.ItemSerialId = b.ItemSerialId ");
                    builder_6.Append("WHERE b.ItemSerialId IN @Serial ");
                    var serialDetailList = await connection.QueryAsync<TransactionModel>(builder_6.ToString(), new { Warehouse = warehouseId, Type = (int)TransactionType.Receiving, Serial = serials }).ConfigureAwait(false);

                    // A 17-digit local-time stamp to the millisecond, shared by every row handed
                    // to UpdateSerialTransaction in this call.
                    var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    var receivingStagingBin = StandardHelper.GetStagingBinLocation(warehouseId, true, false, false);

                    // One summary key per distinct ItemMasterId, each tied to the staging bin just
                    // looked up. Only Bin and ItemMasterId are set here.
                    List<SummaryModel> summaries = serialDetailList.GroupBy(x => x.ItemMasterId).Select(y => new SummaryModel
                    {
                        Bin = receivingStagingBin,
                        ItemMasterId = y.Key
                    }).ToList();

                    var builder_7 = new System.Text.StringBuilder();
                    // Pairs each serial's text with its order reference number, giving one log
                    // line per row such as "Received Serial: S1 > Order: R1".
                    builder_7.Append("SELECT a.ReceivingRefNo AS OrderNo, d.Serial AS Serial FROM a_receiving a ");
                    builder_7.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                    builder_7.Append("INNER JOIN a_receiving_serial c ON b.ReceivingDetailId = c.ReceivingDetailId ");
                    builder_7.Append("INNER JOIN a_item_serial d ON c.ItemSerialId = d.ItemSerialId ");
                    builder_7.Append("WHERE d.ItemSerialId IN @Serial");
                    var serialOrderRows = await connection.QueryAsync<GenerateReceivingLoggingModel>(builder_7.ToString(), new { Serial = serials }).ConfigureAwait(false);
                    var logDescription = serialOrderRows.Select(x => "Received Serial: " + x.Serial + " > Order: " + x.OrderNo).AsList();

                    // Started without await, so logging runs alongside the rest of the method and
                    // its outcome is never observed here.
                    Task.Run(() => Logger.Log(TransactionType.Receiving.ToString(), logDescription));

                    // The helper calls after this point start only once the flags and quantities
                    // are committed, so nothing they do is part of this transaction.
                    transaction.Commit();
                    resp.Success = true;

                    // Awaited in sequence, so the serial transaction rows are written before the
                    // summaries are updated.
                    await Task.Run(() => InventoryHelper.UpdateSerialTransaction(TransactionId, serialDetailList, userId)).ConfigureAwait(false);
                    await Task.Run(() => InventoryHelper.UpdateSummary2(summaries, compId)).ConfigureAwait(false);
                }
                catch
                {
                    // Rollback is attempted, and the rethrow is then caught by the handler just
                    // below. Any exception from the try block therefore ends in a logged message
                    // and a normal return of resp. Success is true only if the failure came after
                    // it was set.
                    try
                    {
                        transaction.Rollback();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogAsync(compId, "UpdateGenerateReceivingDetailsHHT", "Rollback failed: " + ex.Message);
                    }
                }
            }

            return resp;
        }

        /// <summary>
        /// Moves the given serials into binId, marks them put away, and rolls the change up to
        /// receiving lines and orders, following the same sequence of steps as the receiving
        /// method.
        /// </summary>
        public static async Task<JsonResponse> UpdateReceivingPutawayDetailsHHT(int compId, int warehouseId, int binId, int userId, string userName, string ipAddress, List<ulong> serials)
        {
            var Logger = new LogHelper
            {
                Controller = "ReceivingPutaway",
                ClientIP = ipAddress,
                Username = userName,
                Action = "UpdateReceivingPutawayDetailsHHT",
                CompId = compId
            };

            JsonResponse resp = new JsonResponse();

            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                await connection.OpenAsync();
                DbTransaction transaction = connection.BeginTransaction();
                try
                {
                    // Relocates every active serial in the batch to the target bin, whether or not
                    // it was received.
                    string query_1 = "UPDATE a_item_serial SET BinId = @Bin WHERE ItemSerialId IN @Serial AND IsActive";
                    await connection.ExecuteAsync(query_1, new { Bin = binId, Serial = serials }).ConfigureAwait(false);

                    // Mirrors the putaway flag onto the receiving serial rows that the roll-ups
                    // below read.
                    string query_2 = "UPDATE a_receiving_serial SET IsPutaway = true, PutawayBy = @UserId, PutawayDate = now() WHERE ItemSerialId IN @Serial AND IsActive";
                    await connection.ExecuteAsync(query_2, new { UserId = userId, Serial = serials }).ConfigureAwait(false);

                    var builder_3 = new System.Text.StringBuilder();
                    builder_3.Append("UPDATE a_receiving_detail AS a ");
                    // The sum covers all active, received and put-away serials on the lines touched by this call.
                    // Serials that were never received add nothing to PutawayQty.
                    builder_3.Append("INNER JOIN (SELECT a.ReceivingDetailId, sum(b.Qty) as PutawayQty FROM a_receiving_detail a ");
                    builder_3.Append("INNER JOIN a_receiving_serial b ON a.ReceivingDetailId = b.ReceivingDetailId ");
                    // As in receiving, a line with no serial that is active, received and put away
                    // produces no group row and keeps its old PutawayQty. Example: qualifying rows
                    // of Qty 4 and 6 give PutawayQty 10.
                    builder_3.Append("WHERE a.ReceivingDetailId IN (SELECT ReceivingDetailId FROM a_receiving_serial WHERE ItemSerialId IN @Serial) ");
                    builder_3.Append("AND b.IsActive AND b.IsReceived AND b.IsPutaway ");
                    builder_3.Append("GROUP BY a.ReceivingDetailId) AS b ");
                    builder_3.Append("ON a.ReceivingDetailId = b.ReceivingDetailId ");
                    builder_3.Append("SET a.PutawayQty = b.PutawayQty");
                    await connection.ExecuteAsync(builder_3.ToString(), new { Serial = serials }).ConfigureAwait(false);

                    var builder_4 = new System.Text.StringBuilder();
                    builder_4.Append("SELECT a.ReceivingId FROM a_receiving a ");
                    builder_4.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                    builder_4.Append("INNER JOIN a_receiving_serial c ON b.ReceivingDetailId = c.ReceivingDetailId ");
                    builder_4.Append("WHERE c.ItemSerialId IN @Serial ");
                    // Only orders holding a serial that is active, received and put away are
                    // considered for the flag below.
                    builder_4.Append("AND c.IsActive AND c.IsReceived AND c.IsPutaway ");
                    builder_4.Append("GROUP BY a.ReceivingId ");
                    var orderIds = await connection.QueryAsync<int>(builder_4.ToString(), new { Serial = serials }).ConfigureAwait(false);

                    var builder_5 = new System.Text.StringBuilder();
                    builder_5.Append("UPDATE a_receiving AS a ");
                    builder_5.Append("INNER JOIN (SELECT a.ReceivingId, sum(b.Qty) AS RegisteredQty, sum(b.PutawayQty) AS PutawayQty FROM a_receiving a ");
                    builder_5.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                    builder_5.Append("WHERE a.ReceivingId IN @OrderId ");
                    builder_5.Append("AND b.IsActive ");
                    builder_5.Append("GROUP BY a.ReceivingId) AS b ");
                    builder_5.Append("ON a.ReceivingId = b.ReceivingId ");
                    builder_5.Append("SET a.IsPutaway = true, a.PutawayBy = @UserId, a.PutawayDate = now() ");
                    // An order is flagged once the put-away total over its active lines reaches
                    // the registered total. Example: Qty 8 and 2 with PutawayQty 8 and 2 gives 10
                    // >= 10.
                    builder_5.Append("WHERE b.PutawayQty >= b.RegisteredQty ");
                    await connection.ExecuteAsync(builder_5.ToString(), new { UserId = userId, OrderId = orderIds }).ConfigureAwait(false);

                    var builder_6 = new System.Text.StringBuilder();
                    builder_6.Append("SELECT b.ItemSerialId AS ItemSerialId, a.ReceivingSerialId AS TransactionId, b.Qty AS Qty, b.ItemMasterId AS ItemMasterId, @Warehouse AS WarehouseId, @Type AS TransactionType ");
                    builder_6.Append("FROM a_receiving_serial a ");
                    builder_6.Append("INNER JOIN a_item_serial b ");
                    builder_6.Append("ON a.ItemSerialId = b.ItemSerialId ");
                    builder_6.Append("WHERE b.ItemSerialId IN @Serial ");
                    // The transaction type here is Putaway, while the background log entry below
                    // uses ReceivingPutaway.
                    var serialDetailList = await connection.QueryAsync<TransactionModel>(builder_6.ToString(), new { Warehouse = warehouseId, Type = (int)TransactionType.Putaway, Serial = serials }).ConfigureAwait(false);

                    var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    var receivingStagingBin = StandardHelper.GetStagingBinLocation(warehouseId, true, false, false);

                    // Keys for the staging bin, one per item, paired with the target-bin keys
                    // built next.
                    List<SummaryModel> summariesFrom = serialDetailList.GroupBy(x => x.ItemMasterId).Select(y => new SummaryModel
                    {
                        Bin = receivingStagingBin,
                        ItemMasterId = y.Key
                    }).ToList();

                    var binLocation = StandardHelper.GetBinLocationById(binId);

                    // Keys for the target bin, one per item. FirstOrDefault of a group always
                    // gives the same ItemMasterId as its key. Both lists go to UpdateSummary2
                    // below, staging bin first.
                    List<SummaryModel> summariesTo = serialDetailList.GroupBy(x => x.ItemMasterId).Select(y => new SummaryModel
                    {
                        Bin = binLocation,
                        ItemMasterId = y.FirstOrDefault().ItemMasterId
                    }).ToList();

                    var builder_7 = new System.Text.StringBuilder();
                    builder_7.Append("SELECT a.ReceivingRefNo AS OrderNo, d.Serial AS Serial FROM a_receiving a ");
                    builder_7.Append("INNER JOIN a_receiving_detail b ON a.ReceivingId = b.ReceivingId ");
                    builder_7.Append("INNER JOIN a_receiving_serial c ON b.ReceivingDetailId = c.ReceivingDetailId ");
                    builder_7.Append("INNER JOIN a_item_serial d ON c.ItemSerialId = d.ItemSerialId ");
                    builder_7.Append("WHERE d.ItemSerialId IN @Serial");
                    var serialOrderRows = await connection.QueryAsync<GenerateReceivingLoggingModel>(builder_7.ToString(), new { Serial = serials }).ConfigureAwait(false);
                    // Left as a lazy projection over the already fetched rows, so it is enumerated
                    // only when the background log call reads it.
                    var logDescription = serialOrderRows.Select(x => "Receiving Putaway Serial: " + x.Serial + " > Order: " + x.OrderNo);

                    Task.Run(() => Logger.Log(TransactionType.ReceivingPutaway.ToString(), logDescription));

                    transaction.Commit();
                    resp.Success = true;

                    await Task.Run(() => InventoryHelper.UpdateSerialTransaction(TransactionId, serialDetailList, userId)).ConfigureAwait(false);
                    await Task.Run(() => InventoryHelper.UpdateSummary2(summariesFrom, compId)).ConfigureAwait(false);
                    await Task.Run(() => InventoryHelper.UpdateSummary2(summariesTo, compId)).ConfigureAwait(false);
                }
                catch
                {
                    // The same handling as in the receiving method applies: the rethrow lands in
                    // the catch below, so the exception is logged and resp is returned.
                    try
                    {
                        transaction.Rollback();
                        throw;
                    }
                    catch (Exception ex)
                    {
                        await Logger.LogAsync(compId, "UpdateReceivingPutawayDetailsHHT", "Rollback failed: " + ex.Message);
                    }
                }
            }

            return resp;
        }
    }
}
