/*
 * Splits one stock serial into several and merges several serials into one, keeping serial rows,
 * weights, any linked picking and order quantities, and the serial transaction log in step. Every
 * action first checks API access, resolves the warehouse and finds the source serial under status
 * filters before changing anything. A split saves each new serial once to get its generated id,
 * builds the serial text and encoded EPC from that id, saves again, then reduces the mother serial
 * and writes paired Split To and Split From transactions under one timestamp id. Split responses
 * list each new serial and then the mother; a merge returns only the target.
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

namespace Cyrivel.Api.Controllers.JALNOTO
{
    /// <summary>
    /// Actions resolve under api/v1/jalnoto/MergeSplit. IgnoreApi keeps every action here out of
    /// ApiExplorer, so generated API documentation does not list them.
    /// </summary>
    [Route("api/v1/jalnoto/[controller]")]
    [ApiController] //<- allows auto response if model state is invalid
    [ApiExplorerSettings(IgnoreApi = true)]
    public class MergeSplitController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, company id, company settings and user id, which feed the
        /// access check, the log context, the debug flag and the CreatedBy values on new serials.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// The user service comes in through constructor injection and is kept for the life of the
        /// controller instance.
        /// </summary>
        public MergeSplitController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Shared by both split actions and run before any data changes. A child split asks for
        /// LabelQty labels of Qty each, so the whole amount must fit in the mother. A plain split
        /// moves one Qty, so only that amount is checked.
        /// </summary>
        private static bool IsValidSplitQty(JsonItemSerialList splitSerial, a_item_serial sn)
        {
            // A zero or negative Qty is rejected first. Without this, a negative split would add
            // stock to the mother serial instead of taking it away.
            if (splitSerial.Qty <= 0)
            {
                return false;
            }

            // Worked example: Qty 5, LabelQty 3, IsChildSplit true gives 15. This passes for a
            // mother holding 15 or 20 and fails for 12. An amount equal to the mother's quantity
            // is accepted.
            var totalSplitQty = splitSerial.IsChildSplit ? (decimal)splitSerial.Qty * splitSerial.LabelQty : splitSerial.Qty;
            return totalSplitQty <= sn.Qty;
        }


        /// <summary>
        /// Splits an unpicked or picked serial that is not a child. With IsChildSplit, each of
        /// LabelQty rounds cuts a new serial of Qty from the mother. Otherwise one new serial takes
        /// the remainder and the mother keeps exactly the requested Qty. A picked mother also has
        /// its picking serial, picking detail and order detail quantities reduced, and both its
        /// picking and order are marked unpicked.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateSplitSerial")]
        [HttpPost]
        public async Task<JsonResult> CreateSplitSerial(JsonItemSerialList splitSerial)
        {
            var resp = new JsonBatchResponse();
            // One log context per request. It records controller, action, client IP and username,
            // and each Log call adds the company id and a category.
            var Logger = new LogHelper
            {
                Controller = "MergeSplit",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(CreateSplitSerial)
            };

            // Every outcome, including this access failure, goes back as a JsonResult body with
            // Success false and a message rather than as an HTTP error status.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(), ControllerType.JALNOTOMergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The context is created per request and disposed when the block ends. Each
                // SaveChangesAsync below commits separately, so an early return leaves anything
                // saved before it in place.
                using (var db = new CyrivelDataEntities())
                {
                    // The company debug flag gates only the processing and discrepancy log lines.
                    // The split summary lines are written either way.
                    var enableDebug = _userService.GetUserCompany().EnableDebugMode;

                    var wareHouse = StandardHelper.GetWarehouse(splitSerial.Warehouse);

                    // An unknown warehouse stops the request before any lookup of the serial, and
                    // the message echoes the requested warehouse code.
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + splitSerial.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    // The company id used for logging comes from the warehouse's entity group, not
                    // from the caller's company.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // A timestamp down to milliseconds, shared by every transaction row this
                    // request writes, so the Split To and Split From pairs can be grouped.
                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    // The mother must be received, active and still in stock in a bin of this
                    // warehouse, and must have no parent serial. Unlike the picked-split action,
                    // IsPicked is not filtered here, because picked serials are handled below by
                    // adjusting their picking record.
                    var sn = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == splitSerial.Serial && x.IsReceived && x.IsActive && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsDisposalTransit && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ParentSerialId == null);
                    if (sn != null)
                    {
                        if (enableDebug)
                        {
                            Logger.Log(compId, "Split", "Serial Processing [Serial: " + sn.Serial + "]");
                        }

                        // The quantity check runs before the branches, so a rejected amount leaves
                        // the database untouched.
                        if (!IsValidSplitQty(splitSerial, sn))
                        {
                            resp.Success = false;
                            resp.Message = "Invalid split quantity for " + sn.Serial;

                            return new JsonResult(resp);
                        }

                        if (splitSerial.IsChildSplit)
                        {
                            // Each round makes one child of Qty. Example: mother 20, Qty 5,
                            // LabelQty 3 gives three children of 5 and leaves the mother at 5.
                            for (int i = 0; i < splitSerial.LabelQty; i++)
                            {
                                // IsPicked is read from the mother on each round, and the picking
                                // record is found again and reduced by Qty each time, so the
                                // picked totals drop by Qty times LabelQty in all.
                                if (sn.IsPicked)
                                {
                                    var pickingserial = await db.a_picking_serial.FirstOrDefaultAsync(s => s.ItemSerialId == sn.ItemSerialId && s.IsActive && s.IsPicked && !s.IsIssuedDO && !s.IsIssued);
                                    if (pickingserial != null)
                                    {
                                        // The same amount comes off the picking serial, its
                                        // picking detail and the order detail, which keeps the
                                        // three picked totals matched.
                                        pickingserial.Qty = pickingserial.Qty - splitSerial.Qty;
                                        pickingserial.a_picking_detail.PickedQty = pickingserial.a_picking_detail.PickedQty - splitSerial.Qty;
                                        pickingserial.a_picking_detail.a_order_detail.PickedQty = pickingserial.a_picking_detail.a_order_detail.PickedQty - splitSerial.Qty;
                                        // Clearing both flags marks the picking and the order as
                                        // no longer fully picked once stock leaves the picked
                                        // serial.
                                        pickingserial.a_picking_detail.a_picking.IsPicked = false;
                                        pickingserial.a_picking_detail.a_order_detail.a_order.IsPicked = false;
                                        // A negative total is only logged, and only when debug is
                                        // on. The values are still saved and the split goes ahead.
                                        if (pickingserial.Qty < 0 || pickingserial.a_picking_detail.PickedQty < 0 || pickingserial.a_picking_detail.a_order_detail.PickedQty < 0)
                                        {
                                            if (enableDebug)
                                            {
                                                Logger.Log(compId, "SplitPicked", "Discrepancy detected! Picking Serial Qty: " + pickingserial.Qty.ToString() + "; Picking Detail Qty: " + pickingserial.a_picking_detail.PickedQty.ToString() + "; Order Detail Qty: " + pickingserial.a_picking_detail.a_order_detail.PickedQty.ToString());
                                            }
                                        }
                                        db.Entry(pickingserial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();
                                    }
                                    else
                                    {
                                        // On any round after the first, the children and picking
                                        // changes from earlier rounds are already committed when
                                        // this failure returns.
                                        resp.Success = false;
                                        resp.Message = "No valid picking record found for " + sn.Serial;

                                        return new JsonResult(resp);
                                    }
                                }

                                // Serial and EncodedEPC start as "0" and are replaced after the
                                // first save. Weight is derived from the item's bag weight, not
                                // from the mother's weight. Example: Qty 5, bag weight 25 gives
                                // 125.
                                var newSerial = new a_item_serial
                                {
                                    Serial = "0",
                                    EncodedEPC = "0",
                                    Qty = splitSerial.Qty,
                                    IsReceived = true,
                                    BinId = sn.BinId,
                                    Weight = splitSerial.Qty * sn.a_item_master.DefaultBagWeight,
                                    ItemMasterId = sn.ItemMasterId,
                                    ItemUomId = sn.ItemUomId,
                                    CreatedBy = _userService.GetUserId(),
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    OriginSerialId = sn.ItemSerialId,
                                    IsActive = true
                                };
                                db.a_item_serial.Add(newSerial);
                                // This first save makes the database assign ItemSerialId, which
                                // the serial text and the EPC below depend on.
                                await db.SaveChangesAsync();

                                // The child is named from the mother's serial and its split count.
                                // Example: mother S with SplitCount 2 produces S-(3). SplitCount
                                // rises each round, so a loop of three gives S-(3), S-(4), S-(5).
                                newSerial.Serial = sn.Serial + "-(" + (sn.SplitCount + 1).ToString() + ")";
                                var objEpc = new epcEncoder();
                                // Builds prefix.ref.id from the item's printing template,
                                // left-padding the new id with zeros to EPCDigit places. Example:
                                // id 1234 with EPCDigit 6 becomes 001234. An id longer than
                                // EPCDigit is left as is.
                                string strTemp = $"{sn.a_item_master.a_printing_template.EPCPrefix}.{sn.a_item_master.a_printing_template.EPCRef}.{newSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0')}";
                                objEpc.epcEncoder7(strTemp);
                                // The encoder's epcData bytes become an uppercase hex string.
                                // BitConverter separates bytes with dashes, and removing them
                                // turns AB-CD into ABCD.
                                string EncodedEPC = BitConverter.ToString(objEpc.epcData).Replace("-", "");
                                newSerial.EncodedEPC = EncodedEPC;

                                // The second save stores the final serial text and EPC on the row
                                // already inserted.
                                db.Entry(newSerial).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // The mother loses the child's quantity and the child's computed
                                // weight. Example: mother 20 at 500 minus a child of 5 at 125
                                // leaves 15 at 375.
                                sn.Qty = sn.Qty - splitSerial.Qty;
                                sn.Weight = sn.Weight - newSerial.Weight;
                                // Incrementing here, after the child is named, is what makes the
                                // next child's suffix one higher.
                                sn.SplitCount = sn.SplitCount + 1;

                                db.Entry(sn).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // Written after both saves, so the Split To row carries the
                                // child's final id and quantity, with the mother as the linked
                                // serial. Packages are passed only for pallets and 0 otherwise.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split To", newSerial.ItemSerialId, newSerial.IsPallet ? (int)newSerial.Packages : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);
                                Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + " Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                // The Split From row uses the mother's already reduced quantity,
                                // so it records what is left, not what was taken.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split From", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);

                                // Each child goes into the response as it is made, with the item
                                // and UOM codes taken from the mother.
                                var jsonSerial = new JsonItemSerial
                                {
                                    SerialNo = newSerial.Serial,
                                    EpcNo = newSerial.EncodedEPC,
                                    Qty = newSerial.Qty,
                                    Weight = newSerial.Weight,
                                    ItemMasterCode = sn.a_item_master.Code,
                                    Description = sn.a_item_master.Description,
                                    ItemUomCode = sn.a_item_uom.Code
                                };
                                resp.SerialList.Add(jsonSerial);
                            }
                        }
                        else
                        {
                            // This picking adjustment happens once, before the mother's quantity
                            // changes, so sn.Qty below is still the original amount.
                            if (sn.IsPicked)
                            {
                                var pickingserial = await db.a_picking_serial.FirstOrDefaultAsync(s => s.ItemSerialId == sn.ItemSerialId && s.IsActive && s.IsPicked && !s.IsIssuedDO && !s.IsIssued);
                                if (pickingserial != null)
                                {
                                    // Example: a picked mother of 10 split at 4 sets the picking
                                    // serial to 4. The picking detail and order detail each lose
                                    // 6, the part that moves to the new serial.
                                    pickingserial.Qty = splitSerial.Qty;
                                    pickingserial.a_picking_detail.PickedQty = pickingserial.a_picking_detail.PickedQty - (sn.Qty - splitSerial.Qty);
                                    pickingserial.a_picking_detail.a_order_detail.PickedQty = pickingserial.a_picking_detail.a_order_detail.PickedQty - (sn.Qty - splitSerial.Qty);
                                    pickingserial.a_picking_detail.a_picking.IsPicked = false;
                                    pickingserial.a_picking_detail.a_order_detail.a_order.IsPicked = false;
                                    if (pickingserial.Qty < 0 || pickingserial.a_picking_detail.PickedQty < 0 || pickingserial.a_picking_detail.a_order_detail.PickedQty < 0)
                                    {
                                        if (enableDebug)
                                        {
                                            Logger.Log(compId, "SplitPicked", "Discrepancy detected! Picking Serial Qty: " + pickingserial.Qty.ToString() + "; Picking Detail Qty: " + pickingserial.a_picking_detail.PickedQty.ToString() + "; Order Detail Qty: " + pickingserial.a_picking_detail.a_order_detail.PickedQty.ToString());
                                        }
                                    }
                                    db.Entry(pickingserial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "No valid picking record found for " + sn.Serial;

                                    return new JsonResult(resp);
                                }
                            }

                            // In a plain split the new serial takes the remainder. Example: mother
                            // 10, requested 4 gives a new serial of 6, and the mother keeps 4. If
                            // the requested amount equals the mother's quantity, the new serial
                            // gets 0.
                            var newSerial = new a_item_serial
                            {
                                Serial = "0",
                                EncodedEPC = "0",
                                Qty = sn.Qty - splitSerial.Qty,
                                IsReceived = true,
                                BinId = sn.BinId,
                                Weight = (sn.Qty - splitSerial.Qty) * sn.a_item_master.DefaultBagWeight,
                                ItemMasterId = sn.ItemMasterId,
                                ItemUomId = sn.ItemUomId,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                PrintedCount = 0,
                                OriginSerialId = sn.ItemSerialId,
                                IsActive = true
                            };
                            db.a_item_serial.Add(newSerial);
                            await db.SaveChangesAsync();

                            // Named and EPC-encoded from the generated id in the same way as the
                            // child-split loop, and saved a second time below.
                            newSerial.Serial = sn.Serial + "-(" + (sn.SplitCount + 1).ToString() + ")";
                            var objEpc = new epcEncoder();
                            string strTemp = $"{sn.a_item_master.a_printing_template.EPCPrefix}.{sn.a_item_master.a_printing_template.EPCRef}.{newSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0')}";
                            objEpc.epcEncoder7(strTemp);
                            string EncodedEPC = BitConverter.ToString(objEpc.epcData).Replace("-", "");
                            newSerial.EncodedEPC = EncodedEPC;

                            db.Entry(newSerial).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            // Set only after the new serial's quantity has been worked out from
                            // the old value. Running this earlier would make the remainder wrong.
                            sn.Qty = splitSerial.Qty;
                            // The weight again drops by the new serial's computed weight, which
                            // comes from the bag weight rather than a share of the mother's
                            // recorded weight.
                            sn.Weight = sn.Weight - newSerial.Weight;
                            sn.SplitCount = sn.SplitCount + 1;

                            db.Entry(sn).State = EntityState.Modified;
                            await db.SaveChangesAsync();

                            // The transaction pair and the log line match the child-split path.
                            // The Split From row carries the mother's new quantity.
                            InventoryHelper.UpdateSerialTransaction(transactionId, "Split To", newSerial.ItemSerialId, newSerial.IsPallet ? (int)newSerial.Packages : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);
                            Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + " Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                            InventoryHelper.UpdateSerialTransaction(transactionId, "Split From", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);

                            var jsonSerial = new JsonItemSerial
                            {
                                SerialNo = newSerial.Serial,
                                EpcNo = newSerial.EncodedEPC,
                                Qty = newSerial.Qty,
                                Weight = newSerial.Weight,
                                ItemMasterCode = sn.a_item_master.Code,
                                Description = sn.a_item_master.Description,
                                ItemUomCode = sn.a_item_uom.Code
                            };
                            resp.SerialList.Add(jsonSerial);
                        }

                        // The mother is added after the new serials, so it is always the last
                        // entry in a successful split response.
                        var jsonSerialParent = new JsonItemSerial
                        {
                            SerialNo = sn.Serial,
                            EpcNo = sn.EncodedEPC,
                            Qty = sn.Qty,
                            Weight = sn.Weight,
                            ItemMasterCode = sn.a_item_master.Code,
                            Description = sn.a_item_master.Description,
                            ItemUomCode = sn.a_item_uom.Code
                        };
                        resp.SerialList.Add(jsonSerialParent);
                    }
                    else
                    {
                        // A missing or ineligible serial returns before any save, and the message
                        // echoes the serial text from the request.
                        resp.Success = false;
                        resp.Message = "Serial: " + splitSerial.Serial + " not found";

                        return new JsonResult(resp);
                    }

                    // A closing log line with the mother's remaining quantity, written only on the
                    // success path.
                    Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + " New Qty: " + sn.Qty.ToString() + "]");

                    resp.Success = true;
                    resp.Message = "Serial split successfully";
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
        /// Folds each listed serial into one target serial. The target gains each source's quantity
        /// and weight, and each source is deactivated and set to 0. The target and every source
        /// must share item and UOM, be active, unpicked and in this warehouse. The first source
        /// that fails these checks stops the loop with an error, but sources merged before it stay
        /// saved.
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

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(), ControllerType.JALNOTOMergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serialList = mergeList.ItemSerialList;
                    // Loads every serial row into this context, and sources are then matched in
                    // memory. Because the context tracks these rows, the target query below
                    // returns the same object, and changes made in the loop show up in later
                    // lookups.
                    var serials = await db.a_item_serial.ToListAsync();
                    var enableDebug = _userService.GetUserCompany().EnableDebugMode;

                    // The warehouse lookup and the not-found response work as in the split action.
                    var wareHouse = StandardHelper.GetWarehouse(mergeList.Warehouse);
                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + mergeList.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    // The target must be received, active, unpicked and in stock in this
                    // warehouse. Unlike the sources, it is not required to lack a parent serial.
                    var existSerial = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == mergeList.Serial && x.IsReceived && x.IsActive && !x.IsPicked && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsDisposalTransit && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                    if (existSerial == null)
                    {
                        resp.Success = false;
                        // A missing or ineligible target stops the request before any source is
                        // examined.
                        resp.Message = "Serial: " + mergeList.Serial + " exist serial is pallet";

                        return new JsonResult(resp);
                    }

                    // One timestamp id links every Merge To and Merge From row written for this
                    // request.
                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                    // A null list answers No items found. An empty list skips the loop and reports
                    // success with the target unchanged.
                    if (serialList != null)
                    {
                        foreach (var serial in serialList)
                        {
                            // A source matches by serial text or, when an EPC is given, by encoded
                            // EPC. It must also pass the stock filters, have no parent, not be the
                            // target, and share the target's item and UOM. A serial listed twice
                            // fails the second time, because the first merge already made it
                            // inactive.
                            var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && !x.IsPicked && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsDisposalTransit && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ParentSerialId == null && x.ItemSerialId != existSerial.ItemSerialId && x.ItemMasterId == existSerial.ItemMasterId && x.ItemUomId == existSerial.ItemUomId);
                            if (sn != null)
                            {
                                if (enableDebug)
                                {
                                    Logger.Log(compId, "Merge", "Serial Processing [Serial: " + sn.Serial + "]");
                                }

                                // Example: a target of 10 at 250 merging a source of 4 at 100
                                // becomes 14 at 350, and the totals grow with each source in the
                                // list.
                                existSerial.Qty = existSerial.Qty + sn.Qty;
                                existSerial.Weight = existSerial.Weight + sn.Weight;

                                db.Entry(existSerial).State = EntityState.Modified;

                                // The source is kept as a row but made inactive with zero
                                // quantity, so it drops out of the stock filters used above.
                                sn.IsActive = false;
                                sn.Qty = 0;

                                db.Entry(sn).State = EntityState.Modified;
                                // One save per source commits both the target's new totals and the
                                // source's deactivation together.
                                await db.SaveChangesAsync();

                                // Written after the save, so both transaction rows and the log
                                // line read the quantities as they stand after the merge. Each
                                // pair links the source and the target in opposite directions.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Merge To", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Merge, sn.ItemSerialId, existSerial.ItemSerialId);
                                Logger.Log(compId, "Merge", "Serial Merge [Existing Serial: " + existSerial.Serial + "; Qty: " + existSerial.Qty.ToString() + " Merge Serial: " + sn.Serial + "; Merge Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Merge From", existSerial.ItemSerialId, existSerial.IsPallet ? (int)existSerial.Packages : 0, existSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Merge, existSerial.ItemSerialId, sn.ItemSerialId);
                            }
                            else
                            {
                                // An unmatched serial returns an error, but sources merged earlier
                                // in this loop are already committed.
                                resp.Success = false;
                                resp.Message = "Serial: " + serial.SerialNo + " not found";

                                return new JsonResult(resp);
                            }
                        }

                        // Only the target, with its final totals, is returned; deactivated sources
                        // are not listed.
                        var jsonSerial = new JsonItemSerial
                        {
                            SerialNo = existSerial.Serial,
                            EpcNo = existSerial.EncodedEPC,
                            Qty = existSerial.Qty,
                            Weight = existSerial.Weight,
                            ItemMasterCode = existSerial.a_item_master.Code,
                            Description = existSerial.a_item_master.Description,
                            ItemUomCode = existSerial.a_item_uom.Code
                        };
                        resp.SerialList.Add(jsonSerial);

                        resp.Success = true;
                        resp.Message = "Serial merged successfully";

                        // The closing log line records the target's final quantity after every
                        // source has been folded in.
                        Logger.Log(compId, "Merge", "Serial Merge [Existing Serial: " + existSerial.Serial + " New Qty: " + existSerial.Qty.ToString() + "]");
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
        /// Splits a serial that is already picked. A picking record is required, and it loses every
        /// amount that moves to a new serial. Child splits send each new serial to the warehouse
        /// staging bin. A plain split keeps the new serial in the mother's bin and gives it the
        /// requested Qty, while the mother keeps the rest, the opposite of the plain split in
        /// CreateSplitSerial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateSplitPickedSerial")]
        [HttpPost]
        public async Task<JsonResult> CreateSplitPickedSerial(JsonItemSerialList splitSerial)
        {
            var resp = new JsonBatchResponse();
            // Logs from this action use the SplitPicked controller name, so its entries can be
            // told apart from the plain split action.
            var Logger = new LogHelper
            {
                Controller = "SplitPicked",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(CreateSplitPickedSerial)
            };

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Post.ToString(), ControllerType.JALNOTOMergeSplit.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var serial = splitSerial.ItemSerial;
                    var enableDebug = _userService.GetUserCompany().EnableDebugMode;

                    var wareHouse = StandardHelper.GetWarehouse(splitSerial.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + splitSerial.Warehouse.Code + " not found";

                        return new JsonResult(resp);
                    }

                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                    // Same filters as the plain split action, except that the mother must be
                    // picked. An unpicked serial lands in the not-found-or-not-picked branch.
                    var sn = await db.a_item_serial.FirstOrDefaultAsync(x => x.Serial == splitSerial.Serial && x.IsReceived && x.IsActive && x.IsPicked && !x.IsIssued && !x.IsMissing && !x.IsDisposed && !x.IsDisposalTransit && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && x.ParentSerialId == null);
                    if (sn != null)
                    {
                        if (enableDebug)
                        {
                            Logger.Log(compId, "SplitPicked", "Serial Processing [Serial: " + sn.Serial + "]");
                        }

                        // The quantity rule is shared with CreateSplitSerial and checked before
                        // any picking record is touched.
                        if (!IsValidSplitQty(splitSerial, sn))
                        {
                            resp.Success = false;
                            resp.Message = "Invalid split quantity for " + sn.Serial;

                            return new JsonResult(resp);
                        }

                        // The picking record is required on both paths and is looked up once
                        // before branching. If it is missing, nothing has been saved yet.
                        var pickingserial = await db.a_picking_serial.FirstOrDefaultAsync(s => s.ItemSerialId == sn.ItemSerialId && s.IsActive && s.IsPicked && !s.IsIssuedDO && !s.IsIssued);
                        if (pickingserial != null)
                        {
                            if (splitSerial.IsChildSplit)
                            {
                                for (int i = 0; i < splitSerial.LabelQty; i++)
                                {
                                    // The same picking record object is reduced on each round.
                                    // Example: picking serial 20, Qty 5, LabelQty 3 leaves 5 after
                                    // three rounds.
                                    pickingserial.Qty = pickingserial.Qty - splitSerial.Qty;
                                    pickingserial.a_picking_detail.PickedQty = pickingserial.a_picking_detail.PickedQty - splitSerial.Qty;
                                    pickingserial.a_picking_detail.a_order_detail.PickedQty = pickingserial.a_picking_detail.a_order_detail.PickedQty - splitSerial.Qty;
                                    pickingserial.a_picking_detail.a_picking.IsPicked = false;
                                    pickingserial.a_picking_detail.a_order_detail.a_order.IsPicked = false;
                                    // As in the other split action, a negative total is logged
                                    // only under debug and does not stop the split.
                                    if (pickingserial.Qty < 0 || pickingserial.a_picking_detail.PickedQty < 0 || pickingserial.a_picking_detail.a_order_detail.PickedQty < 0)
                                    {
                                        if (enableDebug)
                                        {
                                            Logger.Log(compId, "Split Picked", "Discrepancy detected! Picking Serial Qty: " + pickingserial.Qty.ToString() + "; Picking Detail Qty: " + pickingserial.a_picking_detail.PickedQty.ToString() + "; Order Detail Qty: " + pickingserial.a_picking_detail.a_order_detail.PickedQty.ToString());
                                        }
                                    }
                                    db.Entry(pickingserial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // Each child goes to the staging bin that
                                    // GetStagingBinLocationId returns for this warehouse. Reading
                                    // .Value throws if that call returns no bin. The child also
                                    // copies the mother's received by and received date.
                                    var newSerial = new a_item_serial
                                    {
                                        Serial = "0",
                                        EncodedEPC = "0",
                                        Qty = splitSerial.Qty,
                                        IsReceived = true,
                                        Weight = splitSerial.Qty * sn.a_item_master.DefaultBagWeight,
                                        BinId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, false, false, true).Value,
                                        ItemMasterId = sn.ItemMasterId,
                                        ItemUomId = sn.ItemUomId,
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

                                    // The suffix comes from the mother's running SplitCount, so
                                    // children made in one request get consecutive numbers.
                                    newSerial.Serial = sn.Serial + "-(" + (sn.SplitCount + 1).ToString() + ")";
                                    var objEpc = new epcEncoder();
                                    string strTemp = $"{sn.a_item_master.a_printing_template.EPCPrefix}.{sn.a_item_master.a_printing_template.EPCRef}.{newSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0')}";
                                    objEpc.epcEncoder7(strTemp);
                                    string EncodedEPC = BitConverter.ToString(objEpc.epcData).Replace("-", "");
                                    newSerial.EncodedEPC = EncodedEPC;

                                    db.Entry(newSerial).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // The mother is reduced by the child's stored quantity and
                                    // computed weight. Example: mother 20 with children of 5 goes
                                    // 15, 10, 5.
                                    sn.Qty = sn.Qty - newSerial.Qty;
                                    sn.Weight = sn.Weight - newSerial.Weight;
                                    sn.SplitCount = sn.SplitCount + 1;

                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // In this branch the transaction label is SplitPicked for both
                                    // rows, and the Split To and Split From text goes in the later
                                    // string argument instead.
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "SplitPicked", newSerial.ItemSerialId, newSerial.IsPallet ? (int)newSerial.Packages : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Split To", TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);
                                    Logger.Log(compId, "SplitPicked", "Serial Split [Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + " Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                    InventoryHelper.UpdateSerialTransaction(transactionId, "SplitPicked", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), "Split From", TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);

                                    var jsonSerial = new JsonItemSerial
                                    {
                                        SerialNo = newSerial.Serial,
                                        EpcNo = newSerial.EncodedEPC,
                                        Qty = newSerial.Qty,
                                        Weight = newSerial.Weight,
                                        ItemMasterCode = sn.a_item_master.Code,
                                        Description = sn.a_item_master.Description,
                                        ItemUomCode = sn.a_item_uom.Code
                                    };
                                    resp.SerialList.Add(jsonSerial);
                                }
                            }
                            else
                            {
                                // A plain picked split takes the requested Qty off the picking
                                // serial and off both picked totals. Example: picking serial 10
                                // and a split of 4 leaves 6.
                                pickingserial.Qty = pickingserial.Qty - splitSerial.Qty;
                                pickingserial.a_picking_detail.PickedQty = pickingserial.a_picking_detail.PickedQty - splitSerial.Qty;
                                pickingserial.a_picking_detail.a_order_detail.PickedQty = pickingserial.a_picking_detail.a_order_detail.PickedQty - splitSerial.Qty;
                                pickingserial.a_picking_detail.a_picking.IsPicked = false;
                                pickingserial.a_picking_detail.a_order_detail.a_order.IsPicked = false;
                                if (pickingserial.Qty < 0 || pickingserial.a_picking_detail.PickedQty < 0 || pickingserial.a_picking_detail.a_order_detail.PickedQty < 0)
                                {
                                    if (enableDebug)
                                    {
                                        Logger.Log(compId, "Split Picked", "Discrepancy detected! Picking Serial Qty: " + pickingserial.Qty.ToString() + "; Picking Detail Qty: " + pickingserial.a_picking_detail.PickedQty.ToString() + "; Order Detail Qty: " + pickingserial.a_picking_detail.a_order_detail.PickedQty.ToString());
                                    }
                                }
                                db.Entry(pickingserial).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // This new serial stays in the mother's bin and takes the
                                // requested Qty. Example: a mother of 10 split at 4 gives a new
                                // serial of 4 and leaves the mother at 6.
                                var newSerial = new a_item_serial
                                {
                                    Serial = "0",
                                    EncodedEPC = "0",
                                    Qty = splitSerial.Qty,
                                    IsReceived = true,
                                    BinId = sn.BinId,
                                    Weight = splitSerial.Qty * sn.a_item_master.DefaultBagWeight,
                                    ItemMasterId = sn.ItemMasterId,
                                    ItemUomId = sn.ItemUomId,
                                    CreatedBy = _userService.GetUserId(),
                                    CreatedDate = DateTime.Now,
                                    PrintedCount = 0,
                                    OriginSerialId = sn.ItemSerialId,
                                    IsActive = true
                                };
                                db.a_item_serial.Add(newSerial);
                                await db.SaveChangesAsync();

                                // The new serial is named and EPC-encoded from its generated id
                                // exactly as in the other split paths, with a second save to store
                                // the result.
                                newSerial.Serial = sn.Serial + "-(" + (sn.SplitCount + 1).ToString() + ")";
                                var objEpc = new epcEncoder();
                                string strTemp = $"{sn.a_item_master.a_printing_template.EPCPrefix}.{sn.a_item_master.a_printing_template.EPCRef}.{newSerial.ItemSerialId.ToString().PadLeft(sn.a_item_master.a_printing_template.EPCDigit, '0')}";
                                objEpc.epcEncoder7(strTemp);
                                string EncodedEPC = BitConverter.ToString(objEpc.epcData).Replace("-", "");
                                newSerial.EncodedEPC = EncodedEPC;

                                db.Entry(newSerial).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // The mother's reduction uses the new serial's stored quantity and
                                // weight, which equal the requested amount and the weight derived
                                // from the bag weight.
                                sn.Qty = sn.Qty - newSerial.Qty;
                                sn.Weight = sn.Weight - newSerial.Weight;
                                sn.SplitCount = sn.SplitCount + 1;

                                db.Entry(sn).State = EntityState.Modified;
                                await db.SaveChangesAsync();

                                // This path writes Split To and Split From as the labels with
                                // empty extra text, matching CreateSplitSerial rather than the
                                // child branch above.
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split To", newSerial.ItemSerialId, newSerial.IsPallet ? (int)newSerial.Packages : 0, newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Split, newSerial.ItemSerialId, sn.ItemSerialId);
                                Logger.Log(compId, "Split", "Serial Split [Mother Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + " Split Serial: " + newSerial.Serial + "; Split Qty: " + newSerial.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "]");
                                InventoryHelper.UpdateSerialTransaction(transactionId, "Split From", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Split, sn.ItemSerialId, newSerial.ItemSerialId);

                                var jsonSerial = new JsonItemSerial
                                {
                                    SerialNo = newSerial.Serial,
                                    EpcNo = newSerial.EncodedEPC,
                                    Qty = newSerial.Qty,
                                    Weight = newSerial.Weight,
                                    ItemMasterCode = sn.a_item_master.Code,
                                    Description = sn.a_item_master.Description,
                                    ItemUomCode = sn.a_item_uom.Code
                                };
                                resp.SerialList.Add(jsonSerial);
                            }

                            // The mother goes last in the response, after every child or the
                            // single new serial.
                            var jsonSerialParent = new JsonItemSerial
                            {
                                SerialNo = sn.Serial,
                                EpcNo = sn.EncodedEPC,
                                Qty = sn.Qty,
                                Weight = sn.Weight,
                                ItemMasterCode = sn.a_item_master.Code,
                                Description = sn.a_item_master.Description,
                                ItemUomCode = sn.a_item_uom.Code
                            };
                            resp.SerialList.Add(jsonSerialParent);
                        }
                        else
                        {
                            // Reached only when the picked mother has no active, picked, unissued
                            // picking serial; no rows have been changed at this point.
                            resp.Success = false;
                            resp.Message = "No valid picking record found for " + sn.Serial;

                            return new JsonResult(resp);
                        }
                    }
                    else
                    {
                        // The same message covers a serial that does not exist and one that exists
                        // but is not yet picked.
                        resp.Success = false;
                        resp.Message = "Serial: " + splitSerial.Serial + " not found or yet to be picked";

                        return new JsonResult(resp);
                    }

                    // The closing log line reports the mother's remaining quantity after all
                    // children have been cut.
                    Logger.Log(compId, "Split Picked", "Serial Split [Mother Serial: " + sn.Serial + " New Qty: " + sn.Qty.ToString() + "]");

                    resp.Success = true;
                    resp.Message = "Serial split successfully";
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
