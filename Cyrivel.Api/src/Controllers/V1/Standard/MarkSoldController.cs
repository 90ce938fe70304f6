/*
 * Exposes two PUT endpoints that move serial-tracked stock of one warehouse between states: mark
 * sold moves received, active, unissued serials into the warehouse's issuance staging bin, and
 * sales return moves issued and picked serials back into its receiving staging bin. Each endpoint
 * checks API access, resolves the warehouse and staging bin, then handles the request's serials
 * one at a time. For each serial it saves the change, records a serial transaction and a log line,
 * and for a pallet cascades the same change to nested child serials through UpdatePallet. The
 * first serial that does not match stops the loop with a failure, while serials handled before it
 * stay saved. After the loop, stock summaries are refreshed, and mark sold may also post the EPCs
 * to an outbound API.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using System;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using JsonDataClass;
using JsonDataClass.Development;
using Cyrivel.Data.Model;
using Cyrivel.Api.Middleware;
using System.Data;
using System.Data.Entity;
using Dapper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Core.V2;
using Cyrivel.Core.Development;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// The route resolves to api/V1/MarkSold, and IgnoreApi keeps these actions out of the API
    /// explorer that Swagger generation reads.
    /// </summary>
    [Route("api/V1" +
             "/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]

    public class MarkSoldController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id and company, used for the access check, logging,
        /// transactions and summaries.
        /// </summary>
        private readonly IUserService _userService;

        public MarkSoldController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateMarkSoldBySerials")]
        [HttpPut()]
        public async Task<JsonResult> UpdateMarkSoldBySerials(JsonItemSerialList soldList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Tags each log entry from this request with controller, action, client IP and
            // username.
            var Logger = new LogHelper
            {
                Controller = "MarkSold",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateMarkSoldBySerials"
            };
            // Access is decided from the caller's username, company and IP. On refusal no database
            // work happens and the method falls through to "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.IsApiAccess.ToString(), ControllerType.Bin.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = soldList.ItemSerialList;
                    // Loads every serial row into memory once. The matching below runs in LINQ to
                    // Objects over this list, and the matched entities are then changed and saved
                    // through the same db context.
                    var serials = await db.a_item_serial.ToListAsync();

                    // The raw request body is logged only when the user's company has debug mode
                    // enabled.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Mark Sold", "Incoming Mark Sold: " + JsonConvert.SerializeObject(soldList));
                    }

                    var wareHouse = StandardHelper.GetWarehouse(soldList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + soldList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    // compId comes from the warehouse's entity group and is used for transaction
                    // logs and the POC parameter, while debug logs and summaries use the user's
                    // company id.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // These flags (false, false, true) fetch the issuance bin. Sales return passes
                    // (true, false, false) for its receiving bin.
                    var issuanceBin = StandardHelper.GetStagingBinLocation(wareHouse.WarehouseId, false, false, true);
                    if (issuanceBin != null)
                    {
                        if (serialList != null)
                        {
                            // One id is shared by every serial in the request: a 17-digit local
                            // timestamp string running from year to milliseconds.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                // Matches on serial number, or on EPC when one is sent, and
                                // requires a received, active serial in a bin of this warehouse
                                // that is neither issued nor picked. Because a sold serial no
                                // longer matches, a serial listed twice succeeds the first time
                                // and then fails the request on its second entry.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsIssued && !x.IsPicked);
                                if (sn != null)
                                {
                                    sn.IsPicked = true;
                                    sn.IsIssued = true;
                                    sn.BinId = issuanceBin.BinId;
                                    db.Entry(sn).State = EntityState.Modified;
                                    // Saving per serial commits each one before the next is looked
                                    // up, so a later failure leaves the earlier ones sold.
                                    await db.SaveChangesAsync();

                                    // Pallets pass their package count and other serials pass 0.
                                    // For a pallet, Packages.Value throws if it has no value.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Mark Sold", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.IsMarkSold, sn.ItemSerialId,default(long?),default(long?),default(DateTime?));
                                    Logger.Log(compId, "Mark Sold", "Serial Mark Sold [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    if (sn.IsPallet)
                                    {
                                        // Moves the pallet's children, at any depth, into the same
                                        // issuance bin with sold flags.
                                        UpdatePallet(sn.ItemSerialId, false, sn.BinId);
                                    }
                                }
                                else
                                {
                                    // An early return here skips the summary refresh and the POC
                                    // post for the serials already saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Mark Sold", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            using (var connection = new CyrivelDataEntities().Database.Connection)
                            {
                                var markSoldSummaries = new List<SummaryModel>();
                                // Looks up the bins named in the request, not the issuance bin.
                                // splitOn ZoneId splits each joined row into a bin and its zone.
                                var bins = connection.Query<a_bin, a_zone, a_bin>("select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds", (bin, zone) => { bin.a_zone = zone; return bin; }, new { BinIds = soldList.ItemSerialList.Select(x => x.BinId) }, splitOn: "ZoneId").ToList();

                                // Builds one summary per distinct item and request-bin pair. For
                                // example, item 5 sent from bins 1 and 2 gives two entries, and a
                                // BinId with no row gives a null Bin.
                                markSoldSummaries.AddRange(soldList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new SummaryModel { Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId), ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList());
                                if (markSoldSummaries != null && markSoldSummaries.Count > 0)
                                {
                                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(markSoldSummaries, _userService.GetUserCompanyId());
                                }

                                // The outbound post happens only when the warehouse company's
                                // EnablePocApi parameter is true.
                                bool enablePocApi = StandardHelper.GetSystemParameter<bool>(compId, SystemParameter.EnablePocApi);
                                if (enablePocApi)
                                {
                                    try
                                    {
                                        var processApi = new POCApi();
                                        var data = new LeatherWare()
                                        {
                                            line = "Outbound",
                                            process = "Outbound",
                                            EPCs = soldList.ItemSerialList.Select(s => s.EpcNo).ToList()
                                        };
                                        var response = await processApi.Posting(compId, _userService.GetUserId(), "Outbound" , data);
                                    }
                                    catch (Exception)
                                    {
                                        //skip - When this API fails, it should not affect the basic feature of this controller
                                    }
                                }
                            }
                            // Reached only when every serial matched. An empty, non-null list
                            // skips the loop and also ends here with success.
                            resp.Success = true;
                            resp.Message = "Serials successfully mark sold";
                        }
                        else
                        {
                            // Only a null serial list gives this message.
                            resp.Success = false;
                            resp.Message = "No items found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Issuance bin not found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Reverses mark sold: it follows the same steps, but matches issued and picked serials and
        /// moves them into the receiving staging bin.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSalesReturnBySerials")]
        [HttpPut()]
        public async Task<JsonResult> UpdateSalesReturnBySerials(JsonItemSerialList returnList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "MarkSold",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSalesReturnBySerials"
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.IsApiAccess.ToString(), ControllerType.Bin.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = returnList.ItemSerialList;
                    var serials = await db.a_item_serial.ToListAsync();
                    var orders = await db.a_delivery_order.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Sales Return", "Incoming Sales Return: " + JsonConvert.SerializeObject(returnList));
                    }

                    var wareHouse = StandardHelper.GetWarehouse(returnList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // The flags (true, false, false) select the receiving bin. A warehouse without
                    // one ends with "Receiving bin not found".
                    var receivingBin = StandardHelper.GetStagingBinLocation(wareHouse.WarehouseId, true, false, false);
                    if (receivingBin != null)
                    {
                        if (serialList != null)
                        {
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                // Unlike mark sold, this match requires the serial to be both
                                // issued and picked, so a serial with only one of those flags
                                // fails the request.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued && x.IsPicked);
                                if (sn != null)
                                {
                                    sn.IsPicked = false;
                                    sn.IsIssued = false;
                                    // IsReceived and IsActive are set explicitly, although the
                                    // match above already required both to be true.
                                    sn.IsReceived = true;
                                    sn.IsActive = true;
                                    sn.BinId = receivingBin.BinId;
                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Sales Return", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.IsSalesReturn, sn.ItemSerialId, default(long?), default(long?), default(DateTime?));
                                    Logger.Log(compId, "Sales Return", "Serial Return [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    if (sn.IsPallet)
                                    {
                                        // Children are reset to unpicked, unissued and received,
                                        // and moved into the receiving bin.
                                        UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            // Every summary points at the receiving bin, one per item and
                            // request-bin pair. For example, item 5 sent with bins 1 and 2 gives
                            // two entries that both use the receiving bin.
                            var summaries = serialList.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new SummaryModel { Bin = receivingBin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList();
                            // The refresh is started and not awaited, so the response can return
                            // before it completes, and an exception inside it does not reach this
                            // method.
                            Task.Run(() =>
                            {
                                Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, _userService.GetUserCompanyId());
                            });

                            resp.Success = true;
                            resp.Message = "Serials successfully returned";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Receiving bin not found";
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Applies the parent's new state to every descendant serial. IsReturn true clears picked
        /// and issued and sets received, while false sets picked and issued and clears received.
        /// Each child moves to binId, and IsActive is left unchanged. Each call, including each
        /// recursive one, opens its own context and reloads all serials.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsReturn, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                // Only direct children are selected here. Deeper levels are reached through the
                // recursion below when a child is itself a pallet.
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = IsReturn ? false : true;
                    childSerial.IsIssued = IsReturn ? false : true;
                    childSerial.IsReceived = IsReturn ? true : false;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = EntityState.Modified;
                    // Saves each child before descending, so the changes made before any exception
                    // stay committed.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                    }
                }
            }
        }
    }
}
