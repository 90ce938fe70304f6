/*
 * Applies stock quantity adjustments sent by a client to serials in one warehouse, then refreshes
 * inventory summaries for the affected item and bin pairs. The controller checks API access for
 * the caller and confirms that the warehouse belongs to the caller's company. Inside a transaction
 * scope, it sets each matched serial's quantity to the requested value, records an adjustment
 * transaction and writes a log entry. After the scope commits, it loads the requested bins with
 * their zones and passes one summary entry per item and bin pair to the summary helper.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Transactions;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Served under api/v1/Inventory and hidden from the API explorer by the settings attribute.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class InventoryController : ControllerBase
    {
        private readonly IUserService _userService;
        public InventoryController(IUserService userService)
        {
            _userService = userService;
        }
        /// <summary>
        /// Returns a batch response whose Success and Message fields report the outcome; an access
        /// check failure, an unknown warehouse or an unmatched serial each end the request with
        /// Success set to false.
        /// </summary>
        [Authorize]
        [SwaggerOperation(
         Summary = "API to login and retrieve token")]
        [Route("UpdateInventory")]
        [HttpPut]
        public async Task<JsonResult> UpdateInventory(JsonItemSerialList updateList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger gathers the caller's IP and username once, so each later Log call only
            // adds the company, category and message.
            LogHelper Logger = new LogHelper()
            {
                Controller = Enum.GetName(typeof(ControllerType), ControllerType.Data),
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = Enum.GetName(typeof(ActionType), ActionType.GetAllSerials)
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), Enum.GetName(typeof(ActionType), ActionType.UpdateInventory), Enum.GetName(typeof(ControllerType), ControllerType.Inventory), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = updateList.ItemSerialList;
                    // Every serial row is loaded, and matching is then done in memory against this
                    // list rather than by a database query per request item.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(updateList.Warehouse);
                    // A warehouse owned by another company gets the same "not found" reply as a
                    // missing one.
                    if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + updateList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // The timestamp format gives a 17-digit value running from year to
                    // milliseconds, and every adjustment in this request shares it as its
                    // transaction id.
                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    
                    // With no serial list, nothing is adjusted and the summary refresh is skipped.
                    if (serialList != null)
                    {
                        using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        {
                            foreach (var serial in serialList)
                            {
                                // A serial matches by serial number, or by encoded EPC when one is
                                // sent, but only while it sits in this warehouse and is received,
                                // active and not picked, disposed, missing or in transfer or
                                // disposal transit. LastOrDefault takes the last match in list
                                // order.
                                var sn = serials.LastOrDefault(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                                                    && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                                    && x.IsActive == true
                                                                    && x.IsReceived == true
                                                                    && x.IsPicked == false
                                                                    && x.IsDisposed == false
                                                                    && x.IsTransferTransit == false
                                                                    && x.IsDisposalTransit == false
                                                                    && x.IsMissing == false);

                                if (sn != null)
                                {
                                    var oldQty = sn.Qty;
                                    // The adjusted quantity replaces the stored quantity outright;
                                    // it is not added to it.
                                    sn.Qty = serial.AdjustedQty;
                                    db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                    // Each adjustment is saved on its own, before the next serial is
                                    // looked at, inside the scope. If a later serial is not found, the
                                    // early return leaves the scope uncompleted, so the adjustments
                                    // already saved are rolled back and the summary is not refreshed.
                                    await db.SaveChangesAsync();
                        
                                    // Pallet serials pass their package count and other serials
                                    // pass 0, together with the new quantity and the remark, or an
                                    // empty string when no remark is given.
                                    Cyrivel.Core.Helpers.InventoryHelper.UpdateSerialTransaction(transactionId, "Inventory Adjustment",
                                    sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                    string.IsNullOrEmpty(updateList.Remark) ? string.Empty : updateList.Remark, JsonDataClass.TransactionType.InventoryAdjustment, sn.ItemSerialId);

                                    Logger.Log(compId, "Inventory Adjustment", "Serial Adjustment [Serial: " + sn.Serial + "; Adjust Qty: " + serial.AdjustedQty + "; Old Qty: " + oldQty + "; New Qty: " + sn.Qty + "]");
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }
                            }
                            // Changes are committed only when the scope is disposed after this
                            // call, so every serial in the list must match for any adjustment to
                            // persist.
                            scope.Complete();
                        }
                        resp.Success = true;
                        resp.Message = "Scanned serials have been adjusted successfully";

                        // The summary refresh runs after the commit on a separate connection
                        // through Dapper, so it sees the adjusted quantities.
                        using (var dbConnx = new CyrivelDataEntities().Database.Connection)
                        {
                            var summaryModelList = new List<SummaryModel>();
                            // splitOn ZoneId maps the columns from ZoneId onward to the zone,
                            // which is then attached to its bin.
                            var bins = dbConnx.Query<a_bin, a_zone, a_bin>(@"select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds", (bin, zone) => {
                            bin.a_zone = zone;
                            return bin;
                        }, new { BinIds = updateList.ItemSerialList.Select(x => x.BinId) }, splitOn: "ZoneId").ToList();
                    
                            // Request items are grouped by item and bin, using the BinId sent by
                            // the client. For example, two items for item 5 in bin 10 and one for
                            // item 5 in bin 11 give two summary entries. A bin id with no row
                            // leaves Bin null.
                            summaryModelList.AddRange((updateList.ItemSerialList.GroupBy(x => new
                        {
                            x.ItemMasterId,
                            x.BinId
                        }).Select(f => new SummaryModel { Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId), ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList()));
                            
                    
                            if (summaryModelList != null && summaryModelList.Count > 0)
                            {
                                Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaryModelList, _userService.GetUserCompanyId());
                            }                        }
                    }
                }
            }
            else
            {
                // Reached when the access check fails for this user, company, action, controller
                // and IP.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }
    }
}
