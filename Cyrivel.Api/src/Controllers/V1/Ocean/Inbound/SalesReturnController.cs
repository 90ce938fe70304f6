/*
 * Takes a POST of serial numbers grouped by warehouse code and records them as a sales return. The
 * controller collects the caller's user id, company id and a logging context, then passes them to
 * StockService.UpdateTransactionAndSummary, which also handles a "MarkSold" mode with its own
 * checks. That method first validates every listing and collects one error entry per problem. Only
 * when no error was collected does it bulk-update the serials' flags, read bin and transaction
 * rows back through Dapper, and start background tasks for transaction history, per-item-and-bin
 * summaries and per-serial logging. The result is 400 with the collected messages if any entry
 * failed, otherwise 200.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Ocean;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.Ocean.Inbound
{
    [Route("api/v1/Ocean/Inbound/[controller]")]
    [ApiController]
    public class SalesReturnController : Controller
    {
        #region initialize
        private readonly IUserService _userService;
        public SalesReturnController(IUserService userService)
        {
            _userService = userService;
        }
        #endregion

        #region Post
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post(
            [FromBody] JsonOceanPostSerialBody requestBody
            )
        {
            // User and company ids come from the request's authenticated user; userId is stored
            // with the transaction history and compId scopes the summary update.
            int uId = _userService.GetUserId();
            int uCompId = _userService.GetUserCompanyId();

            // Selects the SalesReturn branch in StockService. Validation then requires each serial
            // to be active and issued, and the update clears IsPicked and IsIssued and sets
            // IsReceived.
            string tranType = "SalesReturn";

            // The logger carries the controller, client IP, username and action. It is used only
            // after a successful update, when one entry per serial is written in the background.
            LogHelper logHelper = new LogHelper()
            {
                Controller = nameof(SalesReturnController),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Post"
            };

            // The service builds the full IActionResult, including the 400/200 choice, so the
            // controller returns it unchanged.
            return await StockService.UpdateTransactionAndSummary(logHelper, requestBody, uId, uCompId, tranType);
        }
        #endregion

    }


    /// <summary>
    /// Stateless helper. Every call creates its own contexts and transaction scope, so concurrent
    /// requests share nothing through this class.
    /// </summary>
    public class StockService
    {
        /// <summary>
        /// Validates all listings before any write, so one bad serial blocks the whole request.
        /// tranType picks both the validation rules and the SQL; the two handled values are
        /// "MarkSold" and "SalesReturn".
        /// </summary>
        public static async Task<IActionResult> UpdateTransactionAndSummary(LogHelper Logger, JsonOceanPostSerialBody detail, int userId, int compId, string tranType)
        {
            // This entity context serves only the per-listing lookups, including the
            // a_bin.a_zone.a_warehouse navigation used for the warehouse-membership check.
            CyrivelDataEntities db = new CyrivelDataEntities();
            // Collects response entries. During validation only failures are added, so an empty
            // list after the loop is the signal that every check passed.
            JsonDataClass.JsonDetailedResponse resp = new JsonDataClass.JsonDetailedResponse();
            // This first instance is kept for the "No Data" entry or the final success entry. Each
            // validation error replaces it with a fresh object so that earlier entries are not
            // overwritten.
            JsonDataClass.DetailedResponseFormat new_response = new JsonDataClass.DetailedResponseFormat();

            // The bulk UPDATE runs inside this scope and is committed only when Complete is
            // reached on the success path. A validation failure or exception leaves the scope
            // without Complete, so the update is rolled back.
            using (TransactionScope transaction = new TransactionScope())
            {
                try
                {
                    // A separate connection from a new context is used for the Dapper update and
                    // queries, while db above handles the entity lookups.
                    using (DbConnection db2 = new CyrivelDataEntities().Database.Connection)
                    {
                        // Numbers the listings from 1 so each error can be traced to its position,
                        // e.g. the third listing is reported as "List 3".
                        int counter = 1;
                        // A null body or an empty Listing falls to the "No Data" branch, which
                        // also stops the later write.
                        if (detail != null && detail.Listing.Any())
                        {
                            foreach (JsonDataClass.Ocean.detail list in detail.Listing)
                            {

                                // The empty-warehouse-code and empty-serials checks are exclusive.
                                // Either one ends the checks for that listing, so no lookup is
                                // attempted.
                                if (string.IsNullOrEmpty(list.WarehouseCode))
                                {
                                    new_response = new JsonDataClass.DetailedResponseFormat();
                                    new_response.Identifier = "List " + counter.ToString();
                                    new_response.Success = false;
                                    new_response.Message = "Error! WarehouseCode cannot be empty!";
                                    resp.responseDetail.Add(new_response);
                                }
                                else if (!list.Serials.Any())
                                {
                                    new_response = new JsonDataClass.DetailedResponseFormat();
                                    new_response.Identifier = "List " + counter.ToString();
                                    new_response.Success = false;
                                    new_response.Message = "Error! Serials cannot be empty!";
                                    resp.responseDetail.Add(new_response);
                                }
                                else
                                {
                                    // Finds the warehouse by exact code. A missing warehouse is
                                    // reported, but the duplicate and serial-existence checks
                                    // below still run for that listing.
                                    a_warehouse warehouseRecord = db.a_warehouse
                                        .FirstOrDefault(s => s.Code == list.WarehouseCode);

                                    // A failed lookup does not end this listing. It only disables
                                    // the warehouse-membership and state checks, because those
                                    // need warehouseRecord to be non-null.
                                    if (warehouseRecord == null)
                                    {
                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = "List " + counter.ToString();
                                        new_response.Success = false;
                                        new_response.Message = "Error! Warehouse[" + list.WarehouseCode + "] not exist!";
                                        resp.responseDetail.Add(new_response);                                        
                                    }
                                    #region Check dups

                                    // Finds serials repeated within this one listing. For
                                    // ["A","B","A","B","C"] dups is ["A","B"]. Repeats spread
                                    // across different listings are not caught here.
                                    var dups = list.Serials.GroupBy(s => s)
                                        .Where(g => g.Count() > 1)
                                        .Select(s => s.Key).ToList();

                                    if (dups.Any())
                                    {
                                        var Serials = dups.Select(s => s).ToList();

                                        // Joins the duplicates into a single message, e.g.
                                        // "Duplicated serial[A,B] found!". The per-serial checks
                                        // are then skipped for this listing.
                                        var serialFormat = String.Join(',', Serials);

                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                        new_response.Identifier = "List " + counter.ToString();
                                        new_response.Success = false;
                                        new_response.Message = "Error! Duplicated serial[" + serialFormat + "] found!";
                                        resp.responseDetail.Add(new_response);
                                    }
                                    else
                                    {
                                        // Each serial is checked on its own and can add its own
                                        // error, so one listing may produce several entries.
                                        foreach (string serial in list.Serials)
                                        {
                                            // One database query per serial. A serial that is not
                                            // found is reported and skips the remaining checks.
                                            a_item_serial itemSerialRecord = db.a_item_serial
                                                .FirstOrDefault(s => s.Serial == serial);

                                            if (itemSerialRecord == null)
                                            {
                                                new_response = new JsonDataClass.DetailedResponseFormat();
                                                new_response.Identifier = "List " + counter.ToString();
                                                new_response.Success = false;
                                                new_response.Message = "Error! Serial[" + serial + "] not exist!";
                                                resp.responseDetail.Add(new_response);
                                            }

                                            if (itemSerialRecord != null && warehouseRecord != null)
                                            {
                                                // Compares the warehouse that the serial's bin
                                                // belongs to with the listing's code, ignoring case.
                                                // The state checks run only when they match.
                                                if (itemSerialRecord.a_bin.a_zone.a_warehouse.Code.ToLower() != list.WarehouseCode.ToLower())
                                                {
                                                    new_response = new JsonDataClass.DetailedResponseFormat();
                                                    new_response.Identifier = "List " + counter.ToString();
                                                    new_response.Success = false;
                                                    new_response.Message = "Error! Serial[" + serial + "] not in this warehouse[" + list.WarehouseCode + "]!";
                                                    resp.responseDetail.Add(new_response);
                                                }
                                                else if (tranType == "MarkSold")
                                                {
                                                    // For MarkSold the checks run in this order and only
                                                    // the first failing condition is reported: inactive,
                                                    // not received, already issued, write-off, disposal,
                                                    // missing.
                                                    if (!itemSerialRecord.IsActive)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial is deactivated : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                    else if (!itemSerialRecord.IsReceived)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial has not been receive yet : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                    else if (itemSerialRecord.IsIssued)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial has been issued : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                    else if (itemSerialRecord.IsWriteOffTransit)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial is write off : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                    else if (itemSerialRecord.IsDisposalTransit)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial is dispose : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                    else if (itemSerialRecord.IsMissing)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial is missing : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                }
                                                else if (tranType == "SalesReturn")
                                                {
                                                    // For SalesReturn the serial only needs to be active
                                                    // and already issued. The received, write-off,
                                                    // disposal and missing flags are not checked.
                                                    if (!itemSerialRecord.IsActive)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial is deactivated : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                    else if (!itemSerialRecord.IsIssued)
                                                    {
                                                        new_response = new JsonDataClass.DetailedResponseFormat();
                                                        new_response.Identifier = "List " + counter.ToString();
                                                        new_response.Success = false;
                                                        new_response.Message = "Error! Serial has not been issue out yet : [" + serial + "]!";
                                                        resp.responseDetail.Add(new_response);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    #endregion
                                }
                                // Incremented for every listing, passed or failed, so identifiers
                                // keep matching list positions.
                                counter += 1;
                            }
                        }
                        else
                        {
                            // This entry reuses the initial response object, so it carries no
                            // Identifier.
                            new_response.Success = false;
                            new_response.Message = "Error! No Data!";
                            resp.responseDetail.Add(new_response);
                        }

                        // Any entry at this point is a failure, so nothing is written unless every
                        // listing passed.
                        if (resp.responseDetail.Any() == false)
                        {
                            // Serials from all listings are combined into one list. Dapper expands
                            // a list parameter in "IN @Serial" into one parameter per element.
                            var serials = detail.Listing.SelectMany(s => s.Serials).ToList();
                            var warehouses = detail.Listing.Select(s => s.WarehouseCode).ToList();

                            String sqlStatement = "";

                            if (tranType == "MarkSold")
                            {
                                // MarkSold moves serials to picked and issued and clears
                                // IsReceived, the reverse of the SalesReturn statement below.
                                sqlStatement = "UPDATE a_item_serial SET IsPicked = true, IsIssued = true, IsReceived = false, UpdatedDate = now() WHERE Serial IN @Serial";
                            }
                            else if (tranType == "SalesReturn")
                            {
                                sqlStatement = "UPDATE a_item_serial SET IsPicked = false, IsIssued = false, IsReceived = true, UpdatedDate = now() WHERE Serial IN @Serial";

                            }

                            // Runs one UPDATE for all serials inside the transaction scope.
                            await db2.ExecuteAsync(sqlStatement, new { Serial = serials }).ConfigureAwait(false);

                            // Reads each distinct bin that holds one of the serials, with its
                            // zone. GROUP BY BinId gives one row per bin even when several serials
                            // share it.
                            var sql = new StringBuilder();
                            sql.Append("SELECT b.*, c.* ");
                            sql.Append("FROM a_item_serial a ");
                            sql.Append("INNER JOIN a_bin b ON a.BinId = b.BinId ");
                            sql.Append("INNER JOIN a_zone c ON b.ZoneId = c.ZoneId ");
                            sql.Append("WHERE a.Serial IN @Serial ");
                            sql.Append("GROUP BY b.BinId");

                            // Dapper splits each row at the ZoneId column into an a_bin and an
                            // a_zone, then attaches the zone to the bin so later summaries have
                            // the bin's zone.
                            var binDetails = await db2.QueryAsync<a_bin, a_zone, a_bin>(sql.ToString(), (bin, zone) =>
                                {
                                    bin.a_zone = zone;
                                    return bin;
                                }, 
                                new { Serial = serials }, splitOn: "ZoneId")
                                       .ConfigureAwait(false);

                            // Builds one transaction row per serial. TransactionId is left null,
                            // the type comes from @Type, and OriginBin is the serial's current
                            // bin.
                            var sql1 = new StringBuilder();
                            sql1.Append(
                                "SELECT a.ItemSerialId, NULL AS TransactionId, a.Qty, a.ItemMasterId, c.WarehouseId AS WarehouseId, @Type AS TransactionType, a.BinId as OriginBin ");
                            sql1.Append("FROM a_item_serial a ");
                            sql1.Append("INNER JOIN a_bin b ON b.BinId = a.BinId ");
                            sql1.Append("INNER JOIN a_zone c ON c.ZoneId = b.ZoneId ");
                            sql1.Append("INNER JOIN a_warehouse d ON d.WarehouseId = c.WarehouseId ");
                            // Serials and warehouse codes are filtered as two separate sets. A
                            // serial matches if its warehouse is any listed code, not only the
                            // code of its own listing.
                            sql1.Append("WHERE a.Serial IN @Serial AND d.Code IN @Warehouse");

                            var serialDetailList = await db2.QueryAsync<TransactionModel>(sql1.ToString(), new
                                {
                                    Serial = serials,
                                    Warehouse = warehouses,
                                    Type = tranType == "MarkSold" ? (int)TransactionType.MarkSold : (int)TransactionType.SalesReturn
                                })
                                .ConfigureAwait(false);

                            // The id is the local time formatted to milliseconds, a 17-digit
                            // string from year through milliseconds, and it is shared by every row
                            // of this request.
                            var TransactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            // Started without await, so the response does not wait for the history
                            // write, and this method never sees its exceptions.
                            _ = Task.Run(() =>
                            {
                                InventoryHelper.UpdateSerialTransaction(
                                    TransactionId,
                                    serialDetailList, userId);
                            });

                            // Produces one summary per distinct item and origin bin. For example,
                            // item 7 with two serials in bin 10 and one in bin 11 gives two
                            // summaries. Bin is null if that bin was not read above.
                            var summaries = serialDetailList.GroupBy(x => new { x.ItemMasterId, x.OriginBin })
                                .Select(y => new SummaryModel()
                                {
                                    Bin = binDetails.FirstOrDefault(x => x.BinId == y.Key.OriginBin),
                                    ItemMasterId = y.Key.ItemMasterId
                                }).ToList();
                            // The summary refresh also runs in the background, scoped by the
                            // caller's company id.
                            _ = Task.Run(() =>
                            {
                                InventoryHelper.UpdateSummary2(summaries, compId);
                            });

                            if (tranType == "MarkSold")
                            {
                                // One log line per serial, e.g. "Mark Sold: S1". The Select is
                                // lazy and is evaluated inside the background task.
                                var logDescription = serials.Select(x => "Mark Sold: " + x);
                                _ = Task.Run(() => {
                                    Logger.Log("Mark Sold", logDescription);
                                });
                            }
                            else if (tranType == "SalesReturn")
                            {
                                var logDescription = serials.Select(x => "Sales Return: " + x);
                                _ = Task.Run(() =>
                                {
                                    Logger.Log("Sales Return", logDescription);
                                });
                            }

                            // The success entry reuses the initial response object, so it has no
                            // Identifier and is the only entry in the response.
                            new_response.Success = true;
                            new_response.Message = "Successfully updated!";
                            // Marks the scope to commit when it is disposed at the end of the
                            // using block.
                            transaction.Complete();
                            resp.responseDetail.Add(new_response);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception adds one failure entry with the exception message after any
                    // entries already collected, which forces the 400 result.
                    new_response = new JsonDataClass.DetailedResponseFormat();
                    new_response.Success = false;
                    new_response.Message = LogHelper.GetExceptionMessage(ex);
                    resp.responseDetail.Add(new_response);
                    // Disposing without Complete rolls back the UPDATE if it already ran.
                    transaction.Dispose();
                }
            }

            // A single failed entry anywhere turns the whole response into 400. The body still
            // lists every entry.
            if (resp.responseDetail.Any(s => s.Success == false))
            {
                return new BadRequestObjectResult(resp);
            }
            else
            {
                return new OkObjectResult(resp);
            }

        }
    }

}
