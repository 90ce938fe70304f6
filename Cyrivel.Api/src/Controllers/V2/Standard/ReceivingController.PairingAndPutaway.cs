/*
 * Receives serials into a warehouse and puts them away, reporting success or failure in a
 * JsonBatchResponse body. Every action builds a LogHelper for the caller and turns any exception
 * into a failure message. Most actions first check access through AclHelper. CreatePairingSerial
 * resolves the warehouse, staging bin, item and UOM, and rejects the request if any serial already
 * exists. It then inserts each serial as received, raises the stock summaries and records a
 * pairing transaction. Two actions hand their work to the Receiving logic class.
 * UpdateDeliveryOrderSerialBin checks every serial first, then moves each one to the target bin,
 * shifts summary quantities and marks delivery order rows and orders as put away.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Models;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.SignalR;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Registers serials for one item and UOM straight into the warehouse's staging bin as
        /// already received, with no order involved. The request's Warehouse,
        /// Master.ItemMasterCode, Master.ItemUomCode and ItemSerialList drive it. A failed lookup
        /// returns early with a message naming the missing code, and on success the request is also
        /// stored through _localDataService.
        /// </summary>
        [Route("CreatePairingSerial")]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        public async Task<JsonResult> CreatePairingSerial(JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();

            // The logger carries controller, action, caller IP and username, so each Log call
            // below only supplies company, category and text.
            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreatePairingSerial"
            };

            try
            {
                // Permission is checked for a Create action on the Receiving controller type,
                // using this user, company and client IP. A refusal is reported as "Not
                // authenticated!" in the body rather than as an HTTP error status.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var serialList = receivingList.ItemSerialList;
                        // Every serial row is loaded into memory once, and the duplicate check
                        // further down runs against this list.
                        var serials = await db.a_item_serial.ToListAsync();
                        // The warehouse is resolved before the serial list is checked, so a
                        // request with an unknown warehouse reports the warehouse error even when
                        // it carries no serials.
                        var wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + receivingList.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        // This company id, taken from the warehouse's entity group, is used for
                        // the per-serial processing logs; error logs use the caller's own company
                        // id instead.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // A null result means no staging bin was found for this warehouse with
                            // these flags, and the request fails with "Receiving bin not found".
                            var binLocationId = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);

                            if (binLocationId != null)
                            {
                                // The item is matched by code among active items only. The UOM
                                // lookup is limited to this item's id, so a UOM code that belongs
                                // only to another item is reported as not found.
                                var itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemMasterCode && x.IsActive);

                                if (itemMaster != null)
                                {
                                    var uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.Master.ItemUomCode && x.IsActive && x.ItemMasterId == itemMaster.ItemMasterId);

                                    if (uomMaster != null)
                                    {
                                        // One identifier serves the whole request: 17 digits from
                                        // the local clock (4 for the year, 2 each for month, day,
                                        // hour, minute and second, then 3 for milliseconds). Every
                                        // serial in the loop records its transaction under it.
                                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                        // Rejects the whole request before anything is written if
                                        // any incoming serial number matches an active stored
                                        // serial. Inactive rows with the same number do not block
                                        // it, and only the first clash is named.
                                        var existingSerial = serialList.FirstOrDefault(s => serials.Any(x => x.Serial == s.SerialNo && x.IsActive));

                                        if (existingSerial != null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "Serial: " + existingSerial.SerialNo + " already exists";

                                            return new JsonResult(resp);
                                        }

                                        foreach (var serial in serialList)
                                        {
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(compId, "Pairing Receiving", "Serial Processing [Serial: " + serial.SerialNo + "]");
                                            }

                                            // The serial number is also stored as the encoded EPC.
                                            // The record is created already received into the
                                            // staging bin by the caller, with a print count of
                                            // zero.
                                            var newSerial = new a_item_serial
                                            {
                                                Serial = serial.SerialNo,
                                                EncodedEPC = serial.SerialNo,
                                                Qty = serial.Qty,
                                                IsReceived = true,
                                                ReceivedBy = _userService.GetUserId(),
                                                ReceivedDate = DateTime.Now,
                                                BinId = binLocationId.Value,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                CreatedBy = _userService.GetUserId(),
                                                CreatedDate = DateTime.Now,
                                                PrintedCount = 0,
                                                IsActive = true
                                            };

                                            db.a_item_serial.Add(newSerial);
                                            // Saving per serial gives the new row its
                                            // database-assigned ItemSerialId before the
                                            // transaction record below uses it. If a later serial
                                            // fails, earlier ones stay saved with their summaries
                                            // updated, and the catch reports only the error
                                            // message.
                                            await db.SaveChangesAsync();

                                            // Adds Qty at four levels: the warehouse, bin, zone
                                            // and company item summaries, each resolved from the
                                            // new bin. Example: a serial of Qty 5 raises all four
                                            // totals for this item and UOM by 5.
                                            InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                            InventoryHelper.UpdateBinSummary(newSerial.BinId, newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                            InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);
                                            InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(newSerial.BinId), newSerial.ItemMasterId.Value, newSerial.ItemUomId.Value, newSerial.Qty);

                                            // Records an "Ad-Hoc Pairing" transaction of type
                                            // Pairing. The serial id is passed both as the subject
                                            // and as the final reference argument. The package
                                            // count is taken from Packages only when the serial is
                                            // a pallet, otherwise 0.
                                            InventoryHelper.UpdateSerialTransaction(transactionId, "Ad-Hoc Pairing", newSerial.ItemSerialId, (newSerial.IsPallet ? newSerial.Packages.Value : 0), newSerial.Qty, wareHouse.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Pairing, newSerial.ItemSerialId);
                                        }
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = "Item UOM: " + receivingList.Master.ItemUomCode + " not found";

                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                                        }

                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = "Item code: " + receivingList.Master.ItemMasterCode + " not found";

                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                                    }

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Receiving bin not found";

                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", "Error: [" + resp.Message + "]");
                                }

                                return new JsonResult(resp);
                            }

                            // Reached only after every serial was added; the request body is then
                            // handed to SaveLocalData under the "UpdateReceivingOrderDoc" key.
                            resp.Success = true;
                            resp.Message = "Serials have done receiving";

                            _localDataService.SaveLocalData(HttpContext, _userService.GetUserCompanyId(), _userService.GetUserId(), receivingList, _userService.GetUsername(), "UpdateReceivingOrderDoc");
                        }
                        else
                        {
                            // A null ItemSerialList gives this failure. An empty list instead
                            // passes through every lookup and the loop untouched, and reports
                            // success.
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception from the lookups, saves or helpers ends here. Its message becomes
                // the failure text returned to the caller, and it is logged only in debug mode.
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receives delivery order items by handing the request to
        /// Receiving.UpdateDeliveryOrderReceiving with the caller's company, user, username and IP.
        /// This action only gates access and maps the outcome to a response.
        /// </summary>
        [Route("UpdateDeliveryOrderReceivingOld")]
        [HttpPut]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        public async Task<JsonResult> UpdateDeliveryOrderReceivingOld(JsonItemSerialList receivingList)
        {
            var resp = new JsonBatchResponse();

            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderReceiving"
            };

            try
            {
                // Requires Update permission on the DeliveryOrder controller type.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.DeliveryOrder.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Success is reported whenever this call returns without throwing, so any
                        // failure inside it reaches the caller only as an exception caught below.
                        Receiving.UpdateDeliveryOrderReceiving(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), receivingList);

                        resp.Success = true;
                        resp.Message = "Sucessfully received!";
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Receiving", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Puts serials away by delegating to Receiving.UpdateSerialBin with the caller's identity
        /// and the target bin passed as an integer.
        /// </summary>
        [Route("UpdateSerialBin")]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        public async Task<JsonResult> UpdateSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();

            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateSerialBin"
            };

            try
            {
                // int.Parse needs BinCode to be a decimal integer string. A null or non-numeric
                // value throws before the call is made, and the parse error message is returned as
                // the failure text.
                Receiving.UpdateSerialBin(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), HttpContext.Connection.RemoteIpAddress.ToString(), int.Parse(putawayList.BinCode), putawayList);

                resp.Success = true;
                resp.Message = "Serials have done putaway";
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Normal Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Moves serials that arrived on transfer delivery orders from their current bins in this
        /// warehouse to one target bin. It marks the matching delivery order serial rows as put
        /// away and shifts summary quantities from the old location to the new one. It also flags a
        /// delivery order as put away once all of its received quantity has been placed.
        /// </summary>
        [Route("UpdateDeliveryOrderSerialBin")]
        [HttpPut]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Authorize]
        public async Task<JsonResult> UpdateDeliveryOrderSerialBin(JsonItemSerialList putawayList)
        {
            var resp = new JsonBatchResponse();

            var Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateDeliveryOrderSerialBin"
            };

            try
            {
                // Requires Pick permission on the Putaway controller type.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Pick.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // With automatic change detection off, property changes on tracked
                        // entities are seen only when DetectChanges runs or an entry's state is
                        // set explicitly. The explicit calls further down depend on this.
                        db.Configuration.AutoDetectChangesEnabled = false;

                        var serialList = putawayList.ItemSerialList;
                        // Serials and delivery orders are loaded whole into memory and filtered
                        // with LINQ to Objects below.
                        var serials = await db.a_item_serial.ToListAsync();
                        var deliveryOrders = await db.a_delivery_order.ToListAsync();
                        var packings = await db.a_packing.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(putawayList.Warehouse);

                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + putawayList.Warehouse.Code + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        // The target bin must belong to the resolved warehouse; a code from
                        // another warehouse is reported as not found.
                        var bin = StandardHelper.GetBinLocationByWarehouse(putawayList.BinCode, wareHouse.WarehouseId);

                        if (bin == null)
                        {
                            resp.Success = false;
                            resp.Message = "Bin: " + putawayList.BinCode + " not found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                            }

                            return new JsonResult(resp);
                        }

                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // Same 17-digit clock format as in pairing, shared by every move in
                            // this request.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            // Validation pass with no writes. The check applies to each serial
                            // whose OrderNo names an active, non-cancelled delivery order on a
                            // transfer order. Such a serial must match a stored serial that is
                            // received, active and in a bin of this warehouse, by serial number
                            // or, when EpcNo is given, by encoded EPC. One miss rejects the whole
                            // request. Serials whose order does not qualify are not checked here
                            // and are skipped by the next loop too.
                            foreach (var serial in serialList)
                            {
                                if (deliveryOrders.Any(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer) && !serials.Any(x =>
                                        (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) &&
                                        (x.IsReceived &&
                                        x.IsActive &&
                                        x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId)))
                                {
                                    resp.Success = false;
                                    resp.Message = "Serial: " + serial.SerialNo + " not found";

                                    return new JsonResult(resp);
                                }
                            }

                            foreach (var serial in serialList)
                            {
                                // Uses the same delivery order filter as the validation pass; when
                                // several rows share the reference number, the first is used.
                                var deliveryOrder = deliveryOrders.FirstOrDefault(x => x.DeliveryRefNo == serial.OrderNo && x.IsActive && !x.IsCancelled && x.a_order.IsTransfer);

                                if (deliveryOrder != null)
                                {
                                    var sn = serials.FirstOrDefault(x =>
                                        (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) &&
                                        (x.IsReceived &&
                                        x.IsActive &&
                                        x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId));

                                    if (sn != null)
                                    {
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(compId, "Transfer Putaway", "Serial Processing [Serial: " + sn.Serial + "]");
                                        }

                                        // Picks the first detail line for the serial's item that
                                        // still has quantity left to place. Example: a line with
                                        // Qty 10 and PutawayQty 10 is passed over, while one with
                                        // Qty 10 and PutawayQty 4 is taken. With no such line, or
                                        // no matching picked serial below, the serial stays where
                                        // it is and no error is returned.
                                        var deliveryOrderDetail = deliveryOrder.a_delivery_order_detail.FirstOrDefault(x => x.ItemMasterId == sn.ItemMasterId && (x.Qty - x.PutawayQty) > 0);

                                        if (deliveryOrderDetail != null)
                                        {
                                            Cyrivel.Data.Model.a_delivery_order_serial pickedSerial;

                                            // Loose serials are matched through their picking
                                            // serial, and package serials through the packing
                                            // serial's picking serial. Only rows already received
                                            // and not yet put away qualify, so a row is not put
                                            // away twice.
                                            if (!serial.IsPackage)
                                            {
                                                pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_picking_serial?.ItemSerialId == sn.ItemSerialId);
                                            }
                                            else
                                            {
                                                pickedSerial = deliveryOrderDetail.a_delivery_order_serial.FirstOrDefault(y => y.IsReceived && !y.IsPutaway && y.a_packing_serial?.a_picking_serial.ItemSerialId == sn.ItemSerialId);
                                            }

                                            if (pickedSerial != null)
                                            {
                                                // Example: detail Qty 10, PutawayQty 4 and a serial
                                                // of Qty 3 give PutawayQty 7. This change is on the
                                                // detail entity, which is not marked modified here,
                                                // so with auto detection off it is written only
                                                // after a later DetectChanges.
                                                pickedSerial.a_delivery_order_detail.PutawayQty += sn.Qty;
                                                pickedSerial.IsPutaway = true;
                                                pickedSerial.PutawayDate = DateTime.Now;
                                                pickedSerial.PutawayBy = _userService.GetUserId();

                                                // Setting the state explicitly is what lets the next
                                                // save write this delivery order serial while change
                                                // detection is off.
                                                db.Entry(pickedSerial).State = EntityState.Modified;

                                                await db.SaveChangesAsync();

                                                // The old bin id is kept before BinId is reassigned,
                                                // because the putaway transaction records both ends
                                                // of the move.
                                                var oldBinId = sn.BinId;
                                                var oldZoneId = sn.a_bin.ZoneId;

                                                // Debits the old location first, since these calls
                                                // read sn.BinId and sn.a_bin, which are about to
                                                // change. The item master summary is left alone in
                                                // both the debit and the credit below.
                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, -sn.Qty);

                                                sn.BinId = bin.BinId;
                                                // DetectChanges registers the new BinId, and the
                                                // pending PutawayQty change, with the context.
                                                // Loading the reference then fetches the destination
                                                // bin, so a_bin and its zone describe the new
                                                // location for the credits below. The BinId change
                                                // itself is written by a later SaveChanges.
                                                db.ChangeTracker.DetectChanges();
                                                db.Entry(sn).Reference(x => x.a_bin).Load();

                                                InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateBinSummary(sn.BinId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);
                                                InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, sn.ItemMasterId.Value, sn.ItemUomId.Value, sn.Qty);

                                                // The transaction records the old and new bin,
                                                // quantity and warehouse, and references the
                                                // delivery order serial row rather than the item
                                                // serial.
                                                InventoryHelper.UpdateSerialBinTransaction(transactionId, "Putaway", sn.ItemSerialId, (sn.IsPallet ? sn.Packages.Value : 0), oldBinId, sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.Putaway, pickedSerial.DeliveryOrderSerialId);

                                                // Unlike the error logs, this entry is written
                                                // regardless of the debug mode setting.
                                                Logger.Log(compId, "Transfer Putaway", "Serial Putaway [Serial: " + sn.Serial + "; Qty: " + sn.Qty + "; Location: " + sn.a_bin.Code + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Delivery Order: " + deliveryOrder.DeliveryRefNo + "]");

                                                if (sn.IsPallet)
                                                {
                                                    // Pallet serials also go through UpdatePalletBin
                                                    // with their new bin id.
                                                    UpdatePalletBin(sn.ItemSerialId, sn.BinId);
                                                }
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Reached only for a serial on a qualifying order that no
                                        // longer matches. Moves already saved for earlier serials
                                        // stay saved.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";

                                        return new JsonResult(resp);
                                    }

                                    // Runs after each serial of a qualifying order, so the order
                                    // can flip to put away partway through the request. It flips
                                    // only when the order is received or closed and no detail line
                                    // has ReceivedQty above PutawayQty. Example: lines (10, 10)
                                    // and (5, 5) flip it, while a line (5, 3) keeps it open.
                                    if (!deliveryOrder.IsPutaway)
                                    {
                                        if (deliveryOrder.IsReceived || deliveryOrder.IsClosed)
                                        {
                                            var received = deliveryOrder.a_delivery_order_detail.Any(x => (x.ReceivedQty - x.PutawayQty) > 0);

                                            if (!received)
                                            {
                                                deliveryOrder.IsPutaway = true;
                                                deliveryOrder.PutawayDate = DateTime.Now;

                                                db.Entry(deliveryOrder).State = EntityState.Modified;

                                                await db.SaveChangesAsync();
                                            }
                                        }
                                    }
                                }
                            }

                            // Flushes changes not yet written, such as the last moved serial's
                            // BinId and its detail's PutawayQty. If no serial was moved, this save
                            // writes nothing.
                            db.ChangeTracker.DetectChanges();
                            await db.SaveChangesAsync();

                            resp.Success = true;
                            resp.Message = "Serials have done putaway";
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";

                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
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
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                    }
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer Putaway", "Error: [" + resp.Message + "]");
                }
            }

            return new JsonResult(resp);
        }
    }
}
