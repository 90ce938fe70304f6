/*
 * Assigns picked item serials to a packing record through two authorized POST endpoints: one
 * creates a new packing and the other adds to an existing packing. Both check API access, resolve
 * the warehouse, load the item serials, and reject the request if any submitted serial is not
 * eligible. Then, for each serial, they mark its open picking record as packed, add a
 * packing-serial row, record an inventory transaction through InventoryHelper and log the result.
 * Each serial's changes are saved separately, so work saved before a failure stays saved. Results,
 * including caught exceptions, are reported through a JsonBatchResponse's Success and Message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Routes resolve to api/v2/Packing/CreatePacking and api/v2/Packing/UpdatePacking, and the
    /// controller is excluded from the API explorer.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PackingController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company id and company settings for access
        /// checks, audit fields and logging.
        /// </summary>
        private readonly IUserService _userService;
        public PackingController(IUserService userService) => _userService = userService;

        /// <summary>
        /// Creates a new packing record and attaches every eligible picked serial in the request to
        /// it.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreatePacking"), HttpPost]
        public async Task<JsonResult> CreatePacking(JsonItemSerialList packingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Built before the try block, so it is in place for every log call below, including
            // the one in the catch.
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Packing", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),Username = _userService.GetUsername(), Action = "CreatePacking" };
            try
            {
                // Access is checked as a Create action on the Transaction controller type for this
                // user, company and client IP; a refusal is answered as "Not authenticated!".
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Transaction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = packingList.ItemSerialList;
                        // Loads the whole item-serial set once, and every serial lookup below
                        // filters this in-memory list.
                        var serials = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(packingList.Warehouse);
                        // An unknown warehouse ends the request before any record is written.
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + packingList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                            return new JsonResult(resp);
                        }
                        // Success logs use the warehouse's company id, while error logs use the
                        // calling user's company id.
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        if (serialList != null)
                        {
                            // Validates the whole list before anything is saved. A serial matches
                            // by SerialNo, or by EncodedEPC when EpcNo is given, and must be
                            // active, received, picked, not issued and in a bin whose zone belongs
                            // to this warehouse. The first request serial with no match is
                            // reported, and no packing is created.
                            var missingSerial = serialList.FirstOrDefault(s => !serials.Any(x => ((x.Serial == s.SerialNo || (s.EpcNo != null && x.EncodedEPC == s.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                                return new JsonResult(resp);
                            }
                            a_packing newpacking = new a_packing
                            {
                                PackingSerial = "",
                                TotalPackages = 0,
                                IsActive = true,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                UpdatedBy = _userService.GetUserId(),
                                UpdatedDate = DateTime.Now
                            };
                            db.a_packing.Add(newpacking);
                            // The first save assigns PackingId, which the packing serial below is
                            // built from.
                            await db.SaveChangesAsync();
                            // Example: PackingId 42 becomes "PACK#0000042"; ids longer than seven
                            // digits are not padded or cut.
                            newpacking.PackingSerial = "PACK#" + newpacking.PackingId.ToString().PadLeft(7, '0');
                            db.Entry(newpacking).State = System.Data.Entity.EntityState.Modified;
                            // Second save stores the PackingSerial built from the assigned id.
                            await db.SaveChangesAsync();
                            // One timestamp string down to milliseconds is shared as the
                            // transaction id by all serials in this request.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            foreach (var serial in serialList)
                            {
                                var sn = serials.FirstOrDefault(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(compId, "Packing", "Serial Processing [Serial: " + sn.Serial + "]"); }
                                    // Takes the serial's first active, picked picking record that
                                    // is not yet packed or issued. If the same serial is sent
                                    // twice, its record is already marked packed the second time,
                                    // so nothing is found and it is skipped without error.
                                    var pickedSerial = sn.a_picking_serial.FirstOrDefault(x => x.IsActive && x.IsPicked && !x.IsPacked && !x.IsIssued);
                                    if (pickedSerial != null)
                                    {
                                        pickedSerial.IsPacked = true;
                                        pickedSerial.PackingId = newpacking.PackingId;
                                        pickedSerial.PackedBy = _userService.GetUserId();
                                        // The packed date and the packing-serial date reuse the
                                        // packing's creation time, so all serials in one packing
                                        // share it.
                                        pickedSerial.PackedDate = newpacking.CreatedDate;
                                        db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                        // TotalPackages counts only serials actually packed here,
                                        // not the number of serials submitted.
                                        newpacking.TotalPackages++;
                                        db.Entry(newpacking).State = System.Data.Entity.EntityState.Modified;
                                        //Create Packing Serial
                                        a_packing_serial packingSerial = new a_packing_serial
                                        {
                                            PackingId = newpacking.PackingId,
                                            PickingSerialId = pickedSerial.PickingSerialId,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = newpacking.CreatedDate,
                                        };
                                        db.a_packing_serial.Add(packingSerial);
                                        // Saving per serial persists the picking update, the
                                        // packing-serial row and the new total together. The save
                                        // must precede the transaction call, which needs the
                                        // generated PackingSerialId.
                                        await db.SaveChangesAsync();
                                        //Create Serial Transaction
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Packing", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.Packing, packingSerial.PackingSerialId);
                                        // Written on every pack regardless of debug mode, and it
                                        // follows navigation from the picking record to its
                                        // picking and order references.
                                        Logger.Log(compId, "Packing", "Serial Packed [Pack No: " + newpacking.PackingSerial + ", Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Picking Order: " + pickedSerial.a_picking_detail.a_picking.RefNo + "; Shipment Order: " + pickedSerial.a_picking_detail.a_picking.a_order.RefNo + "]");
                                    }
                                }
                                else
                                {
                                    // Uses the same predicate as the up-front validation over the
                                    // same list, so this branch applies only if the two checks
                                    // disagree; serials packed earlier in the loop stay saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                                    return new JsonResult(resp);
                                }
                            }
                            Logger.Log(compId, "Packing", "Package created [Pack No: " + newpacking.PackingSerial + "]");
                            resp.Success = true;
                            resp.Message = "Packing done successfully";
                        }
                        else
                        {
                            // A missing ItemSerialList is reported as an error; an empty list
                            // passes validation and still creates a packing with zero packages.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed response carrying the exception message, and
                // changes already saved are not rolled back.
                resp.Success = false;
                resp.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Adds eligible picked serials to an existing packing named by packingList.Serial instead
        /// of creating one.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePacking"), HttpPost]
        public async Task<JsonResult> UpdatePacking(JsonItemSerialList packingList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            Cyrivel.Core.Helpers.LogHelper Logger = new Cyrivel.Core.Helpers.LogHelper() { Controller = "Packing", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdatePacking" };
            try
            {
                // Uses the same access check, with the Create action, as the create endpoint.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Transaction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = packingList.ItemSerialList;
                        var serials = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(packingList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + packingList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                            return new JsonResult(resp);
                        }
                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        if (serialList != null)
                        {
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                            // The packing must match the requested serial, be active and already
                            // hold at least one picking serial that is not issued, so a packing
                            // with no linked picking serials is not found here.
                            var existPackingSerial = await db.a_packing.FirstOrDefaultAsync(x => (x.PackingSerial == packingList.Serial && x.IsActive && x.a_picking_serial.Any(s => !s.IsIssued)));
                            // Same eligibility rule and up-front rejection as in CreatePacking.
                            var missingSerial = serialList.FirstOrDefault(s => !serials.Any(x => ((x.Serial == s.SerialNo || (s.EpcNo != null && x.EncodedEPC == s.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                                return new JsonResult(resp);
                            }
                            foreach (var serial in serialList)
                            {
                                var sn = serials.FirstOrDefault(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(compId, "Packing", "Serial Processing [Serial: " + sn.Serial + "]"); }
                                    var pickedSerial = sn.a_picking_serial.FirstOrDefault(x => x.IsActive && x.IsPicked && !x.IsPacked && !x.IsIssued);
                                    if (pickedSerial != null)
                                    {
                                        pickedSerial.IsPacked = true;
                                        // Packed serials join the existing packing and take its
                                        // original creation time as their packed date.
                                        pickedSerial.PackingId = existPackingSerial.PackingId;
                                        pickedSerial.PackedBy = _userService.GetUserId();
                                        pickedSerial.PackedDate = existPackingSerial.CreatedDate;
                                        db.Entry(pickedSerial).State = System.Data.Entity.EntityState.Modified;
                                        // Increments the existing total, so it keeps counting
                                        // across calls.
                                        existPackingSerial.TotalPackages++;
                                        db.Entry(existPackingSerial).State = System.Data.Entity.EntityState.Modified;
                                        //Create Packing Serial
                                        a_packing_serial packingSerial = new a_packing_serial
                                        {
                                            PackingId = existPackingSerial.PackingId,
                                            PickingSerialId = pickedSerial.PickingSerialId,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = existPackingSerial.CreatedDate,
                                        };
                                        db.a_packing_serial.Add(packingSerial);
                                        // Each serial is saved on its own before its inventory
                                        // transaction is recorded.
                                        await db.SaveChangesAsync();
                                        //Create Serial Transaction
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Packing", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "", TransactionType.Packing, packingSerial.PackingSerialId);
                                        Logger.Log(compId, "Packing", "Serial Packed [Pack No: " + existPackingSerial.PackingSerial + ", Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Picking Order: " + pickedSerial.a_picking_detail.a_picking.RefNo + "; Shipment Order: " + pickedSerial.a_picking_detail.a_picking.a_order.RefNo + "]");
                                    }
                                }
                                else
                                {
                                    // Reached only if the in-loop lookup disagrees with
                                    // validation; serials handled earlier stay saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                                    return new JsonResult(resp);
                                }
                            }
                            // Logged after all serials are processed, naming the existing pack
                            // number.
                            Logger.Log(compId, "Packing", "Package Updated [Pack No: " + existPackingSerial.PackingSerial + "]");
                            resp.Success = true;
                            resp.Message = "Packing done successfully";
                        }
                        else
                        {
                            // A missing ItemSerialList ends the request without touching the
                            // packing.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]"); }
                }
            }
            catch (Exception ex)
            {
                // The exception message is returned as the response message.
                resp.Success = false;
                resp.Message = ex.Message;
            }
            return new JsonResult(resp);
        }
    }
}
