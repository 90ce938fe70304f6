/*
 * Moves a set of item serials into the bin with a given code, all inside one ambient transaction.
 * If no active bin has that code, it first creates one under the lowest active zone and bin type.
 * It records each serial's current bin before rewriting BinId for the serials not already there.
 * It then hands transaction history and per-bin item summaries (origin entries per item and old
 * bin, destination entries per item) to InventoryHelper on thread-pool tasks, and completes the
 * scope only after both tasks are queued. GetConnection builds a plain MySQL connection,
 * unwrapping an Entity Framework connection string when needed.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.HHT;
using MySql.Data.MySqlClient;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V2.Logics
{
    public static partial class General
    {

        /// <summary>
        /// Any exception before scope.Complete leaves the scope uncompleted, so its work is rolled
        /// back on disposal and the exception propagates instead of a response with Success false.
        /// </summary>
        public static async Task<JsonResponse> UpdatePutawayByBinCode(JsonPutawayPosting requestBody) {
            JsonResponse resp = new JsonResponse();

            TransactionOptions transactionOptions = new TransactionOptions()
            {
                Timeout = TimeSpan.FromMinutes(5)
            };
            using (var conn = new CyrivelDataEntities().Database.Connection)
            {
                // Async flow lets the ambient transaction follow the awaits below; a scope without
                // it cannot be disposed properly after the method resumes on another thread.
                using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                {

                    // IsActive is used directly as a boolean column. QueryFirstOrDefault<int>
                    // yields 0 when no row matches, which the check below tests for.
                    string checkBin = "SELECT BinId FROM a_bin WHERE Code = @BinCode AND IsActive";
                    int selectedBinId = await conn.QueryFirstOrDefaultAsync<int>(checkBin,
                        new {
                            BinCode=requestBody.BinCode
                        }).ConfigureAwait(false);

                    if (selectedBinId <= 0) {
                        // The zone is the active zone with the smallest ZoneId; with no active
                        // zone this query gives 0 and that 0 is inserted as ZoneId.
                        string selectedZoneSql = "SELECT ZoneId FROM a_zone WHERE ZoneId = (SELECT MIN(ZoneId) FROM a_zone WHERE IsActive)";
                        int selectedZoneId = await conn.QueryFirstOrDefaultAsync<int>(selectedZoneSql).ConfigureAwait(false);

                        string selectedBinTypeSql = "SELECT BinTypeId FROM a_bin_type WHERE BinTypeId = (SELECT MIN(BinTypeId) FROM a_bin_type WHERE IsActive)";
                        int selectedBinTypeId = await conn.QueryFirstOrDefaultAsync<int>(selectedBinTypeSql).ConfigureAwait(false);

                        // Bin type falls back to id 1 when no active type exists; the zone has no
                        // such fallback.
                        if (selectedBinTypeId <= 0) {
                            selectedBinTypeId = 1;
                        }

                        // The re-query below filters on IsActive, so it finds this row only if the
                        // column's default counts as active; otherwise selectedBinId stays 0.
                        string insertBinSql = "INSERT INTO a_bin (ZoneId, BinTypeId, Code, Description, CreatedBy, CreatedDate) VALUES (@ZoneId, @BinTypeId, @Code, @Description, @CreatedBy, NOW())";
                        await conn.ExecuteAsync(insertBinSql,
                            new {
                                ZoneId = selectedZoneId,
                                BinTypeId = selectedBinTypeId,
                                Code = requestBody.BinCode,
                                Description = requestBody.BinCode,
                                CreatedBy = (int)InventoryHelper.InventoryDefaultValue.CreatedById
                            });

                        // The new id is read back by code rather than taken from the insert.
                        selectedBinId = await conn.QueryFirstOrDefaultAsync<int>(checkBin,
                            new {
                                BinCode=requestBody.BinCode
                            }).ConfigureAwait(false);
                    }

                    // Lowest active company id, or 0 if none; it is used only by UpdateSummary2.
                    string selectedCompanySql = "SELECT CompanyId FROM a_company WHERE CompanyId = (SELECT MIN(CompanyId) FROM a_company WHERE IsActive)";
                    int compId = await conn.QueryFirstOrDefaultAsync<int>(selectedCompanySql).ConfigureAwait(false);

                    // Yields one TransactionModel per requested serial that exists and is not
                    // already in the destination bin, with OriginBin read before the update.
                    // Serials already in the bin drop out here, so they are neither moved nor
                    // logged. Dapper expands IN @SerialId into one parameter per id.
                    string serialSql = @"
                                                    SELECT 
                                                        ItemSerialId,
                                                        0 AS TransactionId,
                                                        Qty,
                                                        ItemMasterId,
                                                        @Warehouse AS WarehouseId,
                                                        @Type AS TransactionType,
                                                        BinId AS OriginBin, 
                                                        @Destination AS DestinationBin
                                                    FROM a_item_serial
                                                    WHERE ItemSerialId IN @SerialId AND BinId != @Destination
                    ";

                    IEnumerable<TransactionModel> serialDetailList = await conn.QueryAsync<TransactionModel>(serialSql.ToString(),
                        new {
                            Warehouse = ((int)InventoryHelper.InventoryDefaultValue.WarehouseId),
                            Type = ((int)JsonDataClass.TransactionType.Putaway),
                            Destination = selectedBinId,
                            SerialId = requestBody.SerialId
                        }).ConfigureAwait(false);

                    // Loads the bins holding the requested serials before the move, with their
                    // zones; GROUP BY gives one row per bin, and splitOn marks where the zone
                    // columns begin.
                    string binSql = @"
                                        SELECT 
                                            bin.*, 
                                            zone.*
                                        FROM a_item_serial iserial
                                        INNER JOIN a_bin bin 
                                            ON iserial.BinId = bin.BinId
                                        INNER JOIN a_zone zone 
                                            ON bin.ZoneId = zone.ZoneId
                                        WHERE iserial.ItemSerialId IN @Serial 
                                        GROUP BY bin.BinId
                    ";

                    IEnumerable<a_bin>
                    binDetails = await conn.QueryAsync<a_bin, a_zone, a_bin>(binSql.ToString(), (bin, zone) => {
                        bin.a_zone = zone;
                        return bin;
                    }, new
                    {
                        Serial = requestBody.SerialId
                    }, commandType: null, buffered: true, splitOn: "ZoneId", commandTimeout: null).ConfigureAwait(false);

                    // Only the serials selected above are updated, so a serial already in the
                    // target keeps its UpdatedDate. The time comes from the application clock, not
                    // NOW() as in the bin insert.
                    string updateSerialSql = @"UPDATE a_item_serial SET BinId = @Bin, UpdatedDate = @UpdatedDate WHERE ItemSerialId IN @Serial";
                    await conn.ExecuteAsync(updateSerialSql, new {
                        Serial = serialDetailList.Select(x => x.ItemSerialId),
                        UpdatedDate = DateTime.Now,
                        Bin = selectedBinId,
                    }).ConfigureAwait(false);

                    // 17-digit local timestamp to the millisecond, shared by every serial record
                    // logged for this call.
                    string TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // Runs on the thread pool and is not awaited, so the response does not wait
                    // for the transaction record to be written. It runs outside this scope's
                    // transaction.
                    using (new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        // The task is started inside the suppressing scope, so it captures no
                        // ambient transaction; serialDetailList was buffered by Dapper, so the
                        // task reads the same rows.
                        Task.Run(() =>
                        {
                            InventoryHelper.UpdateSerialTransaction(TransactionId, serialDetailList, (int)InventoryHelper.InventoryDefaultValue.CreatedById);
                        });
                    }

                    List<SummaryModel> summaries = new List<SummaryModel>();

                    // One origin entry per item and previous bin. For example, two serials of item
                    // 5 from bin 10 and one from bin 11 give two entries, (5,10) and (5,11). Bin
                    // is null if that bin is not in binDetails.
                    List<SummaryModel> originBinDetails = serialDetailList.GroupBy(x => new { x.ItemMasterId, x.OriginBin })
                    .Select(y => new SummaryModel() {
                        Bin = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                        ItemMasterId = y.Key.ItemMasterId
                    }).ToList();

                    summaries.AddRange(originBinDetails);

                    // This is the same query as binSql, but it runs after the update on the same
                    // connection, so it returns where the requested serials sit now, normally only
                    // the destination bin.
                    string destinationSqlComplete = @"
                                            SELECT 
                                                bin.*, 
                                                zone.*
                                            FROM a_item_serial iserial
                                            INNER JOIN a_bin bin 
                                                ON iserial.BinId = bin.BinId
                                            INNER JOIN a_zone zone 
                                                ON bin.ZoneId = zone.ZoneId
                                            WHERE iserial.ItemSerialId IN @Serial 
                                            GROUP BY bin.BinId
                    ";

                    IEnumerable<a_bin>
                    destBinDetails = await conn.QueryAsync<a_bin, a_zone, a_bin>(destinationSqlComplete.ToString(), (bin, zone) => {
                        bin.a_zone = zone;
                        return bin;
                    }, new
                    {
                        Serial = requestBody.SerialId
                    }, commandType: null, buffered: true, splitOn: "ZoneId", commandTimeout: null).ConfigureAwait(false);

                    // One destination entry per item, each taking the first bin returned above
                    // rather than matching by id; in the example, item 5 gets a single entry for
                    // the destination bin.
                    List<SummaryModel> destinationBinDetails = serialDetailList.GroupBy(x => x.ItemMasterId)
                    .Select(y => new SummaryModel() {
                        Bin = destBinDetails.FirstOrDefault(),
                        ItemMasterId = y.Key
                    }).ToList();

                    // Origin entries come first, then destination entries; the list is not changed
                    // after it is handed to the task.
                    summaries.AddRange(destinationBinDetails);

                    // This is also not awaited. It receives both origin and destination summaries
                    // together, and runs outside this scope's transaction.
                    using (new TransactionScope(TransactionScopeOption.Suppress, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        Task.Run(() =>
                        {
                            InventoryHelper.UpdateSummary2(summaries, compId);
                        });
                    }

                    // Marks the bin insert and serial moves for commit at disposal; the queued
                    // tasks may still be running.
                    scope.Complete();

                    // Success is set only on this path; failures reach the caller as exceptions.
                    resp.Success = true;
                }
            }

            return resp;
        }

        /// <summary>
        /// Returns an unopened connection from the "CyrivelDataEntities" connection string; the
        /// caller opens and disposes it.
        /// </summary>
        internal static MySqlConnection GetConnection()
        {
            string constr = ConfigurationManager.ConnectionStrings["CyrivelDataEntities"].ToString();
            // An Entity Framework string starts with "metadata=" (matched case-insensitively) and
            // embeds the provider string, which the builder extracts; any other string is used
            // unchanged.
            if (constr.ToLower().StartsWith("metadata="))
            {
                System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder efBuilder =
                    new System.Data.Entity.Core.EntityClient.EntityConnectionStringBuilder(constr);
                constr = efBuilder.ProviderConnectionString;
            }
            return new MySqlConnection(constr);
        }
    }
}
