/*
 * Moves serialized stock between a received state and a sold state for handheld clients.
 * UpdateMarkSoldBySerials takes received serials out of stock, and UpdateSalesReturnBySerials
 * brings issued ones back. Both check access, resolve the warehouse and load the serial table into
 * memory. They then process the submitted serials one by one: flip the state flags, move the
 * serial to a staging bin, save it, adjust the warehouse, bin, zone and company item summaries,
 * record a serial transaction under one per-request id, log it, and for pallets cascade to child
 * serials through UpdatePallet. The first serial that does not match ends the request as a
 * failure, while serials handled before it stay saved; only a fully processed batch is reported as
 * success and stored through the local data service.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    [Route("api/v2/pelvilix/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class MarkSoldController : ControllerBase
    {
        readonly IUserService _userService;
        /// <summary>
        /// Not injected; the constructor builds it, and it is used only to store the request body
        /// after a fully successful batch.
        /// </summary>
        ILocalDataService _localDataService;

        public MarkSoldController(IUserService userService)
        {
            _userService = userService;
            // Each controller instance gets its own local data service.
            _localDataService = new LocalDataService();
        }

        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateMarkSoldBySerials")]
        [HttpPut()]
        public async Task<JsonResult> UpdateMarkSoldBySerials(JsonItemSerialList soldList)
        {
            // Every branch below sets Success and Message explicitly before the response is
            // returned.
            var resp = new JsonBatchResponse();

            // Carries controller, action, client IP and user, so each Log call only supplies the
            // company id, a category and the message.
            LogHelper Logger = new LogHelper()
            {
                Controller = "MarkSold",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateMarkSoldBySerials"
            };
            // Requires UPDATE rights on the SERIAL resource for this user, company and client IP.
            // A refusal skips all database work and ends with "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UPDATE.ToString(), ControllerType.SERIAL.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = soldList.ItemSerialList;

                    // Loads every serial row; the match inside the loop filters this list in
                    // memory rather than in SQL.
                    var serials = await db.a_item_serial.ToListAsync();

                    // Resolves the request's warehouse. The not-found message reads
                    // Warehouse.Code, so the request must still carry a warehouse object.
                    var wareHouse = StandardHelper.GetWarehouse(soldList.Warehouse);
                    if (wareHouse != null)
                    {
                        // Company of the warehouse, used for success log entries; error entries
                        // use the caller's company instead.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        #region ------ UPDATE ISSUE ------
                        if (serialList != null)
                        {
                            // One id per request, 17 digits running from year down to millisecond,
                            // so every serial transaction written for this batch carries the same
                            // id.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            #region ---- UPDATE SERIAL  ----
                            foreach (var serial in serialList)
                            {
                                // A serial matches by serial number, or by encoded EPC when the
                                // request gives one. It must be received, active, in a bin of this
                                // warehouse, and neither issued nor picked, and only the first
                                // eligible row is taken. Because the in-memory row is updated, a
                                // serial listed twice no longer matches the second time and fails
                                // the request as not found.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && !x.IsIssued && !x.IsPicked);
                                if (sn != null)
                                {
                                    // Sold state sets picked and issued and clears received, the
                                    // exact inverse of what the sales return endpoint needs before
                                    // it accepts the serial.
                                    sn.IsPicked = true;
                                    sn.IsIssued = true;
                                    sn.IsReceived = false;
                                    // Kept before BinId changes, so the bin and zone decrements
                                    // hit the location the stock left and not the staging bin.
                                    var originalBin = sn.a_bin;
                                    // Moves the serial to the warehouse staging bin chosen by this
                                    // flag combination; .Value throws when the helper yields no
                                    // id.
                                    sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, false, false, true).Value;
                                    db.Entry(sn).State = EntityState.Modified;
                                    // Each serial is saved on its own, so serials handled before a
                                    // later failure in the batch stay sold.
                                    await db.SaveChangesAsync();

                                    // Each summary drops by the serial's quantity. A serial with
                                    // Qty 12 lowers the warehouse, original bin, original zone and
                                    // company item totals for its SKU and UOM by 12 each.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateBinSummary(originalBin.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(originalBin.a_zone.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                    // Records the movement under the shared transaction id. The
                                    // package count is sent only for pallets and is 0 otherwise,
                                    // so Packages must be set on any pallet serial.
                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "Mark Sold", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.MARK_SOLD,
                                        sn.ItemSerialId, null, null);

                                    Logger.Log(compId, "Mark Sold", "Serial Mark Sold [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    #region ---- UPDATE PALLET ----
                                    // Pallet children take the same sold flags and the new staging
                                    // bin; their own summaries are not adjusted here.
                                    if (sn.IsPallet)
                                    {
                                        UpdatePallet(sn.ItemSerialId, false, sn.BinId);
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // The first unmatched serial ends the request with a failure.
                                    // The message shows SerialNo even when the request was meant
                                    // to match by EPC.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            #endregion
                            // Reached only when every submitted serial matched, so the success
                            // message and the stored copy of the request cover the whole batch.
                            resp.Success = true;
                            resp.Message = "Serials successfully mark sold";

                            _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), soldList, _userService.GetUsername(), "UpdateMarkSoldBySerials");
                        }
                        else
                        {
                            // A missing serial list fails without changing any row.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        // An unknown warehouse fails before any serial is examined.
                        resp.Success = false;
                        resp.Message = "Warehouse: " + soldList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                // Error entries are written only when the caller's company has debug mode on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateSalesReturnBySerials")]
        [HttpPut()]
        public async Task<JsonResult> UpdateSalesReturnBySerials(JsonItemSerialList returnList)
        {
            var resp = new JsonBatchResponse();

            LogHelper Logger = new LogHelper()
            {
                Controller = "MarkSold",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSalesReturnBySerials"
            };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UPDATE.ToString(), ControllerType.SERIAL.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = returnList.ItemSerialList;

                    var serials = await db.a_item_serial.ToListAsync();
                    var DOs = await db.a_delivery_order.ToListAsync();
                    var PDs = await db.a_packing.ToListAsync();

                    var wareHouse = StandardHelper.GetWarehouse(returnList.Warehouse);
                    if (wareHouse != null)
                    {
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        #region ------ UPDATE ISSUE ------
                        if (serialList != null)
                        {
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            #region ---- UPDATE SERIAL  ----
                            foreach (var serial in serialList)
                            {
                                // A return is the inverse match: the serial must be active, in a
                                // bin of this warehouse, issued and picked, and not received.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued && x.IsPicked);
                                if (sn != null)
                                {
                                    // Restores the received state, so the serial becomes eligible
                                    // for the mark-sold endpoint again.
                                    sn.IsPicked = false;
                                    sn.IsIssued = false;
                                    sn.IsReceived = true;
                                    // Returned stock goes to a staging bin chosen with a different
                                    // flag combination from the one mark-sold uses.
                                    sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value;
                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // Summaries grow by the serial's quantity at the staging bin
                                    // it now sits in, so no original bin is kept. Qty 12 adds 12
                                    // to the warehouse, the staging bin, its zone and the company
                                    // item totals.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.a_zone.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                    // Uses the same per-request transaction id as the other
                                    // returns in this batch, with the return transaction type.
                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "Sales Return", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.SALES_RETURN,
                                        sn.ItemSerialId, null, null);

                                    Logger.Log(compId, "Sales Return", "Serial Return [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    #region ---- UPDATE PALLET ----
                                    if (sn.IsPallet)
                                    {
                                        // Pallet children get the received flags and the same
                                        // staging bin.
                                        UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                                    }
                                    #endregion
                                }
                                else
                                {
                                    // Serials returned earlier in the batch stay saved when a
                                    // later one is not found.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            #endregion
                            resp.Success = true;
                            resp.Message = "Serials successfully returned";

                            // Stored only after the whole list was returned.
                            _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), returnList, _userService.GetUsername(), "UpdateSalesReturnBySerials");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                            }
                        }
                        #endregion
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        #region ---- FUNCTIONS ----
        /// <summary>
        /// Applies pallet state to every serial whose ParentSerialId is the given id, then repeats
        /// for any child that is itself a pallet, so nested pallets are updated at each depth.
        /// IsReturn true sets received and clears picked and issued; false does the reverse. Each
        /// call opens its own context, loads the whole serial table, and saves each child
        /// separately.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsReturn, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var allSerials = db.a_item_serial.ToList();
                var childSerials = allSerials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    childSerial.IsPicked = IsReturn ? false : true;
                    childSerial.IsIssued = IsReturn ? false : true;
                    childSerial.IsReceived = IsReturn ? true : false;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = EntityState.Modified;
                    db.SaveChanges();
                    if (childSerial.IsPallet)
                    {
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                    }
                }
            }
        }
        #endregion

    }
}
