/*
 * Receives item serials against receiving orders in one of two modes, chosen by the request's
 * IsPairing flag, and answers with a JsonBatchResponse whose Success flag and Message report the
 * outcome. In normal mode, serials that already exist in the warehouse are matched by serial
 * number or EPC. Each matched serial is marked received, along with its open receiving serial
 * line, and the order is closed once nothing is left to receive. Integration payloads are
 * collected per order. In pairing mode, new serials are created in the warehouse's staging bin and
 * attached to one open line of a named order. Both modes update inventory summaries and write bin
 * transactions, and a background task then posts any collected integration payloads.
 */
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;
using Cyrivel.Api.Services;
using Newtonsoft.Json;
using Cyrivel.Api.Middleware;
using JsonDataClass;
using Cyrivel.Data.Models;
using Cyrivel.Core.Models;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Returns a JsonResult on every path, so a failure shows up only as Success false in the
        /// body; each early return sets Success and Message first and logs only when the company's
        /// debug mode is on.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("UpdateReceivingOrder")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingOrder(JsonItemSerialList receivingList)
        {
            // The single response object is filled in by whichever branch ends the request.
            JsonBatchResponse resp = new JsonBatchResponse();

            // The logger sits outside the try block, so an error while reading the client IP or
            // username here is not turned into the generic error response below.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrder"
            };

            try
            {
                // The access check is made with the POST action type for the Receiving controller
                // and the caller's IP; if it fails, no data is read and the response is "Not
                // authenticated!".
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.POST.ToString(), ControllerType.Receiving.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Every entity change below goes through this one context. Each
                    // SaveChangesAsync commits on its own, so a return or exception partway
                    // through a list keeps the serials already saved.
                    using var db = new CyrivelDataEntities();

                    // Holds one IntegrationModel per receiving order reference. Only the normal
                    // branch adds to it, and only when the warehouse's company has integration
                    // enabled; the background task near the end reads it.
                    List<IntegrationModel> integrationModel = new List<IntegrationModel>();

                    List<JsonItemSerial> serialList = receivingList.ItemSerialList;
                    // Loads every item serial row into memory, so the matching at the validation
                    // and processing loops runs as in-memory LINQ over this list. A change made to
                    // one row in the loop is seen by later lookups in the same request.
                    List<a_item_serial> serials = await db.a_item_serial.ToListAsync();

                    // In debug mode the whole request, including every serial entry, is written to
                    // the log as JSON.
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Incoming Receiving: {JsonConvert.SerializeObject(receivingList)}");
                    }

                    // A null warehouse stops the request; the message uses the Code of the
                    // warehouse object as sent in the request.
                    a_warehouse wareHouse = StandardHelper.GetWarehouse(receivingList.Warehouse);

                    if (wareHouse == null)
                    {
                        resp.Success = false;
                        resp.Message = $"Warehouse: {receivingList.Warehouse.Code} not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                        }
                        return new JsonResult(resp);
                    }

                    // compId comes from the warehouse's entity group rather than from the caller's
                    // company, and it tags most of the processing logs and integration payloads.
                    // The error logs use the caller's company id instead.
                    int compId = wareHouse.a_entity.a_entity_group.CompanyId;
                    bool isIntegration = wareHouse.a_entity.a_entity_group.a_company.EnableIntegration;

                    // A null list returns "No items found". An empty list skips both loops and
                    // still ends with Success true, and in pairing mode only after the order, item
                    // and UOM checks pass.
                    if (serialList != null)
                    {
                        if (!receivingList.IsPairing)
                        {
                            // One timestamp string of 17 digits (yyyyMMddHHmmssfff) is shared by
                            // every bin transaction this request writes, so they can be grouped.
                            var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                            // Validates every entry before anything is changed. A match needs the
                            // same Serial, or a non-null EpcNo equal to EncodedEPC, and the row
                            // must be not yet received, active, and in a bin whose zone belongs to
                            // this warehouse. The first miss returns, naming SerialNo even when
                            // the EPC was what failed.
                            foreach (JsonItemSerial serial in serialList)
                            {
                                if (!serials.Any(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId))
                                {
                                    resp.Success = false;
                                    resp.Message = $"Serial: {serial.SerialNo} not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Normal Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }

                            foreach (JsonItemSerial serial in serialList)
                            {
                                // Uses the same predicate as validation; if several rows qualify,
                                // for example one by serial and another by EPC, the first one in
                                // list order is taken.
                                a_item_serial sn = serials.FirstOrDefault(x => (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) && !x.IsReceived && x.IsActive && x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId);
                                if (sn != null)
                                {
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(compId, "Normal Receiving", $"Serial Processing [Serial: {sn.Serial}]");
                                    }

                                    // The serial is marked received and saved on its own before
                                    // its receiving line is looked at.
                                    sn.IsReceived = true;
                                    sn.ReceivedBy = _userService.GetUserId();
                                    sn.ReceivedDate = DateTime.Now;

                                    db.Entry(sn).State = EntityState.Modified;
                                    await db.SaveChangesAsync();

                                    // Takes the first active receiving serial line of this item
                                    // serial that is neither received nor a discrepancy. If there
                                    // is none, order and integration handling are skipped, but
                                    // inventory is still updated and the transaction is written
                                    // with a null receiving serial id.
                                    a_receiving_serial receivingSerial = sn.a_receiving_serial.FirstOrDefault(x => !x.IsReceived && !x.IsDiscrepancy && x.IsActive);
                                    if (receivingSerial != null)
                                    {
                                        receivingSerial.IsReceived = true;
                                        receivingSerial.ReceivedBy = _userService.GetUserId();
                                        receivingSerial.ReceivedDate = DateTime.Now;
                                        // The line's Qty is added, not the item serial's Qty. The
                                        // detail is reached through the tracked receiving serial
                                        // and is saved with it.
                                        receivingSerial.a_receiving_detail.ReceivedQty += receivingSerial.Qty;

                                        db.Entry(receivingSerial).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        a_receiving order = receivingSerial.a_receiving_detail.a_receiving;

                                        if (!order.IsReceived)
                                        {
                                            // The order closes only when no active detail has Qty
                                            // minus ReceivedQty above zero. For example, details
                                            // at 10/10 and 5/5 close it, while a detail at 5/4
                                            // keeps it open.
                                            var noMoreItems = !order.a_receiving_detail.Any(x => x.Qty - x.ReceivedQty > 0 && x.IsActive);
                                            if (noMoreItems)
                                            {
                                                order.IsReceived = true;
                                                order.ReceivedBy = _userService.GetUserId();
                                                order.ReceivedDate = receivingSerial.ReceivedDate;
                                                order.UpdatedBy = null;
                                                // The update date copies the item serial's received
                                                // time, and UpdatedBy is cleared.
                                                order.UpdatedDate = sn.ReceivedDate;

                                                db.Entry(order).State = EntityState.Modified;
                                                await db.SaveChangesAsync();

                                                Logger.Log(compId, "Normal Receiving", $"Order Received [Order No: {order.ReceivingRefNo}]");
                                            }
                                        }

                                        // Builds integration payloads, grouping by order reference
                                        // (poid) and, within an order, by item code. Two serials
                                        // of one item with line Qty 3 and 2 on the same order give
                                        // one item row with qty 5. Different UOMs of the same item
                                        // code also fall into one row.
                                        if (isIntegration)
                                        {
                                            IntegrationModel im = integrationModel.FirstOrDefault(x => x.ItemReceiptModel.poid == order.ReceivingRefNo);
                                            if (im != null)
                                            {
                                                ItemDetailsModel imd = im.ItemReceiptModel.items.FirstOrDefault(x => x.item_id == receivingSerial.a_receiving_detail.a_item_master.Code);
                                                if (imd != null)
                                                {
                                                    imd.qty += receivingSerial.Qty;

                                                    // Removing and re-adding the updated row moves it to
                                                    // the end of the items list.
                                                    im.ItemReceiptModel.items.Remove(imd);
                                                    im.ItemReceiptModel.items.Add(imd);
                                                }
                                                else
                                                {
                                                    imd = new ItemDetailsModel()
                                                    {
                                                        item_id = receivingSerial.a_receiving_detail.a_item_master.Code,
                                                        location = wareHouse.Code,
                                                        qty = receivingSerial.Qty,
                                                    };
                                                    im.ItemReceiptModel.items.Add(imd);
                                                }
                                            }
                                            else
                                            {
                                                // First serial for this order in the request: a new
                                                // receipt is started with one item row, and its
                                                // location is the warehouse code.
                                                ItemReceiptModel irm = new ItemReceiptModel
                                                {
                                                    poid = order.ReceivingRefNo,
                                                };

                                                ItemDetailsModel idm = new ItemDetailsModel()
                                                {
                                                    item_id = receivingSerial.a_receiving_detail.a_item_master.Code,
                                                    location = wareHouse.Code,
                                                    qty = receivingSerial.Qty,
                                                };
                                                irm.items.Add(idm);

                                                // Each payload carries compId, the current user and
                                                // the PurchaseOrder transaction type for the
                                                // background post.
                                                im = new IntegrationModel()
                                                {
                                                    CompId = compId,
                                                    UserId = _userService.GetUserId(),
                                                    TransactionType = TransactionType.PurchaseOrder,
                                                    ItemReceiptModel = irm
                                                };

                                                integrationModel.Add(im);
                                            }
                                        }

                                        // Written whether or not debug mode is on, as is the
                                        // order-received log above.
                                        Logger.Log(compId, "Normal Receiving", $"Serial Received [Serial: {sn.Serial}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Receiving Order: {order.ReceivingRefNo}]");
                                    }

                                    // Adds the serial's Qty to the warehouse, bin, zone and
                                    // company item summaries, reaching each id through the
                                    // serial's bin navigation chain.
                                    InventoryHelper.UpdateWarehouseSummary(sn.a_bin.a_zone.WarehouseId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                    InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                    InventoryHelper.UpdateZoneSummary(sn.a_bin.ZoneId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                    InventoryHelper.UpdateItemMasterSummary(sn.a_bin.a_zone.a_warehouse.a_entity.a_entity_group.CompanyId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                    // Records an IN transaction under the shared transactionId. It
                                    // holds the package count for pallets or 0 otherwise, the
                                    // serial's bin and warehouse, and the matched receiving serial
                                    // id or null.
                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, null,
                                        sn.BinId, sn.Qty, sn.a_bin.a_zone.WarehouseId, _userService.GetUserId(), string.Empty, TransactionType.IN, receivingSerial?.ReceivingSerialId);
                                }
                                else
                                {
                                    // Reached when an entry passed validation but no longer
                                    // matches, for example when the same serial appears twice in
                                    // the request. The first copy is already saved by then, and
                                    // the second returns this error.
                                    resp.Success = false;
                                    resp.Message = $"Serial: {serial.SerialNo} not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Normal Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                        }                            
                        else
                        {
                            // Pairing mode needs the warehouse's staging bin; if the helper
                            // returns null, nothing is created. The same lookup is repeated for
                            // each new serial below.
                            var stagingBin = StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false);
                            if (stagingBin != null)
                            {
                                // The order must be active and not received, cancelled or closed;
                                // it is found by reference number alone.
                                a_receiving order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == receivingList.OrderNo && x.IsActive && !x.IsReceived && !x.IsCancelled && !x.IsClosed);
                                if (order != null)
                                {
                                    a_item_master itemMaster = await db.a_item_master.FirstOrDefaultAsync(x => x.Code == receivingList.ReceivingDetail.ItemMasterCode && x.IsActive);
                                    if (itemMaster != null)
                                    {
                                        // The UOM must be active and belong to the item found
                                        // above.
                                        a_item_uom uomMaster = await db.a_item_uom.FirstOrDefaultAsync(x => x.Code == receivingList.ReceivingDetail.ItemUomCode && x.IsActive && x.ItemMasterId == itemMaster.ItemMasterId);
                                        if (uomMaster != null)
                                        {
                                            // One open detail is chosen before the loop, and every
                                            // serial in the request is attached to it. No cap is
                                            // applied: with Qty 10, ReceivedQty 8 and two serials
                                            // of Qty 2 each, ReceivedQty ends at 12.
                                            var detail = order.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId && (x.Qty - x.ReceivedQty) > 0);
                                            if (detail != null)
                                            {
                                                // Shared by every pairing transaction in this
                                                // request, as in the normal branch.
                                                var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");

                                                foreach (JsonItemSerial serial in serialList)
                                                {
                                                    if (_userService.GetUserCompany().EnableDebugMode)
                                                    {
                                                        Logger.Log(compId, "Pairing Receiving", $"Serial Processing [Serial: {serial.SerialNo}]");
                                                    }
                                                    // A new serial is created for each entry, with both
                                                    // Serial and EncodedEPC set to SerialNo, so any
                                                    // EpcNo in the request is not used. The serial is
                                                    // received on creation and placed in the staging
                                                    // bin.
                                                    a_item_serial sn = new()
                                                    {
                                                        Serial = serial.SerialNo,
                                                        EncodedEPC = serial.SerialNo,
                                                        Qty = serial.Qty,
                                                        IsReceived = true,
                                                        BinId = (int)StandardHelper.GetStagingBinLocationId(wareHouse.WarehouseId, true, false, false),
                                                        ReceivedBy = _userService.GetUserId(),
                                                        ReceivedDate = DateTime.Now,
                                                        ItemMasterId = itemMaster.ItemMasterId,
                                                        ItemUomId = uomMaster.ItemUomId,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        PrintedCount = 0,
                                                        IsActive = true,
                                                    };

                                                    db.a_item_serial.Add(sn);
                                                    // The save assigns ItemSerialId, which the receiving
                                                    // serial line and the bin transaction below need.
                                                    await db.SaveChangesAsync();

                                                    // Here the warehouse, zone and company ids are found
                                                    // from the bin id through StandardHelper rather than
                                                    // through navigation properties.
                                                    InventoryHelper.UpdateWarehouseSummary(StandardHelper.GetWarehouseIdByBin(sn.BinId), (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                    InventoryHelper.UpdateBinSummary(sn.BinId, (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                    InventoryHelper.UpdateZoneSummary(StandardHelper.GetZoneIdByBin(sn.BinId), (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);
                                                    InventoryHelper.UpdateItemMasterSummary(StandardHelper.GetCompanyIdByBin(sn.BinId), (int)sn.ItemMasterId, (int)sn.ItemUomId, sn.Qty);

                                                    // The new line is created already printed and
                                                    // received, with the received date copied from the
                                                    // serial.
                                                    a_receiving_serial newReceivingSerial = new()
                                                    {
                                                        ReceivingDetailId = detail.ReceivingDetailId,
                                                        ItemSerialId = sn.ItemSerialId,
                                                        Qty = serial.Qty,
                                                        IsActive = true,
                                                        IsPrinted = true,
                                                        IsReceived = true,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        ReceivedDate = sn.ReceivedDate,
                                                        ReceivedBy = _userService.GetUserId()
                                                    };

                                                    db.a_receiving_serial.Add(newReceivingSerial);
                                                    // Saving assigns ReceivingSerialId, which the bin
                                                    // transaction below records.
                                                    await db.SaveChangesAsync();

                                                    InventoryHelper.UpdateSerialBinTransaction(transactionId, "Receiving", sn.ItemSerialId, sn.IsPallet ? (int)sn.Packages : 0, null,
                                                        sn.BinId, sn.Qty, StandardHelper.GetWarehouseIdByBin(sn.BinId), _userService.GetUserId(), string.Empty, TransactionType.IN, newReceivingSerial.ReceivingSerialId);

                                                    Logger.Log(compId, "Pairing Receiving", $"Serial Received [Serial: {sn.Serial}; Qty: {sn.Qty}; SKU: {sn.a_item_master.Code}; UOM: {sn.a_item_uom.Code}; Receiving Order: {order.ReceivingRefNo}]");

                                                    // Both received and generated quantities grow by the
                                                    // entry's Qty, and the detail is saved once per
                                                    // serial.
                                                    detail.ReceivedQty += serial.Qty;
                                                    detail.GeneratedQty += serial.Qty;
                                                    db.Entry(detail).State = EntityState.Modified;
                                                    await db.SaveChangesAsync();
                                                    if (!order.IsReceived)
                                                    {
                                                        // A detail blocks closing only while both its
                                                        // received and its generated quantities are short of
                                                        // Qty. For example, Qty 10, ReceivedQty 4 and
                                                        // GeneratedQty 10 give (6 > 0) && (0 > 0), which is
                                                        // false, so that detail does not block. Closing also
                                                        // sets IsGenerated.
                                                        var noMoreItems = !order.a_receiving_detail.Any(x => (x.Qty - x.ReceivedQty) > 0 && (x.Qty - x.GeneratedQty) > 0 && x.IsActive);
                                                        if (noMoreItems)
                                                        {
                                                            order.IsReceived = true;
                                                            order.IsGenerated = true;
                                                            order.ReceivedBy = _userService.GetUserId();
                                                            order.ReceivedDate = newReceivingSerial.ReceivedDate;
                                                            order.UpdatedBy = null;
                                                            // Once the order is marked received, later serials
                                                            // in the loop skip this check.
                                                            order.UpdatedDate = DateTime.Now;

                                                            db.Entry(order).State = EntityState.Modified;
                                                            await db.SaveChangesAsync();

                                                            Logger.Log(compId, "Pairing Receiving", $"Order Received [Order No: {order.ReceivingRefNo}]");
                                                        }
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                resp.Success = false;
                                                resp.Message = $"Item code: {receivingList.ReceivingDetail.ItemMasterCode} with UOM: {receivingList.ReceivingDetail.ItemUomCode} has no open quantity in receiving order: {receivingList.OrderNo}";
                                                if (_userService.GetUserCompany().EnableDebugMode)
                                                {
                                                    Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                                }
                                                return new JsonResult(resp);
                                            }
                                        }
                                        else
                                        {
                                            resp.Success = false;
                                            resp.Message = $"Item UOM: {receivingList.ReceivingDetail.ItemUomCode} not found";
                                            if (_userService.GetUserCompany().EnableDebugMode)
                                            {
                                                Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                            }
                                            return new JsonResult(resp);
                                        }                                        
                                    }
                                    else
                                    {
                                        resp.Success = false;
                                        resp.Message = $"Item code: {receivingList.ReceivingDetail.ItemMasterCode} not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                        {
                                            Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                        }
                                        return new JsonResult(resp);
                                    }
                                }
                                else
                                {
                                    resp.Success = false;
                                    resp.Message = $"Receiving order: {receivingList.OrderNo} not found";
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                    }
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = $"Receiving bin not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                {
                                    Logger.Log(_userService.GetUserCompanyId(), "Pairing Receiving", $"Error: [{resp.Message}]");
                                }
                                return new JsonResult(resp);
                            }                                
                        }

                        // Started and not awaited, so the response returns without waiting for the
                        // posts. Each collected payload is posted through
                        // IntegrationHelper.PostDataAsync, and its success or error is logged
                        // together with the receipt id. In pairing mode the list is always empty,
                        // so nothing is posted.
                        _ = Task.Run(async () =>
                        {
                            if (integrationModel.Count != 0 & isIntegration)
                            {
                                foreach (IntegrationModel i in integrationModel)
                                {
                                    var response = await IntegrationHelper.PostDataAsync(i);
                                    if (response.Success)
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "API Integration", $"Success: [{response.Message}], Receipt: [{response.Receipt_Id}]");
                                    }
                                    else
                                    {
                                        Logger.Log(_userService.GetUserCompanyId(), "API Integration", $"Error: [{response.Message}], Receipt: [{response.Receipt_Id}]");
                                    }
                                }
                            }
                        });

                        // Set only after every entry has gone through whichever branch ran.
                        resp.Success = true;
                        resp.Message = "Serials have done receiving";
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No items found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
                            Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                        }
                    }
                }
                else
                {
                    // The access check failed; nothing was read or changed.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{resp.Message}]");
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception inside the try gives the same generic message, and the details are
                // logged only in debug mode. Saves committed before the failure are not undone
                // here.
                resp.Success = false;
                resp.Message = "Error occured. Please contact administrator!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", $"Error: [{LogHelper.GetExceptionMessage(e)}]");
                }
            }

            // Shared exit for success, "No items found", failed access and caught exceptions.
            return new JsonResult(resp);
        }
    }    
}
