/*
 * Exposes two authorized POST endpoints that let an integration client create a receiving order
 * for a warehouse, then later update, close or cancel it. Both endpoints check API access through
 * AclHelper. They resolve the warehouse and require it to belong to the caller's company, accept
 * only the PO and Transfer document types, and match each detail line's SKU and UOM codes against
 * item and UOM tables loaded in full. Each request uses its own CyrivelDataEntities context and
 * writes with a single SaveChangesAsync, so a validation failure returns before the save and
 * writes nothing. Results come back as a JsonBatchResponse carrying Success and Message, and
 * exceptions are caught and returned as the message.
 */
using System;
using System.Linq;
using System.Data.Entity;
using System.Threading.Tasks;

using Swashbuckle.AspNetCore.Annotations;
using Microsoft.AspNetCore.Mvc; using Route = Microsoft.AspNetCore.Mvc.RouteAttribute;
using HttpPost = Microsoft.AspNetCore.Mvc.HttpPostAttribute;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Data.Model;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    public partial class ReceivingController : ControllerBase
    {
        /*
         *  ADD
         */
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [@Route("CreateReceivingOrderDoc")]
        [@HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonDataClass.JsonIntegrationOrder order)
        {
            // setup response
            var resp = new JsonDataClass.JsonBatchResponse();

            // create logger
            var Logger = new Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };

            // Everything after the logger sits inside this try, so an exception from the user
            // service, the database or a missing navigation property becomes a failed response
            // with the exception text instead of propagating to the caller.
            try
            {
                // check user authorize
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    JsonDataClass.ActionType.ADD.ToString(), JsonDataClass.ControllerType.Batch.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The context lives only for this request; when an early return leaves the
                    // using block, the header and details added to it but not yet saved are
                    // dropped with it.
                    using (var db = new CyrivelDataEntities())
                    {
                        // A body that could not be bound arrives as null and falls through to the
                        // "Order information not found" branch at the bottom.
                        if (order != null)
                        {
                            // The order number is required before any lookup is done, because it
                            // becomes the receiving reference number that later updates search by.
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                // get warehouse
                                var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                                // empty warehouse or warehouse of another company
                                if (wareHouse == null
                                    || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                                {
                                    // An unknown warehouse and a warehouse owned by another
                                    // company produce the same message, so a caller only ever sees
                                    // warehouses of its own company.
                                    resp.Success = false;
                                    resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                                    // create error log
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                    // Returning here skips the document type check and every
                                    // database read below.
                                    return new JsonResult(resp);
                                }

                                // get company id
                                var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                                // Only the PO and Transfer values are accepted; any other DocType
                                // value is rejected here, and on this path no debug log is
                                // written.
                                if (order.DocType != JsonDataClass.ReceivingDocType.PO && order.DocType != JsonDataClass.ReceivingDocType.Transfer)
                                {
                                    resp.Success = false;
                                    resp.Message = string.Format("Document type: {0} not found", order.DocType);
                                    return new JsonResult(resp);
                                }

                                // check order details
                                if (order.OrderDetails != null)
                                {
                                    // Both master tables are read in full once per request, so the
                                    // per-line SKU and UOM lookups below run in memory with LINQ
                                    // to Objects rather than one query per line.
                                    var itemMasterList = await db.a_item_master.ToListAsync();
                                    var uomMasterList = await db.a_item_uom.ToListAsync();

                                    // get existing receiving doc
                                    var receivingOrder = await db.a_receiving
                                        .FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo
                                         && x.IsCancelled == false && x.IsActive == true
                                         );

                                    // The duplicate check matches on the reference number alone
                                    // among active, non-cancelled headers, regardless of
                                    // warehouse, company or document type.
                                    if (receivingOrder != null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "Receiving order: " + order.OrderNo + " already created";

                                        return new JsonResult(resp);
                                    }

                                    // CompanyId comes from the warehouse's entity group, which the
                                    // check above has already tied to the caller's company.
                                    // DocType is stored as the enum name, the same string
                                    // UpdateReceivingOrderDoc later compares against.
                                    receivingOrder = new a_receiving()
                                    {
                                        ReceivingRefNo = order.OrderNo,
                                        CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                        WarehouseId = wareHouse.WarehouseId,

                                        DocType = order.DocType.ToString(),
                                        IsActive = true,
                                        CreatedDate = DateTime.Now,
                                        CreatedBy = _userService.GetUserId(),
                                        Remark = order.Remark,
                                        IsAutoGenerated = true
                                    };

                                    // Adding the header to the set puts it, and every detail later
                                    // attached through its collection, into the context for insert
                                    // on the one save below.
                                    db.a_receiving.Add(receivingOrder);

                                    // Lines are processed in request order, and the first line
                                    // with an unknown SKU or UOM stops the whole request.
                                    foreach (var orderDetail in order.OrderDetails)
                                    {
                                        // get item master
                                        var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode
                                        && x.IsActive == true);
                                        // This return comes before SaveChangesAsync, so an unknown
                                        // SKU on any line means no header or detail rows are
                                        // written, not even for lines that were valid.
                                        if (itemMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        // get uom master
                                        var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode
                                         && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true);
                                        // The UOM must be active and belong to the item master
                                        // just found; a UOM code that exists only for a different
                                        // item fails here.
                                        if (uomMaster == null)
                                        {
                                            resp.Success = false;
                                            resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                            return new JsonResult(resp);
                                        }

                                        //find existing order detail
                                        var recDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x =>
                                        x.ItemMasterId == itemMaster.ItemMasterId
                                            && x.ItemUomId == uomMaster.ItemUomId
                                                );

                                        //create new detail
                                        if (recDetail == null)
                                        {
                                            // LineNo counts the header's active details plus one;
                                            // for example, with two active details already
                                            // attached the new line gets LineNo 3, and the first
                                            // line of a new order gets LineNo 1.
                                            recDetail = new a_receiving_detail()
                                            {
                                                ReceivingId = receivingOrder.ReceivingId,
                                                ItemMasterId = itemMaster.ItemMasterId,
                                                ItemUomId = uomMaster.ItemUomId,
                                                Qty = orderDetail.OrderQty,
                                                LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive == true).ToList().Count + 1,

                                                IsActive = true,
                                                CreatedDate = DateTime.Now,
                                                CreatedBy = _userService.GetUserId()
                                            };

                                            // Attaching the detail through the header's collection
                                            // lets a later request line with the same item and UOM
                                            // find it in the lookup above, and saves it together
                                            // with the header.
                                            receivingOrder.a_receiving_detail.Add(recDetail);
                                        }
                                        else // update exisitng
                                        {
                                            // Repeated item and UOM pairs in one request merge
                                            // into one detail; for example, two lines of the same
                                            // SKU and UOM with OrderQty 5 and 3 produce a single
                                            // detail with Qty 8 and LineNo 1.
                                            recDetail.Qty = recDetail.Qty + orderDetail.OrderQty;
                                        }
                                    }

                                    // One save writes the header and all of its details together,
                                    // and it is reached only after every line has passed
                                    // validation.
                                    await db.SaveChangesAsync();

                                    // create order log
                                    Logger.Log(compId, "Receiving", "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");
                                }
                                else
                                {
                                    // Only a null detail list is rejected; an empty list passes
                                    // the check, runs the loop zero times, and saves a header with
                                    // no details.
                                    resp.Success = false;
                                    resp.Message = "Order details not found";

                                    // create error log
                                    if (_userService.GetUserCompany().EnableDebugMode)
                                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                // An empty or null order number ends the request here, before the
                                // warehouse lookup.
                                resp.Success = false;
                                resp.Message = "Order number not found";

                                // create error log
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }

                            // Success is set only on the path that reached SaveChangesAsync; every
                            // failure branch above has already returned or set Success to false.
                            resp.Success = true;
                            resp.Message = " Order created";

                            // create order log
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                        else
                        {
                            // Reached when the request body was null, and reported as a failure
                            // without touching the database.
                            resp.Success = false;
                            resp.Message = "Order information not found";

                            // create error log
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // Denied access from AclHelper is reported with this message; no database
                    // context is opened on this path.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    // create error log
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // The raw exception message goes back to the caller, and it is logged only when
                // the company has debug mode enabled.
                resp.Success = false;
                resp.Message = ex.Message;

                // create error log
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
            }

            // Shared exit for the success path, the null-body path, the denied path and the
            // exception path; all the other failures have already returned their own response.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Changes an existing order that was created earlier: Update adds or merges detail lines
        /// and replaces the remark, Close ends the order and deactivates what was never received,
        /// and Cancel deactivates everything. UpdateType chooses which of these runs.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [@Route("UpdateReceivingOrderDoc")]
        [@HttpPost]
        public async Task<JsonResult> UpdateReceivingOrderDoc(JsonDataClass.JsonIntegrationOrder order)
        {
            // setup response
            var resp = new JsonDataClass.JsonBatchResponse();

            // create logger
            var Logger = new Core.Helpers.LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "UpdateReceivingOrderDoc"
            };

            // As in CreateReceivingOrderDoc, any exception thrown below is turned into a failed
            // response carrying its message.
            try
            {
                // check user authorize
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    JsonDataClass.ActionType.ADD.ToString(), JsonDataClass.ControllerType.Batch.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Entities loaded through this context are tracked, so the changes made to
                    // them in the branches below reach the database only at the SaveChangesAsync
                    // in each branch.
                    using (var db = new CyrivelDataEntities())
                    {
                        // The warehouse and document type are checked here before the order
                        // number, in a different order than CreateReceivingOrderDoc uses.
                        if (order != null)
                        {
                            // get warehouse
                            var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);

                            // empty warehouse or warehouse of another company
                            if (wareHouse == null
                                || wareHouse.a_entity.a_entity_group.CompanyId != _userService.GetUserCompanyId())
                            {
                                // Same message for an unknown warehouse and for a warehouse owned
                                // by another company.
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";

                                // create error log
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }

                            // get company id
                            var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // On this path a rejected document type is also written to the debug
                            // log.
                            if (order.DocType != JsonDataClass.ReceivingDocType.PO && order.DocType != JsonDataClass.ReceivingDocType.Transfer)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType);

                                // create error log
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }

                            // get existing receiving doc
                            var receivingOrder = await db.a_receiving
                                .FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo
                                 && x.DocType == order.DocType.ToString()
                                 && x.IsCancelled == false && x.IsActive == true
                                 && x.IsGenerated == false
                                 && x.WarehouseId == wareHouse.WarehouseId
                                 && x.IsClosed == false);

                            // The lookup needs the same reference number, document type string and
                            // warehouse, an active header that is neither cancelled nor closed,
                            // and IsGenerated false. Once an order has been closed or cancelled it
                            // can no longer be found here, so it can be closed or cancelled only
                            // once.
                            if (receivingOrder == null)
                            {
                                resp.Success = false;
                                resp.Message = "Receiving order: " + order.OrderNo + " not found";

                                // create error log
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }

                            // The order number is checked only after the header lookup has already
                            // run.
                            if (!string.IsNullOrEmpty(order.OrderNo))
                            {
                                // Update keeps the header open and changes only its remark, its
                                // audit fields and its detail lines.
                                if (order.UpdateType == JsonDataClass.UpdateType.Update)
                                {
                                    // The remark is always overwritten with the incoming value, so
                                    // a request that omits the remark clears the stored one.
                                    receivingOrder.Remark = order.Remark;

                                    receivingOrder.UpdatedDate = DateTime.Now;
                                    receivingOrder.UpdatedBy = _userService.GetUserId();

                                    // The header is marked Modified explicitly so the remark and
                                    // audit fields are written even without change detection.
                                    db.Entry(receivingOrder).State = EntityState.Modified;

                                    // check order details
                                    if (order.OrderDetails != null)
                                    {
                                        // As in CreateReceivingOrderDoc, the full tables are
                                        // loaded once so the per-line lookups run in memory.
                                        var itemMasterList = await db.a_item_master.ToListAsync();
                                        var uomMasterList = await db.a_item_uom.ToListAsync();

                                        foreach (var orderDetail in order.OrderDetails)
                                        {
                                            // get item master
                                            var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode
                                            && x.IsActive == true);
                                            // Returning before the save drops the header remark
                                            // change and any earlier line changes made in this
                                            // request.
                                            if (itemMaster == null)
                                            {
                                                resp.Success = false;
                                                resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                                return new JsonResult(resp);
                                            }

                                            // get uom master
                                            var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode
                                             && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true);
                                            // The UOM must be active and belong to the item master
                                            // found above, or the request stops here with nothing
                                            // saved.
                                            if (uomMaster == null)
                                            {
                                                resp.Success = false;
                                                resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                                return new JsonResult(resp);
                                            }

                                            //find existing order detail
                                            var recDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x =>
                                            x.ItemMasterId == itemMaster.ItemMasterId
                                                && x.ItemUomId == uomMaster.ItemUomId
                                                    );

                                            //create new detail
                                            if (recDetail == null)
                                            {
                                                // For a new line, LineNo is the count of the
                                                // header's active details plus one; for example,
                                                // with three active and one inactive detail the new
                                                // line gets LineNo 4.
                                                recDetail = new a_receiving_detail()
                                                {
                                                    ReceivingId = receivingOrder.ReceivingId,
                                                    ItemMasterId = itemMaster.ItemMasterId,
                                                    ItemUomId = uomMaster.ItemUomId,
                                                    Qty = orderDetail.OrderQty,
                                                    LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive == true).ToList().Count + 1,

                                                    IsActive = true,
                                                    CreatedDate = DateTime.Now,
                                                    CreatedBy = _userService.GetUserId()
                                                };

                                                // The detail is added through the set, and
                                                // ReceivingId comes from the saved header, which
                                                // already has its key.
                                                db.a_receiving_detail.Add(recDetail);
                                            }
                                            else // update exisitng
                                            {
                                                // The match ignores IsActive, and the quantity is
                                                // added rather than replaced; for example, an
                                                // existing Qty of 10 with an incoming OrderQty of 5
                                                // becomes 15.
                                                recDetail.Qty = recDetail.Qty + orderDetail.OrderQty;

                                                // cancel is true
                                                if (orderDetail.IsCancelled)
                                                {
                                                    // A cancel flag only affects a line that already
                                                    // exists, and the quantity above has already been
                                                    // added before the line is deactivated; a flagged
                                                    // line with no existing match is created as an
                                                    // active detail.
                                                    recDetail.IsActive = false;

                                                    recDetail.DeactivatedBy = _userService.GetUserId();
                                                    recDetail.DeactivatedDate = DateTime.Now;
                                                }
                                            }
                                        }
                                    }

                                    // This save writes the remark, the new details and the changed
                                    // quantities together.
                                    await db.SaveChangesAsync();

                                    // create order log
                                    Logger.Log(compId, "Receiving", "Order Updated [Order No: " + receivingOrder.ReceivingRefNo + "]");
                                }
                                else if (order.UpdateType == JsonDataClass.UpdateType.Close) // close 
                                {
                                    // update header to close mode
                                    receivingOrder.IsClosed = true;
                                    // Closing records who closed the header and when; the details
                                    // and serials are then handled in the loop below.
                                    receivingOrder.ClosedBy = _userService.GetUserId();
                                    receivingOrder.ClosedDate = DateTime.Now;

                                    db.Entry(receivingOrder).State = EntityState.Modified;

                                    // update details
                                    foreach (var recDetail in receivingOrder.a_receiving_detail.ToList())
                                    {
                                        // The condition holds only when ReceivedQty is zero; for
                                        // example, GeneratedQty 10 with ReceivedQty 0 gives 10 ==
                                        // 10 and the line is deactivated, while ReceivedQty 4
                                        // gives 6 != 10 and the line stays active.
                                        if (recDetail.GeneratedQty - recDetail.ReceivedQty == recDetail.GeneratedQty)
                                        {
                                            // Only lines with nothing received are deactivated, so
                                            // partially received lines stay active on the closed
                                            // header.
                                            recDetail.IsActive = false;

                                            recDetail.DeactivatedBy = _userService.GetUserId();
                                            recDetail.DeactivatedDate = DateTime.Now;

                                            db.Entry(recDetail).State = EntityState.Modified;
                                        }

                                        // action against tk01
                                        if (recDetail.a_receiving_serial != null)
                                        {
                                            // action against tk01 unreceived serial
                                            foreach (var recSerial in recDetail.a_receiving_serial.Where(x => x.IsReceived == false).ToList())
                                            {
                                                // Serials not yet received are deactivated on every
                                                // line, including lines kept active above, and the
                                                // linked item serial record is deactivated along
                                                // with each of them.
                                                recSerial.IsActive = false;

                                                recSerial.DeactivatedBy = _userService.GetUserId();
                                                recSerial.DeactivatedDate = DateTime.Now;

                                                // action against tk02 serial
                                                recSerial.a_item_serial.IsActive = false;

                                                // The serial is marked Modified explicitly; the item
                                                // serial flag set just above is changed on the
                                                // tracked related entity.
                                                db.Entry(recSerial).State = EntityState.Modified;
                                            }
                                        }
                                    }

                                    // One save writes the closed header, the deactivated lines and
                                    // all the deactivated serials together.
                                    await db.SaveChangesAsync();

                                    // create order log
                                    Logger.Log(compId, "Receiving", "Order Closed [Order No: " + receivingOrder.ReceivingRefNo + "]");
                                }
                                else if (order.UpdateType == JsonDataClass.UpdateType.Cancel) // cancel 
                                {
                                    // update header to cancel mode
                                    receivingOrder.IsCancelled = true;
                                    // Cancelling records who cancelled the header and when; unlike
                                    // Close, no received quantity protects any line from
                                    // deactivation.
                                    receivingOrder.CancelledBy = _userService.GetUserId();
                                    receivingOrder.CancelledDate = DateTime.Now;

                                    db.Entry(receivingOrder).State = EntityState.Modified;

                                    // update details
                                    foreach (var recDetail in receivingOrder.a_receiving_detail.ToList())
                                    {
                                        // Every detail is deactivated whatever its received
                                        // quantity, and ToList takes a snapshot of the collection
                                        // before the loop starts.
                                        recDetail.IsActive = false;

                                        recDetail.DeactivatedBy = _userService.GetUserId();
                                        recDetail.DeactivatedDate = DateTime.Now;

                                        db.Entry(recDetail).State = EntityState.Modified;

                                        // action against tk01
                                        if (recDetail.a_receiving_serial != null)
                                        {
                                            // action against tk01received serial
                                            foreach (var recSerial in recDetail.a_receiving_serial.ToList())
                                            {
                                                // All serials are deactivated here, received or not,
                                                // and so is each linked item serial record.
                                                recSerial.IsActive = false;

                                                recSerial.DeactivatedBy = _userService.GetUserId();
                                                recSerial.DeactivatedDate = DateTime.Now;

                                                // action against tk02 serial
                                                recSerial.a_item_serial.IsActive = false;

                                                // Each serial is marked Modified so its deactivation
                                                // fields are written on the save below.
                                                db.Entry(recSerial).State = EntityState.Modified;
                                            }
                                        }
                                    }

                                    // The header, its details and its serials are all saved
                                    // together in this single call.
                                    await db.SaveChangesAsync();

                                    // create order log
                                    Logger.Log(compId, "Receiving", "Order Cancelled [Order No: " + receivingOrder.ReceivingRefNo + "]");
                                }
                                else
                                {
                                    // An UpdateType other than Update, Close or Cancel returns
                                    // without saving anything and without writing a debug log.
                                    resp.Success = false;
                                    resp.Message = "Update type: " + order.UpdateType + " not found";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                // With an empty order number the request ends here without saving
                                // anything, even though the header lookup above has already run.
                                resp.Success = false;
                                resp.Message = "Order number not found";

                                // create error log
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");

                                return new JsonResult(resp);
                            }

                            // Reached only after one of the three branches has saved its changes;
                            // the same message text is returned for Update, Close and Cancel
                            // alike.
                            resp.Success = true;
                            resp.Message = " Order created";

                            // create order log
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                        else
                        {
                            // A null request body ends here and nothing is read from or written to
                            // the database.
                            resp.Success = false;
                            resp.Message = "Order information not found";

                            // create error log
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // Access is checked with the ADD action type and the Batch controller type,
                    // the same values CreateReceivingOrderDoc passes.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";

                    // create error log
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception ex)
            {
                // The exception text goes back to the caller as the message, and it is logged only
                // when the company has debug mode on.
                resp.Success = false;
                resp.Message = ex.Message;

                // create error log
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]");
            }

            // Shared exit for the success path, the null-body path, the denied path and the
            // exception path.
            return new JsonResult(resp);
        }
    }
}
