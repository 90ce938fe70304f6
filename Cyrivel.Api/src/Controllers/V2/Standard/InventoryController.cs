/*
 * Adjusts the stored quantity of scanned item serials in one warehouse through a single PUT
 * endpoint. After an ACL check and a warehouse lookup, each scanned entry is matched against an
 * in-memory copy of the item serial table. For a match, the old quantity is taken out of the
 * warehouse, bin, zone and item-master summaries, the new quantity is saved and added back, and a
 * transaction row plus a log entry record the change. All of this runs inside one ambient
 * transaction scope that is completed only when every entry matched; the first unmatched entry
 * ends the request with a failure response.
 */
using System.Net.Http;
using System.Security.Claims;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Sync.Helpers;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Polly;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;
using System.Data.Entity;
using System.Data;
using System.Linq;
using System.Transactions;
using DateTime = System.DateTime;
using String = System.String;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    [Route("api/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class InventoryController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company id and company settings to every check,
        /// record and log call below.
        /// </summary>
        private readonly IUserService _userService;

        public InventoryController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateInventory")]
        [HttpPut]
        public async Task<JsonResult> UpdateInventory(JsonItemSerialList updateList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Each Log call below tags its entry with these four values; the client IP is read
            // again for the ACL check.
            LogHelper Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAllSerials"
            };
            try
            {
                // Access needs the UpdateInventory action under the API controller type for this
                // user, company and IP; otherwise the else branch answers Not authenticated!.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UpdateInventory.ToString(), ControllerType.API.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = updateList.ItemSerialList;
                        // The whole item serial table is read once, and the match inside the loop
                        // filters this list in memory, so each lookup walks every row.
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();
                        // A null result ends the request before any write, and the message names
                        // the requested warehouse code.
                        a_warehouse wareHouse = StandardHelper.GetWarehouse(updateList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + updateList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]", null);
                            return new JsonResult(resp);
                        }
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // A 17-digit local timestamp down to milliseconds that groups every
                        // transaction row written in this request.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        // Async flow is enabled so the ambient transaction follows the awaits
                        // inside the loop. With a null serialList nothing is adjusted and the
                        // scope is disposed without Complete.
                        using (TransactionScope scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled))
                        if (serialList != null)
                        {
                            foreach (JsonItemSerial serial in serialList)
                            {
                                 // A row matches when its bin's zone is in the requested warehouse
                                 // and its serial equals SerialNo or, when EpcNo is given, its
                                 // encoded EPC equals EpcNo. It must also be active and received,
                                 // and not picked, disposed, in transfer or disposal transit, or
                                 // missing. When several rows match, the last in list order is
                                 // used.
                                 a_item_serial sn = serials.LastOrDefault(x => {
                                    if (x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId) {
                                        if (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) {
                                            if (x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsTransferTransit && !x.IsDisposalTransit)
                                                return !x.IsMissing;
                                        }
                                    }
                                    return false;
                                 });
                                if (sn != null)
                                {
                                    // The old quantity is removed from all four summaries before
                                    // the change and the new one is added after it, so each
                                    // summary moves by the difference: old 10 and adjusted 7 give
                                    // -10 then +7, a net -3.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    // Kept only so the log entry can show the quantity before
                                    // adjustment.
                                    decimal oldQty = sn.Qty;
                                    sn.Qty = serial.AdjustedQty;
                                    db.Entry(sn).State = EntityState.Modified;
                                    // Each adjustment is saved as soon as it is made, inside the
                                    // open scope, before the next entry is matched.
                                    await db.SaveChangesAsync();
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    // Packages are recorded only for pallets, otherwise 0; a
                                    // missing remark becomes an empty string.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Inventory Adjustment", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.IsNullOrEmpty(updateList.Remark) ? string.Empty : updateList.Remark, TransactionType.InventoryAdjust, new long?(sn.ItemSerialId), new long?(), new long?(), new DateTime?());
                                    Logger.Log(compId, "Inventory Adjustment", "Serial Adjustment [Serial: " + sn.Serial + "; Adjust Qty: " + serial.AdjustedQty.ToString() + "; Old Qty: " + oldQty.ToString() + "; New Qty: " + sn.Qty.ToString() + "]", null);
                                }
                                else
                                {
                                    // Returning here skips scope.Complete, so any work enlisted in
                                    // the scope is rolled back on disposal, including adjustments
                                    // of entries matched earlier.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]", null);
                                    return new JsonResult(resp);
                                }
                            }
                            resp.Success = true;
                            resp.Message = "Scanned serials have been adjusted successfully";
                            // Reached only after every entry matched; the commit takes effect when
                            // the scope is disposed.
                            scope.Complete();
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]", null);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + resp.Message + "]", null);
            }
            return new JsonResult(resp);
        }
    }
}
