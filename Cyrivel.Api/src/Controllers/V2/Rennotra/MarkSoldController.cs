/*
 * Exposes three PUT endpoints that change the stock state of serial-tracked items in one warehouse
 * of the caller's company, each behind an ACL check for Edit on Receiving. Mark-sold and
 * sales-return look up each requested serial by serial number or EPC, flip its picked, issued and
 * received flags, and move it to a staging bin. They then save it, adjust the warehouse, bin, zone
 * and item-master summaries, and record a serial transaction. Pallet serials then cascade the same
 * flags and bin to their children through the recursive UpdatePallet. The third endpoint hands the
 * list to Receiving and, when a company parameter is set, posts the EPCs to POCApi.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Data.Model;
using System.Data.Entity;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.Development;
using JsonDataClass.Development;

namespace Cyrivel.Api.Controllers.V2.Rennotra
{
    /// <summary>
    /// Routes resolve under api/v2/rennotra/MarkSold, and IgnoreApi keeps these endpoints out of
    /// generated API explorer and Swagger documents.
    /// </summary>
    [Route("api/v2/rennotra/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class MarkSoldController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, company id, user id and company settings; the endpoints
        /// read identity through it, not from the request body.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// Created in the constructor rather than injected; used only after a successful batch to
        /// store the request payload with the caller's identity.
        /// </summary>
        private ILocalDataService _localDataService;

        public MarkSoldController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
        }

        #region MARK SOLD BY SERIAL

        /// <summary>
        /// Marks each listed serial as sold out of the given warehouse. It returns Success false
        /// with a message on ACL failure, an unknown or foreign warehouse, a null list, or the
        /// first unmatched serial, and Success true otherwise. An empty but non-null list skips the
        /// loop and still reports success and saves local data.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Microsoft.AspNetCore.Mvc.Route("UpdateMarkSoldBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateMarkSoldBySerials(JsonItemSerialList soldList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // The logger carries controller, client IP, user and action, so each Log call below
            // only passes company, category and text.
            LogHelper Logger = new LogHelper { Controller = "MarkSold", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateMarkSoldBySerials" };

            // On failure no database context is opened and nothing is changed.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) == true)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = soldList.ItemSerialList;
                    // The whole serial table is read into memory once, and matching below runs
                    // over this list. Each lookup in the loop therefore sees the flag changes
                    // already made to entities tracked by this same context.
                    var serials = await db.a_item_serial.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(soldList.Warehouse);
                    // A warehouse belonging to another company gets the same "not found" reply as
                    // a missing one.
                    if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + soldList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // Because the check above returned otherwise, this equals the caller's company
                    // id.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        // One id for the whole batch. The format gives 17 digits (4 for the year,
                        // 2 each for month, day, hour, minute and second, 3 for milliseconds), and
                        // every serial in this request is recorded under it.
                        string transactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            // Matches by serial number, or by EPC when one is supplied. The serial
                            // must be received, active, in a bin of this warehouse, and neither
                            // issued nor picked. A serial already sold does not match. If the same
                            // serial appears twice in one request, the second occurrence fails,
                            // since the first already set IsIssued on the tracked entity.
                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued == false && x.IsPicked == false);
                            if (sn != null)
                            {
                                sn.IsPicked = true;
                                sn.IsIssued = true;
                                sn.IsReceived = false;
                                // The bin is captured before BinId is reassigned, so the bin and
                                // zone decrements below hit the location the serial left, not the
                                // staging bin.
                                var originalBin = sn.a_bin;
                                // Picks the warehouse staging bin chosen by the flag combination
                                // false, false, true; .Value throws if the helper returns null.
                                sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, false, false, true).Value;
                                db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                // Saved per serial, before the summaries. A later not-found serial
                                // returns early, but serials already processed in this loop stay
                                // saved with their summaries adjusted.
                                await db.SaveChangesAsync();

                                // Each summary is decremented by the serial's Qty. For example, a
                                // serial with Qty 12 lowers its warehouse, bin, zone and company
                                // totals for that item and UOM by 12.
                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                InventoryHelper.UpdateBinSummary(originalBin.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                InventoryHelper.UpdateZoneSummary(originalBin.a_zone.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                // Packages are counted only for pallets; a non-pallet serial
                                // records 0 packages next to its Qty.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Mark Sold", sn.ItemSerialId, (sn.IsPallet == true ? sn.Packages.Value : 0), sn.Qty,
                                    wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.MarkSold, id: sn.ItemSerialId);

                                Logger.Log(compId, "Mark Sold", "Serial Mark Sold [Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                // Update parent pallet
                                if (sn.IsPallet)
                                    UpdatePallet(sn.ItemSerialId, false, sn.BinId);
                            }
                            else
                            {
                                // The first serial that fails to match ends the request with its
                                // serial number in the message; the remaining serials are not
                                // examined.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                return new JsonResult(resp);
                            }
                        }
                        resp.Success = true;
                        resp.Message = "Serials successfully mark sold";
                        // Only a fully successful batch stores the original request, tagged with
                        // the action name.
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), soldList, _userService.GetUsername(), "UpdateMarkSoldBySerials");
                    }
                    else
                    {
                        // A null list is reported as an error, unlike an empty one.
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Reverses a mark-sold. The serial must be active, not received, issued and picked in this
        /// warehouse. It becomes received, unpicked and unissued, moves to the staging bin chosen
        /// by flags true, false, false, and the summaries grow by its Qty. Responses, batching and
        /// the early return on the first unmatched serial follow UpdateMarkSoldBySerials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Microsoft.AspNetCore.Mvc.Route("UpdateSalesReturnBySerials")]
        [HttpPut]
        public async Task<JsonResult> UpdateSalesReturnBySerials(JsonItemSerialList returnList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "MarkSold", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateSalesReturnBySerials" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) == true)
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = returnList.ItemSerialList;
                    var serials = await db.a_item_serial.ToListAsync();
                    var deliveryOrders = await db.a_delivery_order.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();
                    var wareHouse = StandardHelper.GetWarehouse(returnList.Warehouse);
                    if (wareHouse == null || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + returnList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    if (serialList != null)
                    {
                        string transactionId = System.DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            // The three state flags are the exact inverse of the mark-sold match,
                            // so only a serial in the sold state can be returned, and a second
                            // return of it in one request fails.
                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived == false && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.IsIssued && x.IsPicked);
                            if (sn != null)
                            {
                                sn.IsPicked = false;
                                sn.IsIssued = false;
                                sn.IsReceived = true;
                                sn.BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false).Value;
                                db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                await db.SaveChangesAsync();

                                // Summaries are increased here. The bin summary uses the new
                                // BinId, the staging bin the serial has just been moved into.
                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                InventoryHelper.UpdateZoneSummary(sn.a_bin.a_zone.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Sales Return", sn.ItemSerialId, (sn.IsPallet == true ? sn.Packages.Value : 0), sn.Qty,
                                    wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.SalesReturn, id: sn.ItemSerialId);

                                Logger.Log(compId, "Sales Return", "Serial Return [Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                // Update parent pallet
                                if (sn.IsPallet)
                                    UpdatePallet(sn.ItemSerialId, true, sn.BinId);
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                                return new JsonResult(resp);
                            }
                        }
                        resp.Success = true;
                        resp.Message = "Serials successfully returned";
                        _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), returnList, _userService.GetUsername(), "UpdateSalesReturnBySerials");
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Issuance", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// After the ACL check, delegates the bin update to Receiving.UpdateRennotraSerialBin and
        /// then sets Success true; this method does not inspect the list itself.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Microsoft.AspNetCore.Mvc.Route("UpdateRennotraSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateRennotraSerialBin(JsonItemSerialList putawayList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateRennotraSerialBin" };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()) == true)
            {
                Receiving.UpdateRennotraSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), putawayList);

                // When the company's IsPOCRennotra parameter is true, the EPC numbers of all
                // listed serials are posted through POCApi with Outbound as both line and process.
                bool isPOC = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.IsPOCRennotra);
                if (isPOC)
                {
                    // An exception while building or posting the payload is caught here, so the
                    // response still reports success.
                    try
                    {
                        var postApi = new POCApi();
                        var jfSol = new LeatherWare
                        {
                            line = "Outbound",
                            process = "Outbound",
                            EPCs = putawayList.ItemSerialList.Select(s => s.EpcNo).ToList()
                        };
                        var jfSolResp = await postApi.Posting(_userService.GetUserCompanyId(), _userService.GetUserId(), "Outbound", jfSol);
                    }
                    catch (Exception ex)
                    {
                    }
                }
                resp.Success = true;
                resp.Message = "Serials succesfully returned";



            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Sales Return", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Propagates a pallet's new state to every serial whose ParentSerialId is the pallet's id,
        /// and recursively to the children of child pallets. IsReturn true gives received, not
        /// picked and not issued; false gives the sold state. Each child also moves to binId, the
        /// parent's staging bin, but gets no summary or transaction update here.
        /// </summary>
        private void UpdatePallet(long serialId, bool IsReturn, int binId)
        {
            // Opens its own context, separate from the caller's, after the parent has been saved;
            // each recursive call opens another and reloads the serial table.
            using (var db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                foreach (var childSerial in childSerials)
                {
                    // Both ternaries reduce to the negation of IsReturn for picked and issued.
                    childSerial.IsPicked = IsReturn == true ? false : true;
                    childSerial.IsIssued = IsReturn == true ? false : true;
                    childSerial.IsReceived = IsReturn;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    // Each child is saved before the recursion, so a nested pallet is updated
                    // before its own children.
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                        UpdatePallet(childSerial.ItemSerialId, IsReturn, binId);
                }
            }
        }

        #endregion
    }
}
