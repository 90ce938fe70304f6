/*
 * Two authenticated POST endpoints pack picked item serials: CreatePacking opens a new packing
 * record and attaches the submitted serials to it, and UpdatePacking attaches them to an existing
 * active packing found by its serial. Both check API access and resolve the warehouse. Both load
 * every item serial into memory and reject the request if any submitted serial has no match,
 * before the per-serial writes begin. For each matched serial they mark its open picking serial as
 * packed, raise the packing's TotalPackages, add a packing-serial link row and save. They then
 * record an inventory transaction, and all transactions of one request share a timestamp-based id.
 */
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Api.Middleware;
using System;
using Newtonsoft.Json;

namespace Cyrivel.Api.Controllers.V1.Standard {

    /// <summary>
    /// Routed as api/v1/Packing; IgnoreApi keeps both actions out of the generated API description.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class PackingController : ControllerBase {

        /// <summary>
        /// Source of the caller's username, user id, company id and company settings, which are
        /// read repeatedly during each request.
        /// </summary>
        private readonly IUserService _userService;

        public PackingController(IUserService userService) {
            _userService = userService;
        }

        /// <summary>
        /// Fails early with a message on missing access, an unknown warehouse, a null list or an
        /// unmatched serial; otherwise creates the packing first and then packs serials one by one,
        /// saving after each.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("CreatePacking")]
        [HttpPost]
        public async Task<JsonResult> CreatePacking(JsonItemSerialList packingList)
        {

            JsonBatchResponse resp = new JsonBatchResponse();
            // Per-request logger tagged with controller, client IP, username and action so that
            // every log line below carries the caller context.
            LogHelper Logger = new LogHelper { Controller = "Packing", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CreatePacking" };

            // Requires the Change action on the Standard controller type for this user, company
            // and IP; if it is refused, only the "Not authenticated!" response at the end is
            // produced.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Change.ToString(), JsonDataClass.ControllerType.Standard.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // One context for the whole request, so entities loaded here are the ones modified
                // and saved below, and it is disposed on every return path.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = packingList.ItemSerialList;
                    // Loads the whole item-serial table; the matching below runs as in-memory LINQ
                    // over this list, not as a database query.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();

                    // Company debug flag that gates the extra "Serial Processing" log per serial.
                    bool enableDebug = _userService.GetUserCompany().EnableDebugMode;

                    a_warehouse wareHouse = StandardHelper.GetWarehouse(packingList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + packingList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // Log entries use the company that owns the warehouse (warehouse, entity,
                    // entity group), not the caller's company id.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // A null list yields "No items found", but an empty list is not null: it
                    // passes validation, creates a packing with TotalPackages 0 and reports
                    // success.
                    if (serialList != null)
                    {
                        // A submitted serial matches a row when SerialNo equals Serial, or EpcNo
                        // is given and equals EncodedEPC, and the row is active, received, picked,
                        // not issued and sits in a bin whose zone belongs to this warehouse; the
                        // first submitted serial without such a row aborts before anything is
                        // written.
                        JsonItemSerial missingSerial = serialList.FirstOrDefault(serial => !serials.Any(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)));
                        if (missingSerial != null)
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + missingSerial.SerialNo + " not found";

                            return new JsonResult(resp);
                        }

                        // PackingSerial starts blank because it is built from the
                        // database-generated PackingId, which is not known until the first save.
                        a_packing newpacking = new a_packing
                        {
                            PackingSerial = "",
                            TotalPackages = 0,
                            IsActive = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            UpdatedBy = _userService.GetUserId(),
                            UpdatedDate = DateTime.Now,
                        };
                        db.a_packing.Add(newpacking);
                        // This save assigns PackingId, which the serial text, the link rows and
                        // the picking serials all need.
                        await db.SaveChangesAsync();

                        // Zero-pads the id to at least seven digits: PackingId 42 gives
                        // "PACK#0000042", while 12345678 keeps all eight digits as
                        // "PACK#12345678".
                        newpacking.PackingSerial = "PACK#" + newpacking.PackingId.ToString().PadLeft(7, '0');
                        db.Entry(newpacking).State = EntityState.Modified;
                        await db.SaveChangesAsync();

                        // Seventeen-digit timestamp down to milliseconds, computed once so every
                        // serial packed in this request is recorded under the same transaction id.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        foreach (JsonItemSerial serial in serialList) {

                            // Same predicate as the validation above; if several rows match (for
                            // example one by serial and another by EPC), only the first in the
                            // loaded list is used.
                            a_item_serial sn = serials.FirstOrDefault(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                            if (sn != null)
                            {
                                if (enableDebug)
                                {
                                    Logger.Log(compId, "Packing", "Serial Processing [Serial: " + sn.Serial + "]");
                                }

                                // First picking serial of this item serial that is active and
                                // picked but neither packed nor issued; if there is none, the
                                // serial is skipped silently, with no error and no change to
                                // TotalPackages.
                                a_picking_serial pickedSerial = sn.a_picking_serial.FirstOrDefault(x => x.IsActive && x.IsPicked && !x.IsPacked && !x.IsIssued);

                                if (pickedSerial != null)
                                {

                                    pickedSerial.IsPacked = true;
                                    pickedSerial.PackingId = newpacking.PackingId;
                                    pickedSerial.PackedBy = _userService.GetUserId();
                                    // Packed date reuses the packing's creation time, so all
                                    // serials in one pack share a single timestamp.
                                    pickedSerial.PackedDate = newpacking.CreatedDate;
                                    db.Entry(pickedSerial).State = EntityState.Modified;

                                    // TotalPackages counts serials actually packed, not serials
                                    // submitted: three submitted with one lacking an open picking
                                    // serial leaves the count at 2.
                                    newpacking.TotalPackages = newpacking.TotalPackages + 1;
                                    db.Entry(newpacking).State = EntityState.Modified;

                                    a_packing_serial packingSerial = new a_packing_serial {
                                        PackingId = newpacking.PackingId,
                                        PickingSerialId = pickedSerial.PickingSerialId,
                                        IsActive = true,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = newpacking.CreatedDate
                                    };

                                    db.a_packing_serial.Add(packingSerial);
                                    // Saving per serial gives packingSerial its PackingSerialId
                                    // before the transaction call below. It also means serials
                                    // already processed stay committed if a later step throws.
                                    await db.SaveChangesAsync();

                                    // Pallet serials pass their Packages count, so a pallet needs
                                    // a Packages value here; other serials pass 0, and the
                                    // quantity always comes from Qty.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Packing", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Packing, packingSerial.PackingSerialId);

                                    // The audit line reaches through item master, UOM, picking
                                    // detail, picking and order, so these related rows must exist
                                    // for each packed serial.
                                    Logger.Log(compId, "Packing", "Serial Packed [Pack No: " + newpacking.PackingSerial + ", Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Picking Order: " + pickedSerial.a_picking_detail.a_picking.RefNo + "; Shipment Order: " + pickedSerial.a_picking_detail.a_picking.a_order.RefNo + "]");

                                }


                            }
                            else
                            {
                                // Reached only when a serial has no match here, even though the
                                // same predicate passed in validation; serials packed earlier in
                                // the loop remain saved.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";

                                return new JsonResult(resp);
                            }
                        }

                        // Written once after the loop, even when no serial found an open picking
                        // serial.
                        Logger.Log(compId, "Packing", "Package created [Pack No: " + newpacking.PackingSerial + "]");

                        resp.Success = true;
                        resp.Message = "Packing done successfully";
                    }
                    else
                    {

                        resp.Success = false;
                        resp.Message = "No items found";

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
        /// Same packing flow as CreatePacking, but it adds serials to an existing packing selected
        /// by the request's Serial, and the whole body sits in a try/catch that turns any exception
        /// into a generic error.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update picking order and post picked serial")]
        [Route("UpdatePacking")]
        [HttpPost]
        public async Task<JsonResult> UpdatePacking(JsonItemSerialList packingList)
        {

            JsonBatchResponse resp = new JsonBatchResponse();
            // Created outside the try block, so a failure while building the logger is not caught
            // by the handler below.
            LogHelper Logger = new LogHelper { Controller = "Packing", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdatePacking" };
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.Change.ToString(), JsonDataClass.ControllerType.Standard.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (CyrivelDataEntities db = new CyrivelDataEntities())
                    {
                        List<JsonItemSerial> serialList = packingList.ItemSerialList;
                        List<a_item_serial> serials = await db.a_item_serial.ToListAsync();

                        bool enableDebug = _userService.GetUserCompany().EnableDebugMode;

                        if (enableDebug)
                        {
                            // In debug mode the full incoming request is logged as JSON before any
                            // validation.
                            Logger.Log(_userService.GetUserCompanyId(), "Packing", "Incoming Update Pack: " + JsonConvert.SerializeObject(packingList));
                        }

                        a_warehouse wareHouse = StandardHelper.GetWarehouse(packingList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + packingList.Warehouse.Code + " not found";
                            // Error paths log only in debug mode and use the caller's company id,
                            // because the warehouse-based company may not be known yet.
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        if (serialList != null)
                        {

                            // One 17-digit millisecond timestamp shared by all inventory
                            // transactions recorded in this update.
                            string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            // Database query for the target packing: PackingSerial equal to the
                            // request's Serial, active, and linked to at least one picking serial
                            // not yet issued. Later steps read this packing's fields, so when no
                            // packing matches, the first packed serial or the final log ends in
                            // the catch block's generic error.
                            a_packing existPackingSerial = await db.a_packing.FirstOrDefaultAsync(x => x.PackingSerial == packingList.Serial && x.IsActive && x.a_picking_serial.Any(s => !s.IsIssued));

                            // Uses the same all-or-nothing pre-check as CreatePacking, so an
                            // unmatched serial stops the request before any picking serial is
                            // changed.
                            JsonItemSerial missingSerial = serialList.FirstOrDefault(serial => !serials.Any(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)));
                            if (missingSerial != null)
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }

                            foreach (JsonItemSerial serial in serialList)
                            {

                                a_item_serial sn = serials.FirstOrDefault(x => ((x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsActive && x.IsReceived && x.IsPicked && !x.IsIssued && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                                if (sn != null)
                                {

                                    if (enableDebug)
                                    {
                                        Logger.Log(compId, "Packing", "Serial Processing [Serial: " + sn.Serial + "]");
                                    }

                                    // A serial without an open picking serial is skipped with no
                                    // error, so re-sending serials that are already packed adds
                                    // nothing.
                                    a_picking_serial pickedSerial = sn.a_picking_serial.FirstOrDefault(x => x.IsActive && x.IsPicked && !x.IsPacked && !x.IsIssued);
                                    if (pickedSerial != null)
                                    {
                                        pickedSerial.IsPacked = true;
                                        pickedSerial.PackingId = existPackingSerial.PackingId;
                                        pickedSerial.PackedBy = _userService.GetUserId();
                                        // New rows take the existing packing's original creation
                                        // time rather than the time of this update.
                                        pickedSerial.PackedDate = existPackingSerial.CreatedDate;
                                        db.Entry(pickedSerial).State = EntityState.Modified;

                                        // Adds to the stored count: a packing holding 5 that
                                        // receives 2 more packable serials ends at 7.
                                        existPackingSerial.TotalPackages = existPackingSerial.TotalPackages + 1;
                                        db.Entry(existPackingSerial).State = EntityState.Modified;

                                        a_packing_serial packingSerial = new a_packing_serial {
                                            PackingId = existPackingSerial.PackingId,
                                            PickingSerialId = pickedSerial.PickingSerialId,
                                            IsActive = true,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = existPackingSerial.CreatedDate
                                        };

                                        db.a_packing_serial.Add(packingSerial);
                                        // Saved per serial so the new link row has its id for the
                                        // transaction call, and so earlier serials stay packed if
                                        // a later one fails.
                                        await db.SaveChangesAsync();

                                        // Uses the same transaction parameters as CreatePacking,
                                        // including the requirement that pallet serials carry a
                                        // Packages value.
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Packing", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, JsonDataClass.TransactionType.Packing, packingSerial.PackingSerialId);

                                        Logger.Log(compId, "Packing", "Serial Packed [Pack No: " + existPackingSerial.PackingSerial + ", Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Picking Order: " + pickedSerial.a_picking_detail.a_picking.RefNo + "; Shipment Order: " + pickedSerial.a_picking_detail.a_picking.a_order.RefNo + "]");

                                    }

                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }


                            // Logged under the existing packing's serial text; the packing itself
                            // keeps its original serial and creation date.
                            Logger.Log(compId, "Packing", "Package Updated [Pack No: " + existPackingSerial.PackingSerial + "]");
                            resp.Success = true;
                            resp.Message = "Packing done successfully";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]");
                            }

                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception in the try block gives the caller only this generic message; the
                // exception details are logged only when the company's debug mode is on.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Packing", "Error: [" + LogHelper.GetExceptionMessage(ex) + "]");
                }
            }

            // Single exit for the success, "No items found", access-denied and exception paths;
            // the early returns above leave from inside the try.
            return new JsonResult(resp);
        }
    }
}
