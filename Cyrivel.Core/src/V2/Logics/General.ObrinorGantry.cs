/*
 * Serves a gantry RFID reader and a replenishment reminder. It lists active users with their tags,
 * filters incoming EPCs down to received serials with expiry details, and records gantry outcomes
 * against item serials: flagging invalid passes, issuing serials to a user, or filing expired
 * serials under a new disposal. Each method builds its own connection. The three posting methods
 * open it, begin a transaction, queue a log entry on the thread pool, then commit; on any
 * exception they try a rollback and rethrow. Issuance also starts two inventory updates once the
 * commit is done.
 */
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Obrinor;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using ModelEmailTask = Cyrivel.Core.Helpers.ModelEmailTask;

namespace Cyrivel.Core.V2.Logics
{
    /// <summary>
    /// Backend operations for the gantry reader. Each method opens its own connection from a new
    /// CyrivelDataEntities context and disposes it when done.
    /// </summary>
    public static partial class General
    {
        /// <summary>
        /// Returns every user whose IsActive column is true, with Success set to true; an empty
        /// table gives an empty list rather than a failure.
        /// </summary>
        public static async Task<JsonUserListResponse> GetUserListObrinor()
        {
            JsonUserListResponse resp = new JsonUserListResponse();
            // Dapper opens a closed connection for the single query and closes it afterwards, so
            // no explicit OpenAsync is needed here, unlike the transactional methods below.
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The aliases EPC and UserName make the columns line up with the JsonUser property
                // names that Dapper maps to.
                string sqlCheckDuplicate = "SELECT UserId, EpcTag AS EPC, Username AS UserName FROM a_user WHERE IsActive";
                IEnumerable<JsonUser> records = await connection.QueryAsync<JsonUser>(sqlCheckDuplicate).ConfigureAwait(false);
                resp.UserList = records.AsList();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Takes the reader's newly seen EPCs and the ones it already handled, and returns only the
        /// received serials that are new. For example, with New = [A, B, C] and Scanned = [B], it
        /// returns the received serials among A and C.
        /// </summary>
        public static async Task<JsonSerialListResponse> CheckValidEpcListObrinor(JsonObrinorValidEpcListBody requestBody)
        {
            JsonSerialListResponse resp = new JsonSerialListResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                StringBuilder sqlCheckDuplicate = new StringBuilder();
                // ExpiryDate and IsExpired both come from ReservedDatetime2 and are computed by
                // the database clock, not the application clock. The date is formatted
                // day-month-year, so a timestamp at the end of a month comes back as "31-01-…",
                // and IsExpired is 1 once now() has passed that timestamp.
                sqlCheckDuplicate.Append("SELECT a.ItemSerialId as ItemSerialId, a.EncodedEPC as EPC, a.Serial as Serial, b.Code as ItemMasterCode, DATE_FORMAT(a.ReservedDatetime2, '%d-%m-%Y') AS ExpiryDate, (now() > a.ReservedDatetime2) AS IsExpired ");
                sqlCheckDuplicate.Append("FROM a_item_serial a ");
                sqlCheckDuplicate.Append("INNER JOIN a_item_master b ");
                sqlCheckDuplicate.Append("ON a.ItemMasterId = b.ItemMasterId ");
                // Dapper expands each list parameter in an IN clause into one parameter per
                // element, so NewEpcList and ScannedEpcList can be of any length.
                sqlCheckDuplicate.Append("WHERE a.EncodedEPC IN @New ");
                sqlCheckDuplicate.Append("AND a.EncodedEPC NOT IN @Scanned ");
                sqlCheckDuplicate.Append("AND a.IsReceived");
                // The anonymous object's property names New and Scanned must match the @New and
                // @Scanned placeholders in the SQL.
                IEnumerable<JsonItemSerial> records = await connection.QueryAsync<JsonItemSerial>(sqlCheckDuplicate.ToString(), new { New = requestBody.NewEpcList, Scanned = requestBody.ScannedEpcList }).ConfigureAwait(false);
                resp.SerialList = records.AsList();
                resp.Success = true;
            }
            return resp;
        }

