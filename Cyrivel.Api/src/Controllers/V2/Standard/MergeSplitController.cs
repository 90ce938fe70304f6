/*
 * Exposes two authorized HTTP endpoints that reshape serialized stock inside one warehouse. One
 * endpoint splits quantity off a stock serial into new serials, and the other folds listed serials
 * into a target serial. Both follow the same path: build a request logger, check API access for an
 * inventory update, resolve the warehouse, locate the stock serial by its status flags and
 * warehouse, then change quantities through a per-request data context. Each change is recorded as
 * paired transaction rows under one timestamp-based transaction id. Outcomes return as a
 * JsonBatchResponse with Success and Message inside a JsonResult, and any exception is caught and
 * its message returned.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Routed under api/v2/MergeSplit and left out of the API explorer, so these actions do not
    /// appear in generated Swagger documents, though each still requires an authorized caller.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class MergeSplitController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company id and company settings; each action
        /// calls it repeatedly instead of caching the values.
        /// </summary>
        private readonly IUserService _userService;

        public MergeSplitController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Splits quantity off one stock serial in the given warehouse. In normal mode it creates
        /// LabelQty new serials of Qty each, with generated serial numbers and encoded EPCs. In
        /// pairing mode it creates one serial named by PairingSerial. Every new serial keeps the
        /// mother's bin, item and receipt details, points back through OriginSerialId, and reduces
        /// the mother's quantity by the amount moved.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateSplitSerial")]
        [HttpPost]
        public async Task<JsonResult> CreateSplitSerial(JsonItemSerialList splitSerial)
        {
            var resp = new JsonBatchResponse();
            // One logger per request carries controller, action, user and client address, so each
            // Log call below only supplies company, category and text.
            var Logger = new LogHelper 
            {
                Controller = "MergeSplit", 
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(CreateSplitSerial)
            }; 

            try
            {
                // Splitting counts as an Update on Inventory; a caller without that right gets a
                // "Not authenticated!" message in a normal response rather than an HTTP error.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Inventory.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // All reads and writes of this request go through this context, disposed when
                    // the block ends; each SaveChangesAsync commits on its own, so work saved
                    // before a later exception stays saved.
                    using (var db = new CyrivelDataEntities())
                    {
                        var serial = splitSerial.ItemSerial;
                        var wareHouse = StandardHelper.GetWarehouse(splitSerial.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + splitSerial.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Split", "Error: [" + resp.Message + "]");

                            return new JsonResult(resp);
                        }

                        // Company of the warehouse, used for the processing and success logs,
                        // while the error logs use the caller's company id.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // Local time to the millisecond, shared by every transaction row this
                        // request writes so the Split To and Split From rows can be grouped.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // The mother must be received and active; it must not be picked, issued,
                        // missing, disposed or in disposal transit. It must also sit in a bin
                        // whose zone belongs to this warehouse and have no ParentSerialId.
                        var sn = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == splitSerial.Serial && 
                                    x.IsReceived == true && x.IsActive == true && 
                                    x.IsPicked == false && x.IsIssued == false && x.IsMissing == false && 
                                    x.IsDisposed == false  && x.IsDisposalTransit == false && 
                                    x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ParentSerialId == null);

                        if (sn != null)
                        {
                            // Qty <= 0 is tested first, so the division never runs with zero.
                            // Pairing mode only needs Qty not to exceed the mother's quantity.
                            // Normal mode caps the label count: with sn.Qty 12 and Qty 4, 12 / 4
                            // is 3, so LabelQty 3 passes and LabelQty 4 is rejected.
                            if (splitSerial.Qty <= 0 ||
                                (splitSerial.IsPairing
                                    ? splitSerial.Qty > sn.Qty
                                    : splitSerial.LabelQty > sn.Qty / splitSerial.Qty))
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + sn.Serial + " invalid split quantity";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Split", "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }

                            int uom = 0;

                            // With UOM conversion on, the unit is the item's active unit whose
                            // code matches SelectedUOM; if none matches, reading ItemUomId throws
                            // and the catch returns that message. Otherwise the mother's own unit
                            // is reused.
                            if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
                                uom = sn.a_item_master.a_item_uom.FirstOrDefault(x => x.Code == splitSerial.SelectedUOM.Code && x.IsActive).ItemUomId;
                            else
                                uom = sn.ItemUomId.Value;

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(compId, "Split", "Serial Processing [Serial: " + sn.Serial + "]");

                            // Normal mode: one new serial per label, each saved and recorded
                            // before the next.
                            if(!splitSerial.IsPairing)
                            {
                                for (int i = 0; i < splitSerial.LabelQty; i++)
                                {
                                    // Serial and EncodedEPC start as "0" placeholders because both
                                    // are built from ItemSerialId, which exists only after the
                                    // first save.
                                    var newSerial = new a_item_serial
                                    {
                                        Serial = "0",
                                        EncodedEPC = "0",
                                        Qty = splitSerial.Qty,
                                        IsReceived = true,
                                        BinId = sn.BinId,
                                        ItemMasterId = sn.ItemMasterId,
                                        ItemUomId = uom,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now,
                                        ReceivedBy = sn.ReceivedBy,
                                        ReceivedDate = sn.ReceivedDate,
                                        PrintedCount = 0,
                                        OriginSerialId = sn.ItemSerialId,
                                        IsActive = true
                                    };

                                    db.a_item_serial.Add(newSerial);
                                    // This save assigns the database identity to
                                    // newSerial.ItemSerialId, which the next lines depend on.
                                    await db.SaveChangesAsync();

                                    // "A" plus the id padded to seven digits, so id 42 gives
                                    // "A0000042"; an id already seven or more digits long is used
                                    // unchanged.
                                    newSerial.Serial = "A" + newSerial.ItemSerialId.ToString().PadLeft(7, '0');

                                    var encoder = new epcEncoder();

                                    // Joins the item's printing-template prefix, reference and the
                                    // id padded to EPCDigit digits with dots; with EPCDigit 9 and
                                    // id 42 the last part is 000000042.
                                    var epc = string.Format("{0}.{1}.{2}",
                                                            sn.a_item_master.a_printing_template.EPCPrefix,
                                                            sn.a_item_master.a_printing_template.EPCRef,
                                                            newSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0'));

                                    encoder.epcEncoder7(epc);
                                    // The encoder fills epcData, whose bytes become an uppercase
                                    // hex string once BitConverter's dashes are removed.
                                    var encodedEpc = BitConverter.ToString(encoder.epcData).Replace("-", "");

                                    newSerial.EncodedEPC = encodedEpc;

                                    db.Entry(newSerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // The mother is reduced once per label, so after the loop it
                                    // has lost LabelQty times Qty; in the 12, 4, 3 example it ends
                                    // at 0.
                                    sn.Qty = sn.Qty - newSerial.Qty;

                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // Records the child side of the split; a package count is
                                    // passed only for pallets, otherwise 0.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Split", 
                                        newSerial.ItemSerialId, (newSerial.IsPallet ? newSerial.Packages.Value : 0), newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        "Split To", TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);

                                    // Written after the decrement, so the logged mother quantity
                                    // is what remains after this label.
                                    Logger.Log(compId, "Split", "Serial Split " +
                                                   "[Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + " " +
                                                   "Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty.ToString() + "; " +
                                                   "SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                    // Records the mother side with its remaining quantity under
                                    // the same transactionId, with the two ids in the opposite
                                    // order to the Split To row.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Split", 
                                        sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        "Split From", TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);
                                }
                            }
                            else
                            {
                                // Pairing mode: the requested serial must not belong to any active
                                // serial, and this lookup is not limited to the warehouse.
                                var existingPairing = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == splitSerial.PairingSerial && x.IsActive == true);

                                if (existingPairing == null)
                                {
                                    // PairingSerial serves as both serial number and encoded EPC,
                                    // so no identity-based numbering is needed and one save
                                    // suffices.
                                    var newSerial = new a_item_serial
                                    {
                                        Serial = splitSerial.PairingSerial,
                                        EncodedEPC = splitSerial.PairingSerial,
                                        Qty = splitSerial.Qty,
                                        IsReceived = true,
                                        BinId = sn.BinId,
                                        ItemMasterId = sn.ItemMasterId,
                                        ItemUomId = uom,
                                        CreatedBy = _userService.GetUserId(),
                                        CreatedDate = DateTime.Now,
                                        ReceivedBy = sn.ReceivedBy,
                                        ReceivedDate = sn.ReceivedDate,
                                        PrintedCount = 0,
                                        OriginSerialId = sn.ItemSerialId,
                                        IsActive = true
                                    };

                                    db.a_item_serial.Add(newSerial);
                                    await db.SaveChangesAsync();

                                    // A Qty equal to the mother's quantity passes the check and
                                    // leaves the mother at 0 but still active.
                                    sn.Qty = sn.Qty - newSerial.Qty;

                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // The same Split To row, log and Split From row as in normal
                                    // mode, written once for the single new serial.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Split",
                                        newSerial.ItemSerialId, (newSerial.IsPallet ? newSerial.Packages.Value : 0), newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        "Split To", TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);

                                    Logger.Log(compId, "Split", "Serial Split " +
                                                   "[Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + " " +
                                                   "Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty.ToString() + "; " +
                                                   "SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");

                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Split",
                                        sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        "Split From", TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);
                                }
                                else
                                {
                                    // Nothing has been written yet when this branch returns.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + splitSerial.PairingSerial + " already exists";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Split", "Error: [" + resp.Message + "]");

                                    return new JsonResult(resp);
                                }
                            }
                        }
                        else
                        {
                            // No serial passed the status and warehouse filters of the lookup
                            // above.
                            resp.Success = false;
                            resp.Message = "Serial: " + splitSerial.Serial + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Split", "Error: [" + resp.Message + "]");

                            return new JsonResult(resp);
                        }

                        // Summary of the mother's final quantity after all labels or the pairing
                        // serial.
                        Logger.Log(compId, "Split", "Serial Split " +
                                               "[Mother Serial: " + sn.Serial + " New Qty: " + sn.Qty.ToString() + "]");

                        resp.Success = true;
                        resp.Message = "Serial split successfully";
                    }
                }
                else
                {
                    // Error details here and elsewhere are logged only when the caller's company
                    // has debug mode on; success logs are always written.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Split", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown after some saves have committed, ends here
                // with its message as the response message.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Split", "Error: [" + resp.Message + "]");
            }

            // Shared exit for success, access denial and caught exceptions; the other failures
            // return inside their branches.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges each serial in ItemSerialList into the target serial named by Serial. Each listed
        /// quantity is added to the target and the listed serial is deactivated with quantity 0,
        /// one entry and one save at a time.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateMergeSerial")]
        [HttpPut]
        public async Task<JsonResult> UpdateMergeSerial(JsonItemSerialList mergeList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "MergeSplit",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(UpdateMergeSerial)
            };

            try
            {
                // Same access rule as splitting: an Update on Inventory.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Inventory.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var serialList = mergeList.ItemSerialList;
                        // Loads every serial row; the per-entry lookup filters this in-memory
                        // list, and since these are tracked entities, changes made in the loop are
                        // visible to later lookups.
                        var serials = await db.a_item_serial.ToListAsync();

                        var wareHouse = StandardHelper.GetWarehouse(mergeList.Warehouse);

                        // Unlike the other failures, this one returns without a debug log.
                        if(wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + mergeList.Warehouse.Code + " not found";

                            return new JsonResult(resp);
                        }

                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // The target passes the same status and warehouse filters as a split's
                        // mother serial, but ParentSerialId is not checked here.
                        var existSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial 
                                                    == mergeList.Serial && x.IsReceived == true && x.IsActive == true 
                                                    && x.IsPicked == false && x.IsIssued == false && x.IsMissing == false 
                                                    && x.IsDisposed == false  && x.IsDisposalTransit == false 
                                                    && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                        if(existSerial == null)
                        {
                            resp.Success = false;
                            resp.Message = "Serial: " + mergeList.Serial + " exist serial is pallet";
                            return new JsonResult(resp);
                        }

                        // Shared by all Merge rows of this request.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                        // A null list gives "No items found"; an empty list skips the loop and
                        // still reports success with nothing changed.
                        if (serialList != null)
                        {
                            foreach (var serial in serialList)
                            {
                                // An entry matches by serial number, or by encoded EPC when EpcNo
                                // is given. It must be a different serial of the same item and
                                // unit in this warehouse, pass the stock filters and have no
                                // parent. A serial listed twice fails on its second occurrence
                                // because the first merge set its IsActive to false in this list.
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) &&
                                                        x.IsReceived == true &&
                                                        x.IsActive == true &&
                                                        x.IsPicked == false &&
                                                        x.IsIssued == false &&
                                                        x.IsMissing == false &&
                                                        x.IsDisposed == false &&
                                                        x.IsDisposalTransit == false &&
                                                        x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId &&
                                                        x.ParentSerialId == null &&
                                                        x.ItemSerialId != existSerial.ItemSerialId &&
                                                        x.ItemMasterId == existSerial.ItemMasterId &&
                                                        x.ItemUomId == existSerial.ItemUomId);


                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(compId, "Merge", "Serial Processing [Serial: " + sn.Serial + "]");

                                    // The target accumulates each merged quantity; a target of 5
                                    // with entries of 3 and 2 ends at 10.
                                    existSerial.Qty = existSerial.Qty + sn.Qty;

                                    db.Entry(existSerial).State = EntityState.Modified;

                                    // The merged serial is retired in place rather than deleted.
                                    sn.IsActive = false;
                                    sn.Qty = 0;

                                    db.Entry(sn).State = EntityState.Modified;
                                    // One save commits both the target and the merged serial for
                                    // this entry.
                                    await db.SaveChangesAsync();

                                    // sn.Qty is already 0 at this point, so this row and the log
                                    // below pass 0 as the merged serial's quantity.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Merge", 
                                        sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        "Merge To", TransactionType.Merge, sn.ItemSerialId, existSerial.ItemSerialId);

                                    Logger.Log(compId, "Merge", "Serial Merge " +
                                                    "[Existing Serial: " + existSerial.Serial + "; Qty: " + existSerial.Qty.ToString() + " " +
                                                    "Merge Serial: " + sn.Serial + "; Merge Qty: " + sn.Qty.ToString() + "; " +
                                                    "SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    
                                    // Records the target side with its running total, ids in the
                                    // opposite order to the Merge To row.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "Merge", 
                                        existSerial.ItemSerialId, (existSerial.IsPallet ? existSerial.Packages.Value : 0), existSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(),
                                        "Merge From", TransactionType.Merge, existSerial.ItemSerialId, sn.ItemSerialId);
                                }
                                else
                                {
                                    // A missing entry stops the loop and reports failure, while
                                    // entries before it in the list stay merged and saved.
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Merge", "Error: [" + resp.Message + "]");

                                    return new JsonResult(resp);
                                }
                            }

                            // Reached only when every entry was found and merged.
                            resp.Success = true;
                            resp.Message = "Serial merged successfully";

                            Logger.Log(compId, "Merge", "Serial Merge " +
                                           "[Existing Serial: " + existSerial.Serial + " New Qty: " + existSerial.Qty.ToString() + "]");
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Merge", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Merge", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // Any exception ends here with its message; merges saved before it remain.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Merge", "Error: [" + resp.Message + "]");
            }


            // Shared exit for success, the empty-list case, access denial and caught exceptions.
            return new JsonResult(resp);
        }
    }
}
