/*
 * Exposes two authorised endpoints that group received, in-stock item serials into pallet serials
 * and take them out again, keeping each pallet's quantity and package count in step. Each request
 * passes an access check, resolves its warehouse, loads every item serial row into memory and
 * validates all requested serials before any write. CreatePallet builds a new pallet serial from
 * the first child and links each child to it. UpdatePallet either adds children to an existing
 * pallet or detaches them from their current one, walking up the chain of parent pallets to adjust
 * totals. Every move writes a serial transaction record and a log entry.
 */
using System;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;
using System.Linq;
using System.Data.Entity;
using System.Collections.Generic;
using Cyrivel.Api.Services;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Hidden from the generated API description; both actions share the same shape: ACL check,
    /// warehouse lookup, up-front validation of all serials, then a per-serial loop that saves
    /// after each change, so a failure part way leaves earlier serials already saved.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/v1/[controller]")]
    [ApiController]
    public class PalletController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's name, id and company for the ACL check, audit fields such as
        /// CreatedBy, transaction records and the debug-mode switch.
        /// </summary>
        private readonly IUserService _userService;
        public PalletController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Creates one pallet serial and attaches every listed serial to it; the pallet row is only
        /// created when the first valid child is reached, because it copies that child's bin, item
        /// master and UOM.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPost]
        [Route("CreatePallet")]
        [Authorize]
        public async Task<JsonResult> CreatePallet([FromBody] JsonItemSerialList palletizeList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Carries controller, action, client IP and user so each Logger.Log call below only
            // needs the company id, category and text.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Pallet",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePallet"
            };

            // Extended security validation
            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                _userService.GetUserCompanyId(), ActionType.Upd.ToString(),
                ControllerType.Standard.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = palletizeList.ItemSerialList;

                    // Loads the whole serial table once; every lookup below filters this in-memory
                    // list, so changes made to an entity in one iteration are seen by later
                    // iterations.
                    var serials = await db.a_item_serial.ToListAsync();
                    a_warehouse wareHouse =
                        StandardHelper.GetWarehouse(palletizeList.Warehouse);
                    // An unknown warehouse ends the request before any write, with its code in the
                    // message.
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + palletizeList.Warehouse.Code +
                                       " not found";
                        return new JsonResult(resp);
                    }
                    // Company id taken from the warehouse's entity group; it is used for the log
                    // entries, not the caller's own company.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serialList != null)
                    {
                        // Placeholder pallet row: "0" serial and EPC, zero quantity and packages,
                        // flagged as a received, active pallet; serial, EPC, bin, item master and
                        // UOM are filled in when the first child is processed.
                        a_item_serial palletSerial = new a_item_serial()
                        {
                            Serial = "0",
                            EncodedEPC = "0",
                            IsReceived = true,
                            CreatedBy = _userService.GetUserId(),
                            CreatedDate = DateTime.Now,
                            Qty = 0,
                            PrintedCount = 0,
                            Packages = 0,
                            IsActive = true,
                            IsPallet = true,
                        };
                        // One 17-digit timestamp id (year, month, day, hour, minute, second,
                        // millisecond) shared by every transaction record of this request,
                        // grouping them as one operation.
                        string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // Confirm every serial is available before anything is saved
                        JsonItemSerial missingSerial = serialList.FirstOrDefault(serial => !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                            && x.IsReceived && x.IsActive && !x.IsPicked && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsWriteOff && !x.IsDisposalTransit && !x.IsWriteOffTransit
                            && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ParentSerialId == null));
                        // The first serial that is not a free, in-stock, unpalletized serial in
                        // this warehouse rejects the whole request before anything is saved; a
                        // serial is matched by serial number, or by EPC when one is given.
                        if (missingSerial != null)
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                            return new JsonResult(resp);
                        }

                        foreach (JsonItemSerial serial in serialList)
                        {
                            // Retrieve item master only if the same warehouse, 
                            // in stock, not being deleted
                            a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo
                                || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                && x.IsReceived
                                && x.IsActive
                                && x.IsPicked == false
                                && x.IsIssued == false
                                && x.IsMissing == false
                                && x.IsDisposed == false
                                && x.IsWriteOff == false
                                && x.IsDisposalTransit == false
                                && x.IsWriteOffTransit == false
                                && x.IsActive
                                && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                && x.ParentSerialId == null);
                            if (sn != null)
                            {
                                if (sn.ParentSerialId != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " has been palletized";
                                    return new JsonResult(resp);
                                }
                                else
                                {
                                    // Create single serial for pallet
                                    if (palletSerial.BinId == 0)
                                    {
                                        // Pallet will take the child serial's bin
                                        palletSerial.BinId = sn.BinId;
                                        palletSerial.ItemMasterId = sn.ItemMasterId;
                                        palletSerial.ItemUomId = sn.ItemUomId;
                                        db.a_item_serial.Add(palletSerial);
                                        // The pallet is saved first so it gets its ItemSerialId,
                                        // which both its visible serial and its EPC are built
                                        // from.
                                        await db.SaveChangesAsync();

                                        // Create a unique EPC for this pallet serial
                                        var snNumber = palletSerial.ItemSerialId;
                                        // Visible pallet serial is "A" plus the id padded to seven
                                        // digits; for id 42 this gives "A0000042".
                                        palletSerial.Serial =
                                            "A" + snNumber.ToString().PadLeft(7, '0');

                                        epcEncoder epc = new epcEncoder();

                                        // EPC source is prefix, reference and the id padded to the
                                        // template's EPCDigit width, joined by dots; for EPCDigit
                                        // 9 and id 42 the last part is "000000042". The template
                                        // comes from the first child's item master.
                                        string encodeEpc =
                                            $"{sn.a_item_master.a_printing_template.EPCPrefix}" +
                                            $".{sn.a_item_master.a_printing_template.EPCRef}" +
                                            $".{snNumber.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0')}";

                                        epc.epcEncoder7(encodeEpc);
                                        // BitConverter.ToString writes bytes as "AB-CD-...";
                                        // removing the dashes leaves a plain hex string for
                                        // EncodedEPC.
                                        string encHexStrOne = BitConverter.ToString(epc.epcData).Replace("-", string.Empty);
                                        palletSerial.EncodedEPC = encHexStrOne;
                                        
                                        db.Entry(palletSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }

                                    // Each child adds one package and its own quantity; for
                                    // children of Qty 5 and 3 the pallet ends with Packages 2 and
                                    // Qty 8.
                                    palletSerial.Packages = palletSerial.Packages + 1;
                                    palletSerial.Qty = palletSerial.Qty + sn.Qty;
                                    db.Entry(palletSerial).State = EntityState.Modified;
                                    // Tagging pallet serial to child
                                    sn.ParentSerialId = palletSerial.ItemSerialId;
                                    // Update child serial bin to pallet serial bin
                                    sn.BinId = palletSerial.BinId;
                                    db.Entry(sn).State = EntityState.Modified;
                                    // Saved per child, so the pallet's running totals and each
                                    // child link are written as the loop goes.
                                    await db.SaveChangesAsync();

                                    // Update child serial transaction
                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "Palletization", sn.ItemSerialId,
                                        sn.IsPallet ? sn.Packages.Value : 0,
                                        sn.Qty, wareHouse.WarehouseId,
                                        _userService.GetUserId(), string.Empty,
                                        TransactionType.Pal, sn.ItemSerialId,
                                        null, palletSerial.ItemSerialId);

                                    Logger.Log(compId, "Palletization", "Serial Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + palletSerial.Qty.ToString() + " Child Serial: " + sn.Serial + "; Child Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                }
                            }
                            else
                            {
                                // Return invalid serial
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        
                        // Reached only when every listed serial was attached; an empty list also
                        // ends here and reports success with the placeholder "0" serial and no
                        // pallet row created.
                        Logger.Log(compId, "Palletization", "Pallet created [Pallet Serial: " + palletSerial.Serial + "]");
                        resp.Success = true;
                        resp.Message = "Pallatized successfully";
                    }
                    else
                    {
                        // A request with no ItemSerialList does nothing and reports failure.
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
        /// Moves listed serials into or out of pallets depending on IsPalletize: when true each
        /// serial is added to the existing pallet named by the request's Serial, when false each
        /// serial is detached from whatever pallet holds it. Totals of every enclosing pallet up
        /// the parent chain are adjusted.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [HttpPut]
        [Route("UpdatePallet")]
        [Authorize]
        public async Task<JsonResult> UpdatePallet([FromBody] JsonItemSerialList palletizeList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Pallet",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdatePallet"
            };

            // Extended security validation
            if (AclHelper.hasApiAccess(_userService.GetUsername(),
                _userService.GetUserCompanyId(), ActionType.Upd.ToString(),
                 ControllerType.Standard.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    List<JsonItemSerial> serialList = palletizeList.ItemSerialList;

                    // Whole serial table in memory, as in CreatePallet; later lookups and
                    // parent-chain walks see edits made earlier in the same request.
                    var serials = await db.a_item_serial.ToListAsync();
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(palletizeList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + palletizeList.Warehouse.Code +
                                       " not found";
                        return new JsonResult(resp);
                    }
                    // Company for log entries; the debug-mode error logs below use the caller's
                    // company instead.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    if (serialList != null)
                    {
                        var dt = DateTime.Now;
                        // Shared 17-digit timestamp id grouping all transaction records written by
                        // this request.
                        string transactionId = dt.ToString("yyyyMMddHHmmssfff");

                        // Confirm every serial is found before anything is saved
                        JsonItemSerial missingSerial = serialList.FirstOrDefault(serial => !serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                            && x.IsReceived && x.IsActive && !x.IsPicked && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsWriteOff && !x.IsDisposalTransit && !x.IsWriteOffTransit
                            && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));
                        if (missingSerial != null)
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + missingSerial.SerialNo + " not found";
                            return new JsonResult(resp);
                        }

                        foreach (JsonItemSerial serial in serialList)
                        {
                            a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo
                                    || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                    && x.IsReceived
                                    && x.IsActive
                                    && x.IsPicked == false
                                    && x.IsIssued == false
                                    && x.IsMissing == false
                                    && x.IsDisposed == false
                                    && x.IsWriteOff == false
                                    && x.IsDisposalTransit == false
                                    && x.IsWriteOffTransit == false
                                    && x.IsActive
                                    && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                            if (sn != null)
                            {
                                // Per-serial trace logging only when the caller's company has
                                // debug mode switched on.
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    // Log all processes if enabled
                                    Logger.Log(compId, "Update Pallet", "Serial Processing [Serial: " + sn.Serial + "]");
                                }

                                if (palletizeList.IsPalletize)
                                {
                                    // A serial already in a pallet must be de-palletized first; it
                                    // cannot move straight from one pallet to another.
                                    if (sn.ParentSerialId != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " is in pallet";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            // Log all processes if enabled
                                            Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                                        }
                                        return new JsonResult(resp);
                                    }

                                    // Retrieve item master only if the same warehouse and
                                    // source serial type is in stock
                                    var palletSerial = serials.FirstOrDefault(x => x.Serial == palletizeList.Serial
                                        && x.IsReceived
                                        && x.IsActive
                                        && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                        && x.IsPallet == true);
                                    
                                    if (palletSerial == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Pallet: " + palletizeList.Serial + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            // Log all processes if enabled
                                            Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                                        }
                                        return new JsonResult(resp);
                                    }

                                    if (sn.ParentSerialId != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " has been palletized";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            // Log all processes if enabled
                                            Logger.Log(_userService.GetUserCompanyId(), "Palletization", "Error: [" + resp.Message + "]");
                                        }
                                        return new JsonResult(resp);
                                    }

                                    // A serial cannot be placed into itself or into a pallet it contains
                                    long? ancestorId = palletSerial.ItemSerialId;
                                    while (ancestorId != null && ancestorId != sn.ItemSerialId)
                                    {
                                        ancestorId = serials.FirstOrDefault(x => x.ItemSerialId == ancestorId)?.ParentSerialId;
                                    }
                                    if (ancestorId != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " cannot be palletized into pallet " + palletizeList.Serial;
                                        return new JsonResult(resp);
                                    }

                                    // Only the direct pallet gains a package; its quantity grows
                                    // by the child's quantity.
                                    palletSerial.Packages = 0
                                        + palletSerial.Packages + 1;
                                    palletSerial.Qty = palletSerial.Qty + sn.Qty;

                                    // Every pallet enclosing the target also gains the child's
                                    // quantity but no package. Example: adding Qty 5 to P inside Q
                                    // raises P.Qty and Q.Qty by 5 each, and only P.Packages by 1.
                                    long? parentId = null;
                                    if (palletSerial.ParentSerialId != null)
                                    {
                                        parentId = palletSerial.ParentSerialId;
                                    }
                                    while (parentId != null)
                                    {
                                        var parentSerial = serials.FirstOrDefault(x =>
                                            x.ItemSerialId == parentId);
                                        parentSerial.Qty = parentSerial.Qty + sn.Qty;
                                        // An enclosing pallet stays active only while it still
                                        // counts at least one package.
                                        parentSerial.IsActive = parentSerial.Packages == 0 ? false : true;
                                        db.Entry(parentSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        if (parentSerial.ParentSerialId != null)
                                        {
                                            parentId = parentSerial.ParentSerialId;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    // Two records per move: one for the child entering the pallet
                                    // and one for the pallet with its new package count and
                                    // quantity.
                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "Palletization", sn.ItemSerialId,
                                        sn.IsPallet ? sn.Packages.Value : 0,
                                        sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        string.Empty, TransactionType.Pal, sn.ItemSerialId,
                                        null, palletSerial.ItemSerialId);

                                    Logger.Log(compId, "Palletization", "Serial Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + palletSerial.Qty.ToString() + " Child Serial: " + sn.Serial + "; Child Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "Palletization", palletSerial.ItemSerialId,
                                        palletSerial.IsPallet ? palletSerial.Packages.Value : 0,
                                        palletSerial.Qty,
                                        wareHouse.WarehouseId, _userService.GetUserId(), string.Empty,
                                        TransactionType.Pal, palletSerial.ItemSerialId,
                                    sn.ItemSerialId);

                                    db.Entry(palletSerial).State = EntityState.Modified;
                                    // Link and bin change are made after the transaction records
                                    // and written by the save below, together with the pallet's
                                    // new totals.
                                    sn.ParentSerialId = palletSerial.ItemSerialId;
                                    // Update child serial bin to pallet serial bin
                                    sn.BinId = palletSerial.BinId;
                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    // Success is only set after the loop, so this message stands
                                    // only if every serial is processed; with several serials the
                                    // last one's message is returned.
                                    resp.Message = "Pallatized successfully";
                                }
                                else
                                {
                                    // A serial not inside any pallet cannot be de-palletized and
                                    // ends the request.
                                    if (sn.ParentSerialId == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " is not in pallet";
                                        return new JsonResult(resp);
                                    }

                                    long? parentId = null;
                                    if (sn.ParentSerialId != null)
                                    {
                                        parentId = sn.ParentSerialId;
                                    }
                                    // Walks from the direct pallet up to the top pallet,
                                    // subtracting the child's quantity from each; only the direct
                                    // pallet loses a package. Example: child Qty 5 leaves P
                                    // (Packages 1, Qty 5) inside Q (Packages 1, Qty 5): P becomes
                                    // Qty 0, Packages 0 and inactive; Q becomes Qty 0 but keeps
                                    // Packages 1 and stays active.
                                    while (parentId != null)
                                    {
                                        // Substract from Pallet Qty, and from the direct pallet's Packages
                                        a_item_serial parentSerial = serials.FirstOrDefault(x =>
                                            x.ItemSerialId == parentId);
                                        parentSerial.Qty = parentSerial.Qty - sn.Qty;
                                        if (parentId == sn.ParentSerialId)
                                        {
                                            parentSerial.Packages = 0
                                                + parentSerial.Packages - 1;
                                        }
                                        // A pallet left with no packages is marked inactive, so it
                                        // no longer matches the active-only lookups used by both
                                        // actions.
                                        parentSerial.IsActive = parentSerial.Packages == 0 ? false : true;
                                        db.Entry(parentSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        if (parentSerial.ParentSerialId != null)
                                        {
                                            // The next parent is read before the link is cleared,
                                            // so an emptied pallet is detached from its own parent
                                            // while the walk still continues upward.
                                            parentId = parentSerial.ParentSerialId;
                                            if (!parentSerial.IsActive)
                                            {
                                                parentSerial.ParentSerialId = null;
                                            }
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }

                                    // Retrieve the current pallet
                                    var palletSerial = serials.FirstOrDefault(x =>
                                        x.ItemSerialId == sn.ParentSerialId);
                                    // De-palletizing also writes two records, pallet first and
                                    // child second, using the Pon transaction type instead of Pal.
                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "De-Palletization", palletSerial.ItemSerialId,
                                        palletSerial.IsPallet ? palletSerial.Packages.Value : 0,
                                        palletSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        string.Empty, TransactionType.Pon, sn.ItemSerialId,
                                        null, sn.ParentSerialId);

                                    Logger.Log(compId, "De-Pallatization", "Serial De-Palletization [Pallet Serial: " + palletSerial.Serial + "; Pallet Qty: " + palletSerial.Qty.ToString() + " Child Serial: " + sn.Serial + "; Child Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                    InventoryHelper.UpdateSerialTransaction(transactionId,
                                        "De-Palletization", sn.ItemSerialId,
                                        sn.IsPallet ? sn.Packages.Value : 0,
                                        sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        string.Empty,
                                        TransactionType.Pon, sn.ParentSerialId,
                                        sn.ItemSerialId);

                                    // Clearing the link makes the serial free again; its bin stays
                                    // the pallet's bin.
                                    sn.ParentSerialId = null;
                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                    resp.Message = "De-Pallatized successfully";
                                }
                            }
                            else
                            {
                                // Return invalid serial
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        // Reached only after every serial was processed; an empty list also
                        // reports success with no message.
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        // A request with no ItemSerialList changes nothing and reports failure.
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
    }
}
