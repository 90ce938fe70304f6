/*
 * Handles handheld scan requests for one warehouse. It resolves scanned EPCs or serial numbers
 * into item serials and validates them for the requested operation, looks up a bin from a scanned
 * tag, checks that scanned pallet children make up complete pallets, and puts serials away into a
 * bin. Each action first passes an ACL check on the caller's username, company and client IP, then
 * works in its own CyrivelDataEntities context and answers with a JSON body carrying Success and
 * Message. GetSerialByEpcList also detaches palletized children during disposal, so it writes
 * parent quantities and transactions. PrilenorUpdateSerialBin moves serials, cascades the move to
 * pallet children through UpdatePalletBin, and closes receiving lines and orders. It then leaves
 * the order-change audit and the bin summaries to background tasks that are not awaited.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Cyrivel.Api.Controllers.V1.PRILENOR
{
    /// <summary>
    /// Routed under api/v1/PRILENOR/Data. Every action is an HTTP PUT guarded by [Authorize] and by
    /// the ACL call inside it, and a refusal comes back as a JSON body with Success false rather
    /// than as an error status code.
    /// </summary>
    [Route("api/v1/PRILENOR/[controller]")]
    [ApiController]
    public class DataController : Controller
    {
        /// <summary>
        /// Source of the caller's user id, username, company id and company settings, which every
        /// action reads for the ACL check, logging and transaction records.
        /// </summary>
        private readonly IUserService _userService;

        public DataController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Resolves each scanned value in query.EpcList into serial records in the target warehouse
        /// and expands pallets for putaway and picking. It validates the candidates for the
        /// requested operation and returns the valid ones in SerialNos and the rejected ones in
        /// InvalidSerialNos. For disposal it also detaches a palletized child from its pallet chain
        /// before listing it, so this lookup commits database changes.
        /// </summary>
        [Authorize]
        [Route("GetSerialByEpcList")]
        [HttpPut]
        public async Task<JsonResult> GetSerialByEpcList(JsonItemSerialQuery query)
        {
            var resp = new JsonItemSerialResponse();
            // Logger is written to only by the de-palletization step further down.
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetSerialByEpcList) };
            // The ACL check uses ActionType.None with ControllerType.Data, so access is decided
            // for the Data controller as a whole and not per scan operation.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.None.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null query body ends with "Query is empty" and no database reads.
                    if (query != null)
                    {

                        // Every a_item_serial row is loaded once and all matching below runs in
                        // memory against this list. Each EPC lookup therefore avoids a round trip,
                        // but the whole table is read on every request.
                        var serialListing = await db.a_item_serial.ToListAsync();
                        // The warehouse from query.Warehouse is resolved even for loan-transit
                        // scans, because the disposal steps below read its WarehouseId and its
                        // company's EnableNoQtyDisposal setting.
                        var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                        var warehouseId = 0;
                        // For normal scans, warehouseId is query.Warehouse. For loan-transit scans
                        // it is the destination location instead. Every filter below compares
                        // warehouseId with the warehouse of the serial's bin zone. If the relevant
                        // lookup fails, the request ends with a message naming the missing code.
                        if (!query.IsLoanTransit)
                        {
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.Warehouse.Code + " not found";
                                return new JsonResult(resp);
                            }
                            warehouseId = wareHouse.WarehouseId;
                        }
                        else
                        {
                            var desWareHouse = StandardHelper.GetWarehouse(query.DestinationLocation);
                            if(desWareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + query.DestinationLocation.Code + " not found";
                                return new JsonResult(resp);
                            }
                            warehouseId = desWareHouse.WarehouseId;
                        }

                        // A null EpcList gives "No items found". An empty list succeeds with two
                        // empty result lists.
                        if (query.EpcList != null)
                        {
                            var serials = new List<JsonItemSerial>();
                            var invalidserials = new List<JsonItemSerial>();
                            // Results build up across all EPCs in serials and invalidserials.
                            // serialList holds only the candidates for the current EPC before they
                            // are validated.
                            foreach (var epc in query.EpcList)
                            {

                                // A serial matches when its Serial or EncodedEPC equals the
                                // scanned value and its bin lies in the target warehouse. Its
                                // received, loan-transit and transfer-transit flags must equal the
                                // query's, and it must be neither missing nor reserved. Only the
                                // first match is used. A scan with no match is recorded as "Not
                                // Registered" with quantity 0.
                                var isr = serialListing.FirstOrDefault(x =>
                                    x.a_bin.a_zone.WarehouseId == warehouseId
                                    && (x.Serial == epc || x.EncodedEPC == epc)
                                    && x.IsReceived == query.IsReceived
                                    && x.IsLoanTransit == query.IsLoanTransit
                                    && x.IsTransferTransit == query.IsTransferTransit
                                    && x.IsMissing == false
                                    && x.IsReserved == false
                                );

                                var serialList = new List<a_item_serial>();
                                if (isr != null)
                                {
                                    // Skips a serial that an earlier EPC in this request already
                                    // placed in the valid results. Serials rejected earlier are
                                    // not tracked here, so they can be checked and reported again.
                                    if (!serials.Any(s => s.ItemSerialId == isr.ItemSerialId))
                                        serialList.Add(isr);

                                    // Putaway expands a scan to its whole pallet. A scanned pallet
                                    // brings in its direct children. A scanned child brings in its
                                    // siblings and the pallet itself, excluding the child. The
                                    // added serials must be active, match the query's picked and
                                    // issued flags, and be free of disposal, write-off, missing
                                    // and reserved states. Example: scanning child C of pallet P
                                    // with siblings D and E lists C together with P, D and E.
                                    if (query.IsPutaway)
                                    {
                                        var putawaySerial = new List<a_item_serial>();
                                        if (isr.IsPallet)
                                        {
                                            putawaySerial = (serialListing.Where(x =>
                                            x.IsActive &&
                                            x.a_bin.a_zone.WarehouseId == warehouseId
                                            && x.IsReceived == query.IsReceived
                                            && x.IsPicked == query.IsPicked
                                            && x.IsIssued == query.IsIssued
                                            && x.IsLoanTransit == query.IsLoanTransit
                                            && x.IsTransferTransit == query.IsTransferTransit
                                            && x.IsDisposed == false
                                            && x.IsDisposalTransit == false
                                            && x.IsMissing == false
                                            && x.IsWriteOff == false
                                            && x.IsWriteOffTransit == false
                                            && x.IsReserved == false
                                            && x.ParentSerialId == isr.ItemSerialId)).ToList();
                                        }
                                        else if (isr.ParentSerialId != null)
                                        {
                                            putawaySerial = (serialListing.Where(x =>
                                            x.IsActive &&
                                            x.a_bin.a_zone.WarehouseId == warehouseId
                                            && x.IsReceived == query.IsReceived
                                            && x.IsPicked == query.IsPicked
                                            && x.IsIssued == query.IsIssued
                                            && x.IsLoanTransit == query.IsLoanTransit
                                            && x.IsTransferTransit == query.IsTransferTransit
                                            && x.IsDisposed == false
                                            && x.IsDisposalTransit == false
                                            && x.IsMissing == false
                                            && x.IsWriteOff == false
                                            && x.IsWriteOffTransit == false
                                            && x.IsReserved == false
                                            && (x.ParentSerialId == isr.ParentSerialId || x.ItemSerialId == isr.ParentSerialId)
                                            && x.ItemSerialId != isr.ItemSerialId)).ToList();

                                        }
                                        foreach (var additionalSn in putawaySerial)
                                        {
                                            if (!serials.Any(s => s.ItemSerialId == additionalSn.ItemSerialId))
                                                serialList.Add(additionalSn);
                                        }
                                    }

                                    // Picking expands only a scanned pallet into its direct
                                    // children, under the same filters as putaway. A scanned child
                                    // that sits on a pallet is listed on its own.
                                    if (query.IsPicking)
                                    {
                                        var pickingSerial = new List<a_item_serial>();
                                        if (isr.IsPallet)
                                        {
                                            pickingSerial = (serialListing.Where(x =>
                                            x.IsActive &&
                                            x.a_bin.a_zone.WarehouseId == warehouseId
                                            && x.IsReceived == query.IsReceived
                                            && x.IsPicked == query.IsPicked
                                            && x.IsIssued == query.IsIssued
                                            && x.IsLoanTransit == query.IsLoanTransit
                                            && x.IsTransferTransit == query.IsTransferTransit
                                            && x.IsDisposed == false
                                            && x.IsDisposalTransit == false
                                            && x.IsMissing == false
                                            && x.IsWriteOff == false
                                            && x.IsWriteOffTransit == false
                                            && x.IsReserved == false
                                            && x.ParentSerialId == isr.ItemSerialId)).ToList();
                                        }
                                        foreach (var additionalSn in pickingSerial)
                                        {
                                            if (!serials.Any(s => s.ItemSerialId == additionalSn.ItemSerialId))
                                                serialList.Add(additionalSn);
                                        }
                                    }
                                }
                                else
                                {
                                    // An unknown scan reports the raw EPC with "Invalid" item and
                                    // UOM codes and zero quantity.
                                    var invalidserial = new JsonItemSerial
                                    {
                                        SerialNo = epc,
                                        Qty = 0,
                                        ItemMasterCode = "Invalid",
                                        ItemUomCode = "Invalid",
                                        Status = "Not Registered"
                                    };
                                    invalidserials.Add(invalidserial);
                                }

                                if (serialList != null)
                                {
                                    foreach (var sn in serialList)
                                    {
                                        // Validation runs only for palletize, de-palletize,
                                        // putaway, picking, disposal and mark-sold scans. Other
                                        // requests list every candidate as found. A rejected
                                        // candidate is reported under the scanned EPC, not under
                                        // its own serial, so a bad child pulled in by a pallet
                                        // scan shows the pallet's EPC with the child's quantity.
                                        if (query.IsPalletize || query.IsDePalletize || query.IsPutaway || query.IsPicking || query.IsDisposal || query.IsMarkSold)
                                        {
                                            var isInvalidItem = this.IsInvalidItem(sn, query.IsDePalletize, query.IsPalletize, query.IsDisposal, query.IsMarkSold, out string status);
                                            if (isInvalidItem == true)
                                            {
                                                var invalidserial = new JsonItemSerial
                                                {
                                                    SerialNo = epc,
                                                    Qty = sn.Qty,
                                                    ItemMasterCode = sn.ItemMasterId != null ? sn.a_item_master.Code : "Invalid",
                                                    ItemUomCode = sn.ItemUomId != null ? sn.a_item_uom.Code : "Invalid",
                                                    Status = status
                                                };
                                                invalidserials.Add(invalidserial);
                                                continue;
                                            }
                                        }

                                        // Disposal adds two steps before a serial is listed: the
                                        // zero-quantity rule when the company enables it, and
                                        // detaching a palletized serial from its pallet chain.
                                        if (query.IsDisposal)
                                        {
                                            // When the warehouse's company has EnableNoQtyDisposal
                                            // set, only serials with Qty 0 can be disposed. Any
                                            // other quantity is rejected with "Quantity is more
                                            // than 0" and placeholder codes.
                                            if (query.IsDisposal && sn.Qty != 0 && wareHouse.a_entity.a_entity_group.a_company.EnableNoQtyDisposal)
                                            {
                                                var invalidserial = new JsonItemSerial
                                                {
                                                    SerialNo = epc,
                                                    Qty = 0,
                                                    ItemMasterCode = "Invalid",
                                                    ItemUomCode = "Invalid",
                                                    Status = "Quantity is more than 0"
                                                };
                                                invalidserials.Add(invalidserial);
                                                continue;
                                            }

                                            // A palletized serial is taken out of its pallet here,
                                            // during the lookup, so the parent quantities, the
                                            // transactions and the cleared link are committed as
                                            // soon as this request runs.
                                            if (sn.ParentSerialId != null)
                                            {
                                                // One millisecond-resolution timestamp id groups
                                                // both de-palletization transactions written for
                                                // this serial.
                                                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                                var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                                                var pallet = sn.ParentSerialId != null;
                                                long? parentId = null;
                                                if (pallet)
                                                    parentId = sn.ParentSerialId;

                                                // Walks up the pallet chain from the direct parent,
                                                // subtracts the child's Qty from every ancestor and
                                                // saves each one. Only the direct parent loses a
                                                // package, and a null Packages stays null. Example:
                                                // a child of qty 5 sits in pallet P (qty 20, 4
                                                // packages) inside pallet Q (qty 40, no parent). P
                                                // becomes 15 with 3 packages, Q becomes 35, and the
                                                // loop ends at Q.
                                                while (pallet)
                                                {
                                                    var parentSerial = db.a_item_serial.FirstOrDefault(x => x.ItemSerialId == parentId);
                                                    parentSerial.Qty = parentSerial.Qty - sn.Qty;
                                                    if (parentId == sn.ParentSerialId)
                                                        parentSerial.Packages = parentSerial.Packages == null ? null : parentSerial.Packages - 1;
                                                    parentSerial.UpdatedDate = DateTime.Now;
                                                    db.Entry(parentSerial).State = System.Data.Entity.EntityState.Modified;
                                                    await db.SaveChangesAsync();
                                                    // The loop stops once the current ancestor has no
                                                    // parent, which leaves parentId on the topmost
                                                    // ancestor. The log below reports that ancestor as
                                                    // the pallet.
                                                    pallet = parentSerial.ParentSerialId != null;
                                                    if (!pallet)
                                                        break;

                                                    parentId = parentSerial.ParentSerialId;
                                                    // An inactive ancestor is cut loose from its own
                                                    // parent after the walk has already moved past it.
                                                    // The tracked change is written by the next save on
                                                    // this context.
                                                    if (!parentSerial.IsActive)
                                                        parentSerial.ParentSerialId = null;
                                                }

                                                // Reads the topmost ancestor reached by the walk,
                                                // for the log message only. With a single-level
                                                // pallet this is the direct parent.
                                                var newParentSn = db.a_item_serial.FirstOrDefault(x => x.ItemSerialId == parentId);
                                                // Two de-palletization transactions are written,
                                                // differing only in their trailing ids. The first
                                                // passes the child id, null and the parent id; the
                                                // second passes the parent id and then the child id.
                                                // Both read sn.ParentSerialId, so it is cleared only
                                                // after them.
                                                InventoryHelper.UpdateSerialTransaction(
                                                    transactionId,
                                                    "De-Palletization",
                                                    sn.ItemSerialId,
                                                    sn.IsPallet ? (int)sn.Packages : 0,
                                                    sn.Qty,
                                                    wareHouse.WarehouseId,
                                                    _userService.GetUserId(),
                                                    string.Empty,
                                                    TransactionType.DePalletize,
                                                    sn.ItemSerialId,
                                                    null,
                                                    sn.ParentSerialId);

                                                Logger.Log(compId, "De-Pallatization", "Serial De-Palletization [Pallet Serial: " + Convert.ToString(newParentSn.Serial) + "; Pallet Qty: " + Convert.ToString(newParentSn.Qty) + " Child Serial: " + Convert.ToString(sn.Serial) + "; Child Qty: " + Convert.ToString(sn.Qty) + "; SKU: " + Convert.ToString(sn.a_item_master?.Code) + "; UOM: " + Convert.ToString(sn.a_item_uom?.Code) + "]");

                                                InventoryHelper.UpdateSerialTransaction(
                                                    transactionId,
                                                    "De-Palletization",
                                                    sn.ItemSerialId,
                                                    sn.IsPallet ? (int)sn.Packages : 0,
                                                    sn.Qty,
                                                    wareHouse.WarehouseId,
                                                    _userService.GetUserId(),
                                                    string.Empty,
                                                    TransactionType.DePalletize,
                                                    sn.ParentSerialId,
                                                    sn.ItemSerialId);

                                                // Clearing ParentSerialId makes the serial
                                                // free-standing, so the response entry below reports
                                                // HasPallet as false for it.
                                                sn.ParentSerialId = null;
                                                db.Entry(sn).State = System.Data.Entity.EntityState.Modified;
                                                await db.SaveChangesAsync();
                                            }
                                        }

                                        // For mark-sold, a serial whose most recent picking record
                                        // has the container "Damaged" is flagged IsDamaged.
                                        // IsInvalidItem lets that container through as valid.
                                        var isDamaged = false;
                                        if (query.IsMarkSold)
                                        {
                                            var returnContainer = sn.a_picking_serial.OrderByDescending(x => x.CreatedDate).FirstOrDefault()?.Container ?? "";
                                            if (returnContainer == "Damaged")
                                                isDamaged = true;
                                        }


                                        // When the company enables UOM conversion, DisplayQty
                                        // divides Qty by the UOM multiplier, using 1 when the
                                        // serial has no UOM. For example, Qty 24 with a multiplier
                                        // of 12 shows 2. Pallet entries carry no item code or
                                        // description.
                                        var serial = new JsonItemSerial
                                        {
                                            BinId = sn.BinId,
                                            ItemSerialId = sn.ItemSerialId,
                                            ItemMasterId = sn.ItemMasterId,
                                            ItemUomId = sn.ItemUomId,
                                            SerialNo = sn.Serial,
                                            EpcNo = sn.EncodedEPC,
                                            Qty = sn.Qty,
                                            DisplayQty = _userService.GetUserCompany().EnableUOMConversion ? (sn.Qty / (sn.a_item_uom?.Multiplier ?? 1)) : sn.Qty,
                                            ItemMasterCode = sn.IsPallet ? null : sn.a_item_master.Code,
                                            Description = sn.IsPallet ? null : sn.a_item_master.Description,
                                            ItemUomCode = sn.ItemUomId != null ? sn.a_item_uom.Code : null,
                                            Batch = sn.Batch,
                                            HasPallet = sn.ParentSerialId != null,
                                            IsPallet = sn.IsPallet,
                                            IsDamaged = isDamaged
                                        };
                                        serials.Add(serial);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "No matching items found";
                                    return new JsonResult(resp);
                                }

                            }
                            // Success is true once every EPC has been processed, even when all of
                            // them ended up in InvalidSerialNos.
                            resp.Success = true;
                            resp.SerialNos = serials;
                            resp.InvalidSerialNos = invalidserials;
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
                        resp.Message = "Query is empty";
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
        /// Returns true, with the reason in status, when the serial cannot take part in the
        /// requested operation. The checks form one else-if chain, so only the first matching
        /// reason is reported.
        /// </summary>
        private bool IsInvalidItem(a_item_serial sn, bool isDePalletize, bool isPalletize, bool isDisposal, bool isMarkSold, out string status)
        {
            // status starts empty, so a serial that passes every check returns false.
            status = "";
            // Order matters: a disposed serial that is also issued reports "Is Disposed". Outside
            // mark-sold, issued and picked serials are refused next, then serials in disposal or
            // write-off transit. After that, palletize, de-palletize and disposal refuse a pallet
            // serial, and de-palletize refuses a serial with no parent.
            if (sn.IsDisposed)
                status = "Is Disposed";
            else if (sn.IsWriteOff)
                status = "Is Write Offed";
            else if (sn.IsActive == false)
                status = "Is Deactivated";
            else if (!isMarkSold && sn.IsIssued)
                status = "Is Issued";
            else if (!isMarkSold && sn.IsPicked)
                status = "Is Picked";
            else if (isMarkSold)
            {
                // Mark-sold reads the container of the latest picking record by CreatedDate, or an
                // empty string when there is none.
                var returnContainer = sn.a_picking_serial.OrderByDescending(x => x.CreatedDate).FirstOrDefault()?.Container ?? "";
                // A picked serial must also be issued. Once issued, "Delivered" and any "Returned
                // (...)" value reject it, and only "Cancelled", "Rescheduled", "Issued" or
                // "Damaged" pass. An issued serial with no picking record therefore gets "Invalid
                // Status".
                if (sn.IsPicked)
                {
                    if (!sn.IsIssued)
                    {
                        status = "Is Picked";
                    }
                    else if (sn.IsIssued)
                    {
                        if (returnContainer == "Delivered")
                        {
                            status = "Is Delivered";
                        }
                        else if (returnContainer == "Returned (Cancelled)" || returnContainer == "Returned (Rescheduled)" || returnContainer == "Returned (Issued)" || returnContainer == "Returned (Damaged)")
                        {
                            status = "Is Returned";
                        }
                        else if (returnContainer != "Cancelled" && returnContainer != "Rescheduled" && returnContainer != "Issued" && returnContainer != "Damaged")
                        {
                            status = "Invalid Status";
                        }
                    }
                }
                else
                {
                    // A serial that is not picked passes mark-sold unless its latest container is
                    // one of the "Returned (...)" values.
                    if (returnContainer == "Returned (Cancelled)" || returnContainer == "Returned (Rescheduled)" || returnContainer == "Returned (Issued)" || returnContainer == "Returned (Damaged)")
                    {
                        status = "Is Returned";
                    }
                }
            }
            else if (sn.IsDisposalTransit)
                status = "Is in Disposal Transit";
            else if (sn.IsWriteOffTransit)
                status = "Is in Write Off Transit";
            else if ((isPalletize || isDePalletize || isDisposal || isMarkSold) && sn.IsPallet)
                status = "Is a Pallet";
            else if (isDePalletize && sn.ParentSerialId == null)
                status = "Is not Palletized";

            // Any non-empty status means the serial is invalid.
            return !string.IsNullOrEmpty(status);
        }

        /// <summary>
        /// Finds the bin for a scanned tag in query.Warehouse and reports its code and whether it
        /// already holds an active pallet serial. A missing bin returns "Bin not found.".
        /// </summary>
        [Authorize]
        [Route("GetBinCodeByTag")]
        [HttpPut]
        public async Task<JsonResult> GetBinCodeByTag(JsonBinQuery query)
        {
            var resp = new JsonBinTagResponse();
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(GetBinCodeByTag) };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.None.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    a_bin bin;

                    // Ground put ignores the tag and takes the first active rack bin (IsRack true)
                    // in the warehouse. Otherwise the tag must equal the Description of an active
                    // bin in that warehouse.
                    if (query.IsGroundPut)
                    {
                        bin = db.a_bin.FirstOrDefault(s => s.IsRack == true && s.IsActive && s.a_zone.WarehouseId == wareHouse.WarehouseId);
                    }
                    else
                    {
                        bin = db.a_bin.FirstOrDefault(s => s.IsActive && s.a_zone.WarehouseId == wareHouse.WarehouseId && s.Description == query.BinTag);
                    }
                    if (bin != null)
                    {
                        // HasPallet is true when any active pallet serial has this bin as its
                        // BinId.
                        var checkPallet = db.a_item_serial.Any(s => s.IsPallet && s.IsActive == true && s.BinId == bin.BinId);
                        resp.BinCode = bin.Code;
                        resp.HasPallet = checkPallet;
                        resp.Success = true;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Bin not found.";
                        return new JsonResult(resp);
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
        /// Checks that the scanned children make up complete pallets, then returns each complete
        /// pallet followed by the submitted serials as sent. The first incomplete or unknown pallet
        /// fails the whole request.
        /// </summary>
        [Authorize]
        [Route("AddPalletSerials")]
        [HttpPut]
        public async Task<JsonResult> AddPalletSerials(JsonItemSerialQuery query)
        {
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper { Controller = "Data", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = nameof(AddPalletSerials) };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.None.ToString(), ControllerType.Data.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null SerialList returns the response without Success or Message being set
                    // here.
                    var serialList = query.SerialList;
                    var serials = new List<JsonItemSerial>();
                    var wareHouse = StandardHelper.GetWarehouse(query.Warehouse);
                    if (serialList != null)
                    {
                        // Dictionary to track parent usage count
                        var parentSerialUsage = new Dictionary<long, int>();

                        // First, count how many children each parent has
                        foreach (var serial in serialList)
                        {
                            // Each submitted serial is looked up among received, active serials in
                            // the warehouse, by serial number or by EPC when one is given. Serials
                            // that match nothing and loose serials are left out of the count but
                            // are still echoed back at the end.
                            var foundSn = db.a_item_serial.FirstOrDefault(x =>
                                (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                && x.IsReceived == true
                                && x.IsActive == true
                                && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);

                            // Counts submitted children per parent id. A serial submitted twice
                            // counts twice toward its parent.
                            if (foundSn != null && foundSn.ParentSerialId.HasValue)
                            {
                                long parentId = foundSn.ParentSerialId.Value;
                                if (parentSerialUsage.ContainsKey(parentId))
                                    parentSerialUsage[parentId]++;
                                else
                                    parentSerialUsage[parentId] = 1;
                            }
                        }

                        // Validate each parent
                        foreach (var parentInfo in parentSerialUsage)
                        {
                            long parentSerialId = parentInfo.Key;
                            int numberOfChildren = parentInfo.Value;

                            // The parent must be an active pallet serial. Otherwise the request
                            // fails with "Pallet serial not Found".
                            var parentSerial = db.a_item_serial.FirstOrDefault(x =>
                                x.ItemSerialId == parentSerialId && x.IsPallet == true && x.IsActive == true);

                            // The expected child count is Packages, or Qty when Packages is null.
                            // Example: a pallet with 4 packages and 4 scanned children is added to
                            // the result, while 3 scanned children fail with "Expected: 4, Found:
                            // 3".
                            if (parentSerial != null)
                            {
                                // Check if the number of children matches the parent's packages
                                if (numberOfChildren == (parentSerial.Packages ?? parentSerial.Qty))
                                {
                                    // The pallet entry has null item and UOM codes, and its
                                    // Description comes from the item master when one is linked.
                                    var serial = new JsonItemSerial
                                    {
                                        BinId = parentSerial.BinId,
                                        ItemSerialId = parentSerial.ItemSerialId,
                                        ItemMasterId = parentSerial.ItemMasterId,
                                        ItemUomId = parentSerial.ItemUomId,
                                        SerialNo = parentSerial.Serial,
                                        EpcNo = parentSerial.EncodedEPC,
                                        Qty = parentSerial.Qty,
                                        DisplayQty = _userService.GetUserCompany().EnableUOMConversion ?
                                            (parentSerial.Qty / (parentSerial.a_item_uom?.Multiplier ?? 1)) : parentSerial.Qty,
                                        ItemMasterCode = null,
                                        Description = parentSerial.a_item_master?.Description,
                                        ItemUomCode = null,
                                        Batch = parentSerial.Batch,
                                        IsPallet = true
                                    };
                                    serials.Add(serial);
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = $"Parent Serial: {parentSerial.Serial} incorrect quantity. Expected: {(int)(parentSerial.Packages ?? parentSerial.Qty)}, Found: {numberOfChildren}.";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Pallet serial not Found";
                                return new JsonResult(resp);
                            }
                        }
                        // Pallet entries come first in SerialNos, followed by every submitted
                        // serial exactly as the client sent it.
                        serials.AddRange(serialList);
                        resp.SerialNos = serials;
                        resp.Success = true;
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
        /// Puts the listed serials away into putawayList.BinCode in the given warehouse. It moves
        /// each serial and its pallet children, closes receiving serial lines, details and orders,
        /// and writes bin-move transactions. A background task then records what changed on the
        /// affected receiving orders and refreshes the bin summaries.
        /// </summary>
        [Authorize]
        [Route("PrilenorUpdateSerialBin")]
        [HttpPut]
        public async Task<JsonResult> PrilenorUpdateSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();
            // Logs under the Receiving controller with the action UpdateSerialBin, matching the
            // ACL check below, which uses SendSerializedPutaway on Receiving.
            var Logger = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateSerialBin" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.SendSerializedPutaway.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Automatic change detection is off. Edits to tracked entities reach the
                    // database only through an explicit state change or through the DetectChanges
                    // call after the loop. The serials' new BinId and the order putaway flags rely
                    // on that call.
                    db.Configuration.AutoDetectChangesEnabled = false;
                    var serialList = putawayList.ItemSerialList;
                    // Loads every serial into this context, so the lookups below run in memory and
                    // the matched serials are tracked entities.
                    var serials = await db.a_item_serial.ToListAsync();

                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);
                    var orderTran = new List<OrderTransactionModel>();
                    // Caller identity and company are copied into locals that the background task
                    // below reads.
                    var userId = _userService.GetUserId();
                    var userName = _userService.GetUsername();
                    var compId = _userService.GetUserCompanyId();
                    var ipAddress = HttpContext.Connection.RemoteIpAddress.ToString();

                    // Debug mode logs the whole incoming request as JSON.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Putaway", "Incoming Putaway: " + JsonConvert.SerializeObject(putawayList));
                    }

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // The target bin must belong to the resolved warehouse. Either lookup failing
                    // stops the request before any change is made.
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        // Collects the order id of every request line, repeats included. The
                        // projection is deferred and is enumerated when Dapper expands it into the
                        // IN list.
                        var orderIds = putawayList.ItemSerialList.Select(x => x.OrderId);
                        try
                        {
                            // Before any change, the receiving orders and their details are read
                            // through a separate Dapper connection, and each detail is stored as
                            // JSON in JsonOldValue as the before-image. If this fails, the error
                            // is logged and putaway continues with no before-images, so no order
                            // change is recorded later.
                            using (var connection = new CyrivelDataEntities().Database.Connection)
                            {
                                var sql = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders";
                                // Dapper maps each joined row to a fresh header and detail, so an
                                // order with two details arrives as two header objects holding one
                                // detail each.
                                var orderHeaders = connection.Query<a_receiving, a_receiving_detail, a_receiving>(sql,
                                    (header, detail) => {
                                        header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                        header.a_receiving_detail.Add(detail);
                                        return header; },
                                    new
                                    {
                                        Orders = orderIds
                                    }, splitOn: "ReceivingDetailId").ToList();

                                if (orderHeaders != null)
                                {
                                    // Groups the rows by ReceivingId and keeps the first header.
                                    // Its details are replaced with the single detail from each
                                    // row, with repeats removed by ReceivingDetailId. Example:
                                    // order 10 with details 101 and 102 becomes one header holding
                                    // both.
                                    var orderList = orderHeaders
                                    .GroupBy(x => x.ReceivingId)
                                    .Select(g => {
                                    var orderRef = g.First();
                                    orderRef.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                                .GroupBy(a => a.ReceivingDetailId)
                                                .Select(v => {
                                                    return v.First();
                                                })
                                                .ToList();
                                    return orderRef;
                                    }
                                    ).ToList();
                                    if (orderList.Count() > 0)
                                    {
                                        orderTran = orderList.Select(x => new OrderTransactionModel
                                        {
                                            TransactionId = x.ReceivingId,
                                            TransactionDetail = x.a_receiving_detail.Select(d => new OrderTransactionDetailModel
                                            {
                                                DetailId = d.ReceivingDetailId,
                                                JsonOldValue = JsonConvert.SerializeObject(d)
                                            }).ToList()
                                        }).ToList();
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                        }

                        // One timestamp id groups every bin-move transaction written by this loop.
                        // UpdatePalletBin creates its own id for the children it moves.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            // Matches by serial number, or by EPC when one is given, among
                            // received, active serials in the warehouse. The first serial not
                            // found stops the request with an error. Serials handled earlier in
                            // the list keep whatever was already saved for them.
                            var sn = serials.FirstOrDefault(x =>
                            (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                            && x.IsReceived == true
                            && x.IsActive == true
                            && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                            );

                            if (sn != null)
                            {
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(compId, "Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                }

                                // The origin bin is kept for the transaction record before BinId
                                // is overwritten.
                                var originBin = sn.BinId;
                                sn.BinId = bin.BinId;

                                // A pallet's children are moved by UpdatePalletBin in a separate
                                // context, recursively through nested pallets, and are saved there
                                // immediately.
                                if (sn.IsPallet)
                                {
                                    UpdatePalletBin(sn.ItemSerialId, bin.BinId);
                                }

                                // The first received, active receiving line not yet put away is
                                // closed. The detail is reloaded first, so PutawayQty grows from
                                // the stored value. Example: a detail at PutawayQty 6 with a
                                // serial line of Qty 4 ends at 10.
                                var putawaySerial = sn.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                                if (putawaySerial != null)
                                {
                                    putawaySerial.IsPutaway = true;
                                    putawaySerial.PutawayBy = _userService.GetUserId();
                                    putawaySerial.PutawayDate = DateTime.Now;
                                    await db.Entry(putawaySerial.a_receiving_detail).ReloadAsync();
                                    putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                                    // Both entries are marked Modified by hand because change
                                    // detection is off in this context.
                                    db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;
                                    db.Entry(putawaySerial.a_receiving_detail).State = System.Data.Entity.EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    var orderRef = putawaySerial.a_receiving_detail.a_receiving;

                                    // An order that is received or closed and not yet put away is
                                    // flagged once no active detail has ReceivedQty above
                                    // PutawayQty. Details at received 10, put away 10 and received
                                    // 5, put away 5 close it; received 5, put away 3 keeps it
                                    // open. These flags are written by the DetectChanges save
                                    // after the loop.
                                    if (orderRef.IsPutaway == false && (orderRef.IsReceived || orderRef.IsClosed))
                                    {
                                        var remainingQty = orderRef.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive);
                                        if (!remainingQty)
                                        {
                                            orderRef.IsPutaway = true;
                                            orderRef.PutawayBy = _userService.GetUserId();
                                            orderRef.PutawayDate = DateTime.Now;
                                            orderRef.UpdatedBy = _userService.GetUserId();
                                            orderRef.UpdatedDate = DateTime.Now;
                                            Logger.Log(compId, "Putaway", "Order Putaway [Order No: " + orderRef.ReceivingRefNo + "]");
                                        }
                                    }

                                    // The transaction references the receiving serial line when
                                    // one was closed, and the serial's own id otherwise.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                                }
                                else
                                {
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, originBin, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, sn.ItemSerialId);
                                }

                                Logger.Log(compId, "Putaway", string.Format("Serial Putaway [Serial: {0}; Location: {1}; Qty: {2}; SKU: {3}; UOM: {4}]", sn.Serial, sn.a_bin.Code, sn.Qty, sn.a_item_master?.Code ?? "", sn.a_item_uom?.Code ?? ""));
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }
                        // Picks up the edits made while detection was off, such as each serial's
                        // new BinId and the order putaway flags, and saves them together.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        // Audit and summary work runs on a task that is not awaited and has its
                        // own connection, so the response returns without waiting and audit errors
                        // only reach the log. The task re-reads the same orders, stores each
                        // detail's JSON as JsonNewValue, sets IsEdited when it differs from the
                        // before-image, and sends the orders as an EDIT transaction.
                        _ = Task.Run(async () =>
                        {
                            using (var connection = new CyrivelDataEntities().Database.Connection)
                            {
                                try
                                {
                                    var sql = @"select * from a_receiving a inner join a_receiving_detail b on a.receivingid = b.receivingid where a.receivingid in @Orders";
                                    var orderHeaders = connection.Query<a_receiving, a_receiving_detail, a_receiving>(sql,
                                        (header, detail) => {
                                            header.a_receiving_detail = header.a_receiving_detail ?? new List<a_receiving_detail>();
                                            header.a_receiving_detail.Add(detail);
                                            return header; },
                                        new
                                        {
                                            Orders = putawayList.ItemSerialList.Select(x => x.OrderId)
                                        }, splitOn: "ReceivingDetailId").ToList();

                                    if (orderHeaders != null)
                                    {
                                        var orderList = orderHeaders
                                        .GroupBy(x => x.ReceivingId)
                                        .Select(g => {
                                        var orderRef = g.First();
                                        orderRef.a_receiving_detail = g.Select(p => p.a_receiving_detail.Single())
                                                    .GroupBy(a => a.ReceivingDetailId)
                                                    .Select(v => {
                                                        return v.First();
                                                    })
                                                    .ToList();
                                        return orderRef;
                                        }
                                        ).ToList();
                                        if (orderList.Count() > 0)
                                        {
                                            foreach (var order in orderList)
                                            {
                                                // Orders and details that have no before-image are
                                                // skipped.
                                                var transaction = orderTran.FirstOrDefault(x => x.TransactionId == order.ReceivingId);
                                                if (transaction != null)
                                                {
                                                    foreach (var orderDetail in order.a_receiving_detail.ToList())
                                                    {
                                                        var transactionDetail = transaction.TransactionDetail.FirstOrDefault(x => x.DetailId == orderDetail.ReceivingDetailId);
                                                        if (transactionDetail != null)
                                                        {
                                                            transactionDetail.JsonNewValue = JsonConvert.SerializeObject(orderDetail);
                                                            // IsEdited compares the serialized JSON strings, so
                                                            // a change in any detail field, such as PutawayQty,
                                                            // counts as an edit.
                                                            transactionDetail.IsEdited = !transactionDetail.JsonOldValue.Equals(transactionDetail.JsonNewValue);
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        if (orderTran.Count > 0)
                                        {
                                            await Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateOrderTransactionWithConnAsync(orderTran, userId, userName, ipAddress, compId, OperationType.EDIT);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Log(compId, "Discrepancy Putaway", LogHelper.GetExceptionMessage(ex));
                                }

                                // Summaries are rebuilt for each item in the bins named by the
                                // request lines' BinId, and for each item in the target bin.
                                var summaries = new List<SummaryModel>();
                                // A BinId with no matching row leaves a null Bin in its summary
                                // entry.
                                var bins = connection.Query<a_bin, a_zone, a_bin>(@"select * from a_bin a inner join a_zone b on a.zoneid = b.zoneid where a.BinId in @BinIds",
                                    (bin, zone) => {
                                        bin.a_zone = zone;
                                        return bin; },
                                    new
                                    {
                                        BinIds = putawayList.ItemSerialList.Select(x => x.BinId)
                                    }, splitOn: "ZoneId").ToList();

                                // Example: lines for item 7 with BinId 3 and BinId 4 give entries
                                // for item 7 in bin 3 and in bin 4.
                                summaries.AddRange(putawayList.ItemSerialList.GroupBy(x => new { x.ItemMasterId, x.BinId }).Select(f => new SummaryModel { Bin = bins.FirstOrDefault(x => x.BinId == f.FirstOrDefault().BinId), ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList());
                                // Moved to target bin 9, the same lines add one entry for item 7
                                // in bin 9, since this grouping uses only the item.
                                summaries.AddRange(putawayList.ItemSerialList.GroupBy(x => x.ItemMasterId).Select(f => new SummaryModel { Bin = bin, ItemMasterId = f.FirstOrDefault().ItemMasterId }).ToList());

                                // UpdateSummary2 runs on a further task that is also not awaited.
                                _ = Task.Run(() =>
                                {
                                    Cyrivel.Core.V2.Helpers.InventoryHelper.UpdateSummary2(summaries, compId);
                                });
                            }
                        });

                        resp.Success = true;
                        resp.Message = "Serials have done putaway";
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
        /// Moves every direct child of pallet serialId into binId within its own context and saves
        /// each child at once. It closes the child's open receiving line and order in the same way
        /// as PrilenorUpdateSerialBin, then recurses into children that are themselves pallets.
        /// </summary>
        private void UpdatePalletBin(long serialId, int binId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // Reads the whole serial table on every call, including each recursive call, and
                // filters for children in memory.
                var serials = db.a_item_serial.ToList();
                var childSerialList = serials
                .Where(x => x.ParentSerialId == serialId)
                .ToList();

                // Each call creates its own timestamp id, so children and grandchildren can be
                // recorded under different ids.
                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                foreach (var childSerial in childSerialList)
                {
                    var originBin = childSerial.BinId;
                    childSerial.BinId = binId;
                    db.Entry(childSerial).State = System.Data.Entity.EntityState.Modified;
                    db.SaveChanges();

                    // Only the first open, received, active receiving line of the child is closed.
                    var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // The detail is reloaded before the increment. Only putawaySerial is
                        // marked Modified, but this context keeps automatic change detection, so
                        // the detail's new PutawayQty is saved with it.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;
                        db.Entry(putawaySerial).State = System.Data.Entity.EntityState.Modified;
                        db.SaveChanges();

                        var orderRef = putawaySerial.a_receiving_detail.a_receiving;
                        if (orderRef.IsPutaway == false && (orderRef.IsReceived || orderRef.IsClosed))
                        {
                            var remainingQty = orderRef.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive);
                            if (!remainingQty)
                            {
                                orderRef.IsPutaway = true;
                                orderRef.PutawayBy = _userService.GetUserId();
                                orderRef.PutawayDate = DateTime.Now;
                                orderRef.UpdatedBy = _userService.GetUserId();
                                orderRef.UpdatedDate = DateTime.Now;
                                // Here the order is marked Modified and saved directly, unlike the
                                // caller, which relies on a later DetectChanges.
                                db.Entry(orderRef).State = System.Data.Entity.EntityState.Modified;
                                db.SaveChanges();
                            }
                        }

                        // A transaction is written only when a receiving line was closed. A child
                        // without one is moved without a transaction record.
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, childSerial.IsPallet ? (int)childSerial.Packages : 0, originBin, childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                    }

                    // A nested pallet passes the same target bin down, so its whole subtree lands
                    // in binId.
                    if (childSerial.IsPallet)
                    {
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