        /// <summary>
        /// Returns Success false with a message when there is no valid receiver or nothing to
        /// reorder. Otherwise Success is whatever EmailHelper.SendEmail reports, and compId is
        /// passed only to that call.
        /// </summary>
        public static async Task<JsonResponse> WeeklyReplenishmentEmail(int compId)
        {
            JsonResponse resp = new JsonResponse();
            var newEmail = new ModelEmailTask
            {
                Subject = "[RFID ITTS] Weekly Replenishment Reminder",
                Operation = "Replenishment",
            };
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // TRIM is applied in the SELECT so that addresses with stray spaces still compare
                // equal in the duplicate check below.
                StringBuilder sqlGetEmail = new StringBuilder("SELECT TRIM(b.Email) FROM a_user_notification a ");
                sqlGetEmail.Append("INNER JOIN a_user b ON a.UserId = b.UserId ");
                sqlGetEmail.Append("INNER JOIN a_notification c ON a.NotificationId = c.NotificationId ");
                // Only active users who are subscribed to a notification named REPLENISHMENT, in
                // any letter case, are picked, and blank or "-" addresses are excluded before any
                // validation.
                sqlGetEmail.Append("WHERE b.IsActive AND b.Email IS NOT NULL AND b.Email != ' ' AND TRIM(b.Email) != '-' AND UPPER(c.Name) = 'REPLENISHMENT'");
                var emailList = await connection.QueryAsync<string>(sqlGetEmail.ToString()).ConfigureAwait(false);
                var validEmailList = new List<string>();
                foreach (var email in emailList)
                {
                    // An address is kept only if EmailHelper accepts it and it is not already in
                    // the list. Contains is an exact, case-sensitive match, so two addresses that
                    // differ only in case are both kept.
                    if (EmailHelper.IsValid(email) && !validEmailList.Contains(email))
                    {
                        validEmailList.Add(email);
                    }
                }
                if (validEmailList.Any())
                {
                    // Two or more valid addresses go into ReceiverList. A single address goes into
                    // Receiver instead, so exactly one of the two is filled.
                    if (validEmailList.Count > 1)
                    {
                        newEmail.ReceiverList = validEmailList;
                    }
                    else
                    {
                        newEmail.Receiver = validEmailList.FirstOrDefault();
                    }
                }
                else
                {
                    // This returns before the item count is queried, so no email is built or sent
                    // without a receiver.
                    resp.Success = false;
                    resp.Message = "No valid receiver's email setup in the system";
                    return resp;
                }

                StringBuilder sqlGetReorderItem = new StringBuilder("SELECT count(a.ItemMasterId) FROM a_item_master a ");
                sqlGetReorderItem.Append("LEFT JOIN a_item_master_summary b ON a.ItemMasterId = b.ItemMasterId ");
                // The LEFT JOIN and the IS NULL test count an item that has no summary row as
                // below its minimum. For example, with MinStockLevel 5, a Count of 3 is counted, a
                // missing row is counted, and a Count of 5 is not; items with MinStockLevel 0 are
                // never counted.
                sqlGetReorderItem.Append("WHERE a.IsActive AND a.MinStockLevel > 0 AND (b.Count < a.MinStockLevel OR b.Count IS NULL)");
                int reorderItemCount = await connection.ExecuteScalarAsync<int>(sqlGetReorderItem.ToString());
                if (reorderItemCount > 0)
                {
                    StringBuilder body = new StringBuilder("<p>Hi,</p>");
                    body.Append($"<p>There are <b style='color:red;'>{reorderItemCount} material(s)</b> that need to be replenish.</p>");
                    body.Append("<p>For more details, visit: <a href='https://inventory.example'>RALRELIA Inventory Track & Trace System (ITTS)</a></p>");
                    body.Append("<br><br>");
                    body.Append("<p>Regards,<br> RALRELIA IITS</p>");
                    newEmail.Body = body.ToString();

                    // The body only reports how many items need stock, not which ones.
                    resp.Success = await EmailHelper.SendEmail(newEmail, compId);
                }
                else
                {
                    // Nothing is sent when the count is zero, even though receivers were found.
                    resp.Success = false;
                    resp.Message = "Nothing to replenish";
                    return resp;
                }
            }
            return resp;
        }

