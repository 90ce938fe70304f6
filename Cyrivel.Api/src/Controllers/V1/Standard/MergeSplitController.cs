/*
 * Provides two authenticated endpoints that move stock quantity between item serials inside one
 * warehouse. Splitting takes quantity off a mother serial and puts it into new serials; merging
 * folds the quantity of listed serials into a target serial. Both endpoints check API access,
 * resolve the warehouse, and only accept serials that are received, active, not picked, issued,
 * missing, disposed or in disposal transit, and sit in a bin of that warehouse. Each request opens
 * its own CyrivelDataEntities context, and every moved quantity is recorded as a pair of serial
 * transactions sharing one timestamp-based id. Rejected input comes back as a JsonBatchResponse
 * with Success false and a message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    /// <summary>
    /// Excluded from the generated API description by ApiExplorerSettings, but still routed under
    /// api/v1/MergeSplit.
    /// </summary>
    [Route("api/v1/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class MergeSplitController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, user id, company id and company settings; both endpoints
        /// read all of these from it.
        /// </summary>
        private readonly IUserService _userService;

        public MergeSplitController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Splits quantity off one unnested mother serial. In normal mode it creates LabelQty new
        /// serials of Qty each. In pairing mode it creates one serial named by PairingSerial. The
        /// mother's quantity is reduced after each new serial.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [Route("CreateSplitSerial")]
        [HttpPost]
        public async Task<JsonResult> CreateSplitSerial(JsonItemSerialList splitSerial)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // Log context shared by the debug logs and the per-split logs below.
            LogHelper Logger = new LogHelper
            {
                Controller = "MergeSplit",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateSplitSerial"
            };

            // The access check uses action C on the Split controller type together with the client
            // IP; if it fails, nothing is read or written.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.C.ToString(), ControllerType.Split.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // Unused below; all fields are read from splitSerial directly.
                    JsonItemSerial serial = splitSerial.ItemSerial;
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Split", "Incoming Split: " + JsonConvert.SerializeObject(splitSerial));

                    // A missing warehouse ends the request before any serial lookup.
                    var wareHouse = StandardHelper.GetWarehouse(splitSerial.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + splitSerial.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // The company id for log entries comes from the warehouse's entity group, not
                    // from the calling user.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // Millisecond timestamp, e.g. 20240101120000123 style digits; every
                    // transaction row written by this request carries it, so the To and From rows
                    // of all splits can be grouped.
                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // The ParentSerialId == null condition restricts splitting to serials that are
                    // not nested under another serial; a serial that fails any condition is
                    // reported as not found.
                    var sn = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == splitSerial.Serial
                                                                               && x.IsReceived == true
                                                                               && x.IsActive == true
                                                                               && x.IsPicked == false
                                                                               && x.IsIssued == false
                                                                               && x.IsMissing == false
                                                                               && x.IsDisposed == false
                                                                               && x.IsDisposalTransit == false
                                                                               && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                                                               && x.ParentSerialId == null);
                    if (sn != null)
                    {
                        // Qty <= 0 is tested first, so the later division by Qty never sees zero.
                        // In normal mode the mother must cover LabelQty pieces of Qty: with sn.Qty
                        // 12 and Qty 4, sn.Qty / Qty is 3, so LabelQty 3 passes and 4 is rejected.
                        // Pairing creates a single serial, so only Qty > sn.Qty is checked there.
                        if (splitSerial.Qty <= 0 || (splitSerial.IsPairing ? splitSerial.Qty > sn.Qty : splitSerial.LabelQty > sn.Qty / splitSerial.Qty))
                        {
                            resp.Success = false;
                            resp.Message = "Invalid split quantity for serial: " + sn.Serial;
                            return new JsonResult(resp);
                        }

                        // New serials take the UOM chosen by code from the item's active UOMs when
                        // the company converts UOMs; otherwise they inherit the mother's UOM.
                        int uom = 0;
                        if (wareHouse.a_entity.a_entity_group.a_company.EnableUOMConversion)
                        {
                            uom = sn.a_item_master.a_item_uom.FirstOrDefault(x => x.Code == splitSerial.SelectedUOM.Code && x.IsActive == true).ItemUomId;
                        }
                        else
                        {
                            uom = sn.ItemUomId.Value;
                        }

                        if (_userService.GetUserCompany().EnableDebugMode)
                            Logger.Log(compId, "Split", "Serial Processing [Serial: " + sn.Serial + "]");
                        // Normal mode: one new serial per label.
                        if (!splitSerial.IsPairing)
                        {
                            for (int i = 0; i < splitSerial.LabelQty; i++)
                            {
                                // Serial and EncodedEPC start as the placeholder "0" because both
                                // are built from ItemSerialId, which exists only after the first
                                // save.
                                a_item_serial newSerial = new a_item_serial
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
                                    IsActive = true,
                                    Batch = sn.Batch
                                };

                                // This save assigns the database identity used below.
                                db.a_item_serial.Add(newSerial);
                                await db.SaveChangesAsync();

                                // The serial number is "A" plus the id padded to seven digits,
                                // e.g. id 42 gives A0000042.
                                newSerial.Serial = "A" + newSerial.ItemSerialId.ToString().PadLeft(7, '0');
                                epcEncoder e = new epcEncoder();
                                // The EPC text joins the item's printing template prefix,
                                // reference and the id padded to the template's digit count with
                                // dots; epcEncoder7 turns it into bytes.
                                string epcStr = string.Format("{0}.{1}.{2}", sn.a_item_master.a_printing_template.EPCPrefix, sn.a_item_master.a_printing_template.EPCRef, newSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0'));
                                e.epcEncoder7(epcStr);
                                // The encoded bytes are stored as one uppercase hex string with
                                // the separators from BitConverter removed.
                                string epcdata = BitConverter.ToString(e.epcData).Replace("-", "");
                                newSerial.EncodedEPC = epcdata;
                                db.Entry(newSerial).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // The mother is reduced once per label, so after the loop it has
                                // lost LabelQty × Qty in total.
                                sn.Qty = sn.Qty - newSerial.Qty;
                                // When the remaining quantity falls below one unit of the mother's
                                // non-base UOM, the mother is moved to a smaller UOM so its
                                // quantity stays meaningful. For example, with a multiplier of 12
                                // and 8 left, it is switched.
                                if (sn.Qty < sn.a_item_uom.Multiplier && !sn.a_item_uom.IsBase)
                                {
                                    // Prefers the item's active base UOM; if none exists, it falls
                                    // back to the item's first active UOM.
                                    sn.ItemUomId = db.a_item_uom.Any(s => s.ItemMasterId == sn.ItemMasterId && s.IsBase == true && s.IsActive == true) ? db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == sn.ItemMasterId && s.IsBase == true && s.IsActive == true).ItemUomId : db.a_item_uom.FirstOrDefault(s => s.ItemMasterId == sn.ItemMasterId && s.IsActive == true).ItemUomId;
                                }
                                // Changes are saved step by step rather than in one transaction.
                                // Serials and quantity changes saved in earlier iterations stay in
                                // place if a later step throws.
                                db.Entry(sn).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // The To row carries the new serial's quantity. The From row below
                                // carries the mother's remaining quantity after this split. Both
                                // rows reference each other's ids.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split", newSerial.ItemSerialId, newSerial.IsPallet ? newSerial.Packages.Value : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Split To", TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);
                                Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty + " Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Split From", TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);
                            }
                        }
                        else
                        {
                            // Any active serial already using the pairing code blocks the split,
                            // regardless of item or warehouse.
                            var existingSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == splitSerial.PairingSerial && x.IsActive == true);
                            if (existingSerial == null)
                            {
                                // In pairing mode the supplied code serves as both serial and EPC,
                                // so no second save is needed to fill them in.
                                a_item_serial newSerial = new a_item_serial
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
                                    IsActive = true,
                                    Batch = sn.Batch
                                };

                                db.a_item_serial.Add(newSerial);
                                await db.SaveChangesAsync();

                                // Unlike normal mode, pairing never changes the mother's UOM, even
                                // when the remaining quantity drops below its multiplier.
                                sn.Qty = sn.Qty - newSerial.Qty;
                                db.Entry(sn).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // Same To/From transaction pair and log as in normal mode, written
                                // once since pairing creates a single serial.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split", newSerial.ItemSerialId, newSerial.IsPallet ? newSerial.Packages.Value : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Split To", TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);
                                Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty + " Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Split From", TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Serial: " + splitSerial.PairingSerial + " already exists";
                                return new JsonResult(resp);
                            }
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + splitSerial.Serial + " not found";
                        return new JsonResult(resp);
                    }

                    // Logged after either mode, with the mother's final quantity.
                    Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + " New Qty: " + sn.Qty + "]");

                    resp.Success = true;
                    resp.Message = "Serial split successfully";
                }
            }
            else
            {
                // Returned when the access check fails.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Merges each listed serial into the serial named by mergeList.Serial. The source's
        /// quantity is added to the target, and the source is deactivated with its quantity set to
        /// zero. Processing stops at the first listed serial that cannot be matched.
        /// </summary>
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        [Route("UpdateMergeSerial")]
        [HttpPut]
        public async Task<JsonResult> UpdateMergeSerial(JsonItemSerialList mergeList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper
            {
                Controller = "MergeSplit",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateMergeSerial"
            };

            // Uses the same access check as splitting (action C, Split controller type).
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.C.ToString(), ControllerType.Split.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = mergeList.ItemSerialList;
                    // Loads every serial row so that each listed entry can be matched in memory.
                    // These are the tracked instances, so a source deactivated in an earlier
                    // iteration no longer matches in a later one.
                    var serials = await db.a_item_serial.ToListAsync();
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Merge", "Incoming Merge: " + JsonConvert.SerializeObject(mergeList));
                    var wareHouse = StandardHelper.GetWarehouse(mergeList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + mergeList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // The target is filtered like a split mother except that nesting is not
                    // checked, so a serial with a parent can still receive merges.
                    var existSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == mergeList.Serial
                                                                                   && x.IsReceived == true
                                                                                   && x.IsActive == true
                                                                                   && x.IsPicked == false
                                                                                   && x.IsIssued == false
                                                                                   && x.IsMissing == false
                                                                                   && x.IsDisposed == false
                                                                                   && x.IsDisposalTransit == false
                                                                                   && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                    // A target that fails any condition ends the request before anything is
                    // merged.
                    if (existSerial == null)
                    {
                        resp.Success = false;
                        resp.Message = "Serial: " + mergeList.Serial + " exist serial is pallet";
                        return new JsonResult(resp);
                    }

                    // Shared by all Merge To and Merge From rows of this request.
                    string transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // A null list is rejected, while an empty list reaches the success message
                    // without merging anything.
                    if (serialList != null)
                    {
                        foreach (var serial in serialList)
                        {
                            // A source matches by serial number, or by EPC when one is given. It
                            // must meet the same state and warehouse rules as the target, must be
                            // unnested, must differ from the target, and must have the same item
                            // and UOM. Quantities therefore add without conversion.
                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo))
                                                                          && x.IsReceived == true
                                                                          && x.IsActive == true
                                                                          && x.IsPicked == false
                                                                          && x.IsIssued == false
                                                                          && x.IsMissing == false
                                                                          && x.IsDisposed == false
                                                                          && x.IsDisposalTransit == false
                                                                          && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId
                                                                          && x.ParentSerialId == null
                                                                          && x.ItemSerialId != existSerial.ItemSerialId
                                                                          && x.ItemMasterId == existSerial.ItemMasterId
                                                                          && x.ItemUomId == existSerial.ItemUomId);
                            if (sn != null)
                            {
                                // For example, a target with 5 and a source with 3 leave the
                                // target with 8.
                                existSerial.Qty += sn.Qty;
                                db.Entry(existSerial).State = EntityState.Modified;

                                // The source is kept as an inactive row with zero quantity rather
                                // than deleted.
                                sn.IsActive = false;
                                sn.Qty = 0;
                                db.Entry(sn).State = EntityState.Modified;

                                // Each merge is saved on its own. If a later entry is not found,
                                // the merges already saved remain, and the request still returns
                                // Success false.
                                await db.SaveChangesAsync();

                                // The source's quantity was already zeroed, so the Merge To row
                                // and the log record 0 for it. The Merge From row records the
                                // target's new total.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Merge", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Merge To", TransactionType.Merge, sn.ItemSerialId, existSerial.ItemSerialId);
                                Logger.Log(compId, "Merge", "Serial Merge [Existing Serial: " + existSerial.Serial + "; Qty: " + existSerial.Qty + " Merge Serial: " + sn.Serial + "; Merge Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Merge", existSerial.ItemSerialId, existSerial.IsPallet ? existSerial.Packages.Value : 0, existSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Merge From", TransactionType.Merge, existSerial.ItemSerialId, sn.ItemSerialId);
                            }
                            else
                            {
                                // The same serial listed twice also ends up here on its second
                                // occurrence, because the first merge made it inactive.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";
                                return new JsonResult(resp);
                            }
                        }

                        // Reached only when every listed entry was merged.
                        resp.Success = true;
                        resp.Message = "Serial merged successfully";

                        Logger.Log(compId, "Merge", "Serial Merge [Existing Serial: " + existSerial.Serial + " New Qty: " + existSerial.Qty + "]");
                    }
                    else
                    {
                        // Returned when the request carries no serial list at all.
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
    }
}
