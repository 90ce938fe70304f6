/*
 * Puts discrepancy-order serials away into a bin over HTTP PUT. After an access check, each
 * submitted serial is matched to an active discrepancy order, to a received serial record in the
 * warehouse and to an open discrepancy line. Its discrepancy serial is then flagged as put away,
 * and its inventory counts move from its old bin to the target bin. For pallet serials,
 * UpdatePalletBin opens its own context and recursively rebins the child serials, closing out
 * their receiving serials and receivings along the way. UpdatePalletReceiving walks a pallet's
 * children the same way to mark them received. Processing stops at the first serial that fails to
 * match, but work already saved for earlier serials stays saved.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Returns a JsonBatchResponse. Success is false with a message when access is denied, the
        /// warehouse or bin lookup fails, the serial list is null, or any serial fails to match its
        /// order, serial record, line or discrepancy serial.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateDiscrepancyOrderSerialBin")]
        [HttpPut]
        public async Task<JsonResult> UpdateDiscrepancyOrderSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();
            // Built once per request and reused for the log entry written after each successful
            // putaway.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDiscrepancyOrderSerialBin"
            };

            // Requires Write access on the Discrepancy controller type for the caller's username,
            // company and IP; otherwise the response is "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Write.ToString(), ControllerType.Discrepancy.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // With auto-detect off, edits are only saved if the entity is explicitly marked
                // Modified or DetectChanges runs first, which is why every save below is preceded
                // by one of the two.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    //disable auto detect changes
                    db.Configuration.AutoDetectChangesEnabled = false;

                    var serialList = putawayList.ItemSerialList;
                    // Whole tables are loaded into memory, so the matching inside the loop is LINQ
                    // to Objects over these lists, not database queries.
                    var serials = await db.a_item_serial.ToListAsync();
                    var discrepancyOrders = await db.a_discrepancy.ToListAsync();
                    var packings = await db.a_packing.ToListAsync();
                    var pickingSerials = await db.a_picking_serial.ToListAsync();

                    // The warehouse is resolved first because the bin lookup and the serial
                    // matching both depend on its WarehouseId.
                    var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";
                        return new JsonResult(resp);
                    }

                    // The company id is used only to tag the log entries.
                    var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                    // The bin must belong to the resolved warehouse.
                    var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);
                    if (bin == null)
                    {
                        resp.Success = false;
                        resp.Message = "Bin: " + putawayList.BinCode + " not found";
                        return new JsonResult(resp);
                    }

                    if (serialList != null)
                    {
                        // One millisecond timestamp is shared by every serial bin transaction
                        // written in this request, grouping them together.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        foreach (var serial in serialList)
                        {
                            //find discrepancy order
                            var discrepancyOrder = discrepancyOrders.FirstOrDefault(x => x.DiscrepancyRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled);
                            // Only an active, non-cancelled order with a matching reference number
                            // qualifies; otherwise the request ends with "Delivery order ... not
                            // found".
                            if (discrepancyOrder != null)
                            {
                                //find serial  
                                var sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (!string.IsNullOrEmpty(serial.EpcNo) && x.EncodedEPC == serial.EpcNo)) && x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                // A serial matches on the serial text, or on the EPC when one is
                                // supplied. It must also be received, active and currently in a
                                // bin of this warehouse, and the first match wins.
                                if (sn != null)
                                {
                                    // Picks a line for the same item with outstanding quantity:
                                    // received 5 with 3 put away is eligible, while received 5
                                    // with 5 put away is skipped.
                                    var discrepancyDetail = discrepancyOrder.a_discrepancy_detail.FirstOrDefault(x => x.a_delivery_order_detail.ItemMasterId == sn.ItemMasterId && x.IsActive && (x.ReceivedQty - x.PutawayQty) > 0);

                                    if (discrepancyDetail != null)
                                    {
                                        a_discrepancy_serial discrepancySerial;

                                        // A loose serial links through the delivery order serial's
                                        // picking serial; a packaged one links through its packing
                                        // serial to the picking serial. A missing link never
                                        // matches.
                                        if (!serial.IsPackage)
                                        {
                                            discrepancySerial = discrepancyDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_picking_serial?.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        }
                                        else
                                        {
                                            discrepancySerial = discrepancyDetail.a_discrepancy_serial.FirstOrDefault(x => x.a_delivery_order_serial.a_packing_serial != null && x.a_delivery_order_serial.a_packing_serial.a_picking_serial.ItemSerialId == sn.ItemSerialId && x.IsReceived && !x.IsPutaway);
                                        }

                                        if (discrepancySerial != null)
                                        {
                                            //update issueput away.
                                            discrepancySerial.IsPutaway = true;
                                            discrepancySerial.PutawayDate = DateTime.Now;
                                            discrepancySerial.PutawayBy = _userService.GetUserId();
                                            // Updated through the discrepancy serial's own detail
                                            // navigation, so a detail at 3 with a serial Qty of 2
                                            // becomes 5.
                                            discrepancySerial.a_discrepancy_detail.PutawayQty += sn.Qty;

                                            // Only this discrepancy serial is marked Modified;
                                            // other in-memory edits are saved when DetectChanges
                                            // runs before a later save.
                                            db.Entry(discrepancySerial).State = EntityState.Modified;
                                            await db.SaveChangesAsync();

                                            //update inventory count
                                            var originBinId = sn.BinId;
                                            // The origin bin and zone are captured before BinId is
                                            // overwritten, because the transaction record needs
                                            // the origin bin.
                                            var originZoneId = sn.a_bin.ZoneId;

                                            //minus count from original bin
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                            //update serial bin
                                            sn.BinId = bin.BinId;
                                            // Reloads the navigation so that a_bin and
                                            // a_bin.a_zone point at the new bin; without it, the
                                            // credit calls below would hit the old zone and
                                            // warehouse.
                                            sn.a_bin = db.a_bin.Find(bin.BinId);

                                            //update count to new bin
                                            InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                            InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                            // Recorded as a DiscrepancyPutaway linked to the
                                            // discrepancy serial id. Packages is read only for
                                            // pallets, and its .Value requires it to be set.
                                            InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, originBinId, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.DiscrepancyPutaway, discrepancySerial.DiscrepancySerialId);
                                            Logger.Log(compId, "Discrepancy Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Location: " + sn.a_bin.Code + "; Qty: " + sn.Qty + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Discrepancy Order: " + discrepancyOrder.DiscrepancyRefNo + "]");

                                            // A pallet's children are moved to the same bin
                                            // through a separate context.
                                            if (sn.IsPallet)
                                            {
                                                UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                            }
                                        }
                                        else
                                        {
                                            // Like the other failure branches, this saves before
                                            // returning. Edits made for earlier serials in the
                                            // batch, such as PutawayQty and BinId, therefore
                                            // persist despite the error response.
                                            db.ChangeTracker.DetectChanges();
                                            await db.SaveChangesAsync();
                                            resp.Success = false;
                                            resp.Message = "Serial: " + serial.SerialNo + " not found in order " + discrepancyOrder.DiscrepancyRefNo;
                                            return new JsonResult(resp);
                                        }
                                    }
                                    else
                                    {
                                        db.ChangeTracker.DetectChanges();
                                        await db.SaveChangesAsync();
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found in order " + discrepancyOrder.DiscrepancyRefNo;
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    db.ChangeTracker.DetectChanges();
                                    await db.SaveChangesAsync();
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";
                                    return new JsonResult(resp);
                                }

                                //check all serial for the discrepancy order
                                if (!discrepancyOrder.IsPutaway)
                                {
                                    // The order is flagged as put away only once it is received or
                                    // closed and no line, active or not, has outstanding quantity.
                                    if (discrepancyOrder.IsReceived || discrepancyOrder.IsClosed)
                                    {
                                        var putawayCheck = discrepancyOrder.a_discrepancy_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);

                                        //closed
                                        if (!putawayCheck)
                                        {
                                            discrepancyOrder.IsPutaway = true;
                                            discrepancyOrder.PutawayDate = DateTime.Now;

                                            db.Entry(discrepancyOrder).State = EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                db.ChangeTracker.DetectChanges();
                                await db.SaveChangesAsync();
                                resp.Success = false;
                                resp.Message = "Delivery order " + serial.OrderNo + " not found";
                                return new JsonResult(resp);
                            }
                        }

                        // Picks up in-memory edits that were never explicitly marked, such as the
                        // serials' new BinId, before the final save.
                        db.ChangeTracker.DetectChanges();
                        await db.SaveChangesAsync();

                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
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
        /// Marks every serial whose ParentSerialId equals serialId as received and clears its
        /// picked, issued and transfer-transit flags. Each child is saved on its own, and child
        /// pallets are handled depth-first by recursion, each level in its own context.
        /// </summary>
        void UpdatePalletReceiving(long serialId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                // The whole table is loaded again at every recursion level before filtering for
                // children.
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();

                foreach (var childSerial in childSerials)
                {
                    childSerial.IsReceived = true;
                    //inbound
                    childSerial.IsPicked = false;
                    childSerial.IsIssued = false;
                    childSerial.IsTransferTransit = false;

                    db.Entry(childSerial).State = EntityState.Modified;
                    db.SaveChanges();

                    if (childSerial.IsPallet)
                    {
                        UpdatePalletReceiving(childSerial.ItemSerialId);
                    }
                }
            }
        }

        /// <summary>
        /// Moves every child of serialId into binId, saving each one, and closes out its pending
        /// receiving serial. It then recurses into child pallets with the same target bin, each
        /// level opening its own context.
        /// </summary>
        void UpdatePalletBin(long serialId, int binId)
        {
            using (CyrivelDataEntities db = new CyrivelDataEntities())
            {
                var serials = db.a_item_serial.ToList();
                var childSerials = serials.Where(x => x.ParentSerialId == serialId).ToList();
                // Each recursion level creates its own transaction id, so nested pallets are
                // grouped separately from their parent's children.
                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                foreach (var childSerial in childSerials)
                {
                    var originBin = childSerial.BinId;
                    childSerial.BinId = binId;

                    db.Entry(childSerial).State = EntityState.Modified;
                    db.SaveChanges();

                    //update putaway flag in receiving
                    var putawaySerial = childSerial.a_receiving_serial.FirstOrDefault(x => x.IsReceived && !x.IsPutaway && x.IsActive);

                    // Only the first received, not-yet-put-away, active receiving serial is
                    // closed. A child without one is still rebinned but gets no transaction
                    // record.
                    if (putawaySerial != null)
                    {
                        putawaySerial.IsPutaway = true;
                        putawaySerial.PutawayBy = _userService.GetUserId();
                        putawaySerial.PutawayDate = DateTime.Now;
                        // The detail is reloaded from the database before the increment, so the
                        // stored value is the base: stored 2 plus Qty 3 gives 5.
                        db.Entry(putawaySerial.a_receiving_detail).Reload();
                        putawaySerial.a_receiving_detail.PutawayQty += putawaySerial.Qty;

                        db.Entry(putawaySerial).State = EntityState.Modified;
                        db.SaveChanges();

                        var receiving = putawaySerial.a_receiving_detail.a_receiving;
                        //update receiving
                        if (!receiving.IsPutaway)
                        {
                            // The receiving is closed out only if it is received or closed and no
                            // active line still has quantity to put away.
                            if (receiving.IsReceived || receiving.IsClosed)
                            {
                                // Unlike the discrepancy-order check, inactive lines are ignored
                                // here.
                                var putawayCheck = receiving.a_receiving_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0 && x.IsActive);

                                //closed
                                if (!putawayCheck)
                                {
                                    receiving.IsPutaway = true;
                                    receiving.PutawayBy = _userService.GetUserId();
                                    receiving.PutawayDate = DateTime.Now;
                                    receiving.UpdatedBy = _userService.GetUserId();
                                    receiving.UpdatedDate = DateTime.Now;

                                    db.Entry(receiving).State = EntityState.Modified;
                                    db.SaveChanges();
                                }
                            }
                        }

                        // Written as a Putaway linked to the receiving serial id, using the origin
                        // bin captured before BinId was overwritten.
                        InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", childSerial.ItemSerialId, childSerial.IsPallet ? childSerial.Packages.Value : 0, originBin, childSerial.BinId, childSerial.Qty, childSerial.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, putawaySerial.ReceivingSerialId);
                    }

                    if (childSerial.IsPallet)
                    {
                        // The same target bin is passed down, so every nested level ends up in
                        // binId.
                        UpdatePalletBin(childSerial.ItemSerialId, binId);
                    }
                }
            }
        }
    }
}