        /// <summary>
        /// Flags each given serial as an invalid gantry pass. No user is known here, so the logger
        /// carries "-" and company 0.
        /// </summary>
        public static async Task<JsonResponse> PostInvalidTransactionObrinor(string ipAddress, List<int> itemSerialList)
        {
            var Logger = new LogHelper
            {
                Controller = "Obrinor",
                ClientIP = ipAddress,
                Username = "-",
                Action = "PostInvalidTransaction",
                CompId = 0
            };
            JsonResponse resp = new JsonResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                // The connection is opened explicitly because BeginTransaction needs an open
                // connection, and every later command must run on that same open connection.
                await connection.OpenAsync();
                var transaction = connection.BeginTransaction();
                try
                {
                    // ReservedFlag3 and ReservedDatetime3 record the invalid pass, with the time
                    // taken from the database clock.
                    string sqlUpdate = "UPDATE a_item_serial SET ReservedFlag3 = true, ReservedDatetime3 = now() WHERE ItemSerialId IN @Serial";
                    await connection.ExecuteAsync(sqlUpdate, new { Serial = itemSerialList }).ConfigureAwait(false);

                    string getSerial = "SELECT Serial FROM a_item_serial WHERE ItemSerialId IN @Serial";
                    var serialList = await connection.QueryAsync<string>(getSerial, new { Serial = itemSerialList }).ConfigureAwait(false);

                    // Select is lazy, so the text for each serial is built when Logger.Log
                    // enumerates it on the worker thread.
                    var logDescription = serialList.Select(x => "Invalid Transaction: " + x);

                    // The log is queued before Commit and is not awaited, so it can be written
                    // even if the commit later fails.
                    _ = Task.Run(() => Logger.Log("Gantry Invalid Transaction", logDescription));

                    transaction.Commit();
                    resp.Success = true;
                }
                catch (Exception ex)
                {
                    // A failed rollback is only logged, so that the original exception still
                    // reaches the caller through the bare throw.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception exrb)
                    {
                        await Logger.LogAsync(0, "PostInvalidTransactionObrinor", "Rollback failed: " + exrb.Message);
                    }
                    throw;
                }
            }
            // After an exception the rollback is attempted and the exception is rethrown to the caller.
            return resp;
        }

        /// <summary>
        /// Issues the given serials to userId. It marks them picked and issued, tags them with the
        /// warehouse of the first bin found, and after commit hands them to InventoryHelper to
        /// record an issuance transaction and refresh summaries.
        /// </summary>
        public static async Task<JsonResponse> PostValidTransaction(int userId, string ipAddress, List<int> itemSerialList)
        {
            var Logger = new LogHelper
            {
                Controller = "Obrinor",
                ClientIP = ipAddress,
                Action = "PostValidTransaction",
            };
            JsonResponse resp = new JsonResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                await connection.OpenAsync();
                var transaction = connection.BeginTransaction();
                try
                {
                    // If the user does not exist, this yields null and the logger simply carries
                    // no username.
                    string sqlGetUsername = "SELECT Username FROM a_user WHERE UserId = @User";
                    string username = await connection.ExecuteScalarAsync<string>(sqlGetUsername, new { User = userId }).ConfigureAwait(false);
                    Logger.Username = username;

                    // The company is found through the chain user, entity, entity group; it is
                    // used for the logger and for the summary update after commit.
                    string sqlGetCompany = "SELECT c.CompanyId FROM a_user a INNER JOIN a_entity b ON a.EntityId = b.EntityId INNER JOIN a_entity_group c ON b.EntityGroupId = c.EntityGroupId WHERE a.UserId = @User";
                    int compId = await connection.ExecuteScalarAsync<int>(sqlGetCompany, new { User = userId }).ConfigureAwait(false);
                    Logger.CompId = compId;

                    // ReservedInt stores the issuing user's id against each serial.
                    string sqlUpdateIssued = "UPDATE a_item_serial SET IsPicked = true, IsIssued = true, UpdatedDate = now(), ReservedInt = @User WHERE ItemSerialId IN @Serial";
                    await connection.ExecuteAsync(sqlUpdateIssued, new { User = userId, Serial = itemSerialList }).ConfigureAwait(false);

                    var sqlGetBins = new StringBuilder();
                    // GROUP BY BinId yields one row per distinct bin among the serials, each
                    // joined with its zone.
                    sqlGetBins.Append("SELECT b.*, c.* ");
                    sqlGetBins.Append("FROM a_item_serial a ");
                    sqlGetBins.Append("INNER JOIN a_bin b ON a.BinId = b.BinId ");
                    sqlGetBins.Append("INNER JOIN a_zone c ON b.ZoneId = c.ZoneId ");
                    sqlGetBins.Append("WHERE a.ItemSerialId IN @Serial ");
                    sqlGetBins.Append("GROUP BY b.BinId");
                    // Each row is split at the ZoneId column into a bin part and a zone part, and
                    // the zone is attached to its bin, so every returned bin carries its zone.
                    var binDetails = await connection.QueryAsync<a_bin, a_zone, a_bin>(
                        sql: sqlGetBins.ToString(),
                        map: (bin, zone) =>
                        {
                            bin.a_zone = zone;
                            return bin;
                        },
                        new { Serial = itemSerialList },
                        splitOn: "ZoneId").ConfigureAwait(false);

                    // The warehouse is taken from the first bin only, and all serials are stamped
                    // with it. If none of the serials has a bin, FirstOrDefault returns null, the
                    // property access throws, and the catch rolls back and rethrows.
                    int binWarehouseId = binDetails.FirstOrDefault().a_zone.WarehouseId;
                    var sqlGetSerialDetails = new StringBuilder();
                    // WarehouseId and TransactionType are constants from the parameters repeated
                    // on every row, TransactionId is left null, and BinId is aliased to OriginBin
                    // for the grouping below.
                    sqlGetSerialDetails.Append("SELECT ItemSerialId, NULL AS TransactionId, Qty, ItemMasterId, @Warehouse AS WarehouseId, @Type AS TransactionType, BinId as OriginBin ");
                    sqlGetSerialDetails.Append("FROM a_item_serial ");
                    sqlGetSerialDetails.Append("WHERE ItemSerialId IN @Serial");
                    var serialDetailList = await connection.QueryAsync<TransactionModel>(sqlGetSerialDetails.ToString(), new { Warehouse = binWarehouseId, Type = (int)JsonDataClass.TransactionType.Issuance, Serial = itemSerialList }).ConfigureAwait(false);

                    // The id is local time down to milliseconds, so a call at 14:05:09.123 yields
                    // a value ending in 140509123, and two calls in the same millisecond share it.
                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // The serial transaction update and the summary update run in the background
                    // after Commit and are not awaited, so Success can be true before either finishes.

                    var summaries = serialDetailList.GroupBy(x => new { x.ItemMasterId, x.OriginBin }).Select(y => new SummaryModel
                    {
                        Bin = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                        ItemMasterId = y.Key.ItemMasterId
                    }).ToList();

                    string sqlGetSerial = "SELECT Serial FROM a_item_serial WHERE ItemSerialId IN @Serial";
                    var serialList = await connection.QueryAsync<string>(sqlGetSerial, new { Serial = itemSerialList }).ConfigureAwait(false);

                    // The log text is built per serial number in the same way as the invalid pass,
                    // but with its own prefix.
                    var logDescription = serialList.Select(x => "Ganry Issue Out: " + x);

                    _ = Task.Run(() => Logger.Log("Gantry Issue Out", logDescription));

                    transaction.Commit();
                    // Both tasks are started only after Commit, so neither runs if an earlier step
                    // throws. Summaries hold one entry per item and origin bin pair; for example,
                    // three serials of item 7 in bin 2 plus one in bin 5 give two summaries, each
                    // holding its bin from binDetails.
                    _ = Task.Run(() => InventoryHelper.UpdateSerialTransaction(transactionId, serialDetailList, userId));
                    _ = Task.Run(() => InventoryHelper.UpdateSummary2(summaries, compId));
                    resp.Success = true;
                }
                catch (Exception ex)
                {
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception exrb)
                    {
                        await Logger.LogAsync(0, "PostValidTransaction", "Rollback failed: " + exrb.Message);
                    }
                    throw;
                }
            }
            return resp;
        }

        /// <summary>
        /// Files the given serials under one new disposal with reason EXPIRED, skipping serials
        /// that are already in a_disposal_serial.
        /// </summary>
        public static async Task<JsonResponse> PostExpiredTransaction(int userId, string ipAddress, List<int> itemSerialList)
        {
            var Logger = new LogHelper
            {
                Controller = "Obrinor",
                ClientIP = ipAddress,
                Action = "PostExpiredTransaction",
            };
            JsonResponse resp = new JsonResponse();
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                await connection.OpenAsync();
                var transaction = connection.BeginTransaction();
                try
                {
                    string sqlGetUsername = "SELECT Username FROM a_user WHERE UserId = @User";
                    string username = await connection.ExecuteScalarAsync<string>(sqlGetUsername, new { User = userId }).ConfigureAwait(false);
                    Logger.Username = username;

                    string sqlGetCompany = "SELECT c.CompanyId FROM a_user a INNER JOIN a_entity b ON a.EntityId = b.EntityId INNER JOIN a_entity_group c ON b.EntityGroupId = c.EntityGroupId WHERE a.UserId = @User";
                    int compId = await connection.ExecuteScalarAsync<int>(sqlGetCompany, new { User = userId }).ConfigureAwait(false);
                    Logger.CompId = compId;

                    // The caller's list is changed in place. For example, [4, 5, 6] with 5 already
                    // disposed becomes [4, 6], and the caller sees that change. Remove drops only
                    // the first copy of a repeated id.
                    string sqlRemoveDuplicate = "SELECT ItemSerialId FROM a_disposal_serial WHERE ItemSerialId IN @Serial";
                    var serialList = await connection.QueryAsync<int>(sqlRemoveDuplicate, new { Serial = itemSerialList }).ConfigureAwait(false);
                    foreach (var serial in serialList)
                    {
                        itemSerialList.Remove(serial);
                    }

                    // If every serial was already disposed, nothing is written. The method then
                    // neither commits nor sets Success, and the transaction ends when the
                    // connection is disposed.
                    if (itemSerialList.Any())
                    {
                        //get warehouse id through item serial
                        var sqlGetWarehouse = new StringBuilder();
                        sqlGetWarehouse.Append("SELECT c.WarehouseId FROM a_item_serial a ");
                        sqlGetWarehouse.Append("INNER JOIN a_bin b ON a.BinId = b.BinId ");
                        sqlGetWarehouse.Append("INNER JOIN a_zone c ON b.ZoneId = c.ZoneId ");
                        sqlGetWarehouse.Append("WHERE a.ItemSerialId = @Serial");
                        // The warehouse comes from the first remaining serial alone and applies to
                        // the whole disposal.
                        int warehouseId = await connection.ExecuteScalarAsync<int>(sqlGetWarehouse.ToString(), new { Serial = itemSerialList[0] }).ConfigureAwait(false);

                        //save in a_disposal
                        var sqlInsertDisposal = new StringBuilder();
                        sqlInsertDisposal.Append("INSERT INTO a_disposal ");
                        sqlInsertDisposal.Append("(WarehouseId, RefNo, CreatedBy, CreatedDate) ");
                        sqlInsertDisposal.Append("VALUES ");
                        sqlInsertDisposal.Append("(@Warehouse, @OrderNo, @User, @Date)");
                        // The RefNo has one-second resolution. The DisposalId below is read from
                        // the last insert id on this connection.
                        string orderNo = $"DP{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
                        // Dapper runs the command once per array element, so this one-element
                        // array gives a single insert, and the result is its affected row count.
                        var disposalArgs = new[]{
                            new
                            {
                                Warehouse = warehouseId,
                                OrderNo = orderNo,
                                User=userId,
                                Date=DateTime.Now
                            }
                        };
                        // If the insert reports zero rows, the whole block is skipped, yet the
                        // transaction still commits and Success is set to true.
                        if ((await connection.ExecuteAsync(sqlInsertDisposal.ToString(), disposalArgs).ConfigureAwait(false)) > 0)
                        {
                            string sqlGetDisposalId = "SELECT LAST_INSERT_ID()";
                            // LAST_INSERT_ID is tracked per connection, so it must run on this
                            // same connection straight after the a_disposal insert to get its id.
                            int disposalId = await connection.ExecuteScalarAsync<int>(sqlGetDisposalId).ConfigureAwait(false);

                            int disposeReason;
                            // A missing EXPIRED reason comes back as 0, which the check below
                            // treats as absent.
                            string checkReason = "SELECT DisposeReasonId FROM a_dispose_reason WHERE Code = 'EXPIRED'";
                            disposeReason = await connection.ExecuteScalarAsync<int>(checkReason).ConfigureAwait(false);

                            if (disposeReason < 1)
                            {
                                //create reason
                                var sqlInsertReason = new StringBuilder();
                                sqlInsertReason.Append("INSERT INTO a_dispose_reason ");
                                sqlInsertReason.Append("(CompanyId, Code, Description, CreatedBy, CreatedDate) ");
                                sqlInsertReason.Append("VALUES ");
                                sqlInsertReason.Append("(@Company, @Code, @Desc, @User, @Date)");
                                var newReasonArgs = new[]{
                                    new
                                    {
                                        Company = compId,
                                        Code = "EXPIRED",
                                        Desc = "EXPIRED",
                                        User=userId,
                                        Date=DateTime.Now
                                    }
                                };
                                // When the reason insert affects no rows, the method returns
                                // without committing, and the transaction is discarded with the
                                // connection.
                                if ((await connection.ExecuteAsync(sqlInsertReason.ToString(), newReasonArgs).ConfigureAwait(false)) == 0)
                                {
                                    resp.Success = false;
                                    resp.Message = "Failed to create disposal reason of EXPIRED";
                                    return resp;
                                }

                                // The id is read back through the same Code lookup rather than
                                // through LAST_INSERT_ID.
                                disposeReason = await connection.ExecuteScalarAsync<int>(checkReason).ConfigureAwait(false);
                            }

                            //save in a_disposal_serial
                            var sqlInsertDSerial = new StringBuilder();
                            sqlInsertDSerial.Append("INSERT INTO a_disposal_serial ");
                            sqlInsertDSerial.Append("(DisposalId, ItemSerialId, DisposeReasonId, CreatedBy, CreatedDate) ");
                            sqlInsertDSerial.Append("VALUES ");
                            // Builds one multi-row VALUES clause with each serial id written in as
                            // an integer and the other values shared as parameters. For example,
                            // [11, 12] gives "(@Dispose, 11, @Reason, @User, @Date),(@Dispose, 12,
                            // @Reason, @User, @Date)", with no comma after the last row.
                            for (int i = 0; i < itemSerialList.Count; i++)
                            {
                                if (i < itemSerialList.Count - 1)
                                {
                                    sqlInsertDSerial.Append($"(@Dispose, {itemSerialList[i]}, @Reason, @User, @Date),");
                                }
                                else
                                {
                                    sqlInsertDSerial.Append($"(@Dispose, {itemSerialList[i]}, @Reason, @User, @Date)");
                                }
                            }
                            var dSerialArgs = new[]{
                                new
                                {
                                    Dispose = disposalId,
                                    Reason = disposeReason,
                                    User=userId,
                                    Date=DateTime.Now
                                }
                            };
                            // This runs once, because dSerialArgs has one element, and it inserts
                            // every row of the VALUES clause.
                            await connection.ExecuteAsync(sqlInsertDSerial.ToString(), dSerialArgs).ConfigureAwait(false);

                            string sqlGetSerial = "SELECT Serial FROM a_item_serial WHERE ItemSerialId IN @Serial";
                            var serialList2 = await connection.QueryAsync<string>(sqlGetSerial, new { Serial = itemSerialList }).ConfigureAwait(false);

                            var logDescription = serialList2.Select(x => "Gantry Dispose Expired: " + x);

                            _ = Task.Run(() => Logger.Log("Gantry Dispose Expired", logDescription));
                        }
                        // The commit is reached whether or not the disposal block ran, as long as
                        // at least one serial remained.
                        transaction.Commit();
                        resp.Success = true;
                    }
                }
                catch (Exception ex)
                {
                    // As in the other posting methods, rollback failures are only logged, and the
                    // original exception is rethrown.
                    try
                    {
                        transaction.Rollback();
                    }
                    catch (Exception exrb)
                    {
                        await Logger.LogAsync(0, "PostExpiredTransaction", "Rollback failed: " + exrb.Message);
                    }
                    throw;
                }
            }
            return resp;
        }
    }
}
