/*
 * Three authorised receiving endpoints on one partial controller: two read the printed,
 * not-yet-received serials of open receiving orders, and one creates a receiving order from an
 * integration payload. Each first checks Edit access on the Receiving controller for the caller's
 * user, company and IP address, then does all its work inside a single CyrivelDataEntities
 * context. The two read endpoints share the same order, detail and serial filters and differ only
 * in vendor scoping and in the output shape, a flat list or lists keyed by vendor code. The create
 * endpoint validates warehouse, document type and lines, merges repeated item/UOM lines, and saves
 * once at the end.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;
using JsonDataClass;
using Cyrivel.Api.Services;
using System.Net.Http;
using System.Data.Entity;
using System;
using System.Linq.Expressions;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Returns one flat list of serials for the given order numbers, scoped to a single active
        /// vendor and the caller's company, filtered to the requested item and UOM codes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            LogHelper Logger = new LogHelper() { Controller = "Receiving", ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(), Username = this._userService.GetUsername(), Action = "GetMultiReceivingOrderSerialsByCode" };
            // A failed access check skips all database work and falls through to the shared final
            // return with "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Receiving.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The vendor is matched by code and active flag only; an unknown or inactive
                    // code ends the request before any order is read.
                    a_vendor vendor = await db.a_vendor.FirstOrDefaultAsync(x => x.IsActive && x.Code == orderQuery.Vendor);
                    if (vendor == null)
                    {
                        resp.Success = false;
                        resp.Message = "Vendor not found";
                        return new JsonResult(resp);
                    }
                    var userCompanyId = _userService.GetUserCompanyId();
                    // All of this vendor's orders for the caller's company are loaded once, so
                    // each order number below is matched in memory rather than with one query per
                    // number.
                    List<a_receiving> receivingOrders = await db.a_receiving.Where(x => x.VendorId == vendor.VendorId && x.CompanyId == userCompanyId).ToListAsync<a_receiving>(); ;
                    List<JsonItemSerial> itemSerials = new List<JsonItemSerial>();
                    // A single bad order number makes the whole request fail, and any serials
                    // already collected for earlier numbers are discarded. A repeated order number
                    // is processed again and adds its serials a second time. An empty list ends
                    // with success and no serials.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        // Only active orders that are neither closed nor cancelled qualify, so an
                        // order that exists but is closed is reported as "Order not found".
                        a_receiving order = receivingOrders.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && x.IsClosed == false && x.IsCancelled == false);
                        if (order != null)
                        {
                            // An order already flagged as received stops the whole request, even
                            // if other requested orders are still open.
                            if (!order.IsReceived)
                            {
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    // A detail qualifies when it is active, still short of its
                                    // ordered quantity and matches both codes. For example, Qty 10
                                    // with ReceivedQty 10 is skipped, while ReceivedQty 7 keeps
                                    // it. A query entry repeated in DetailList yields the same
                                    // serials twice.
                                    var orderDetails = order.a_receiving_detail.Where(x => x.IsActive && x.ReceivedQty < x.Qty && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                    if (orderDetails != null)
                                    {
                                        foreach (var orderDetail in orderDetails)
                                        {
                                            // A serial is offered only if it has been printed and
                                            // is still active, not flagged as a discrepancy, not
                                            // put away and not yet received.
                                            List<a_receiving_serial> serialList = orderDetail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                            if (serialList != null)
                                            {
                                                foreach (var serial in serialList)
                                                {
                                                    // Serial, EPC, item and UOM values come from the
                                                    // linked item serial record, while Qty is the
                                                    // receiving serial's own quantity.
                                                    JsonItemSerial itemSerial = new JsonItemSerial
                                                    {
                                                        SerialNo = serial.a_item_serial.Serial,
                                                        EpcNo = serial.a_item_serial.EncodedEPC,
                                                        Qty = serial.Qty,
                                                        ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                        Description = serial.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = serial.a_item_serial.a_item_uom.Code,
                                                    };
                                                    itemSerials.Add(itemSerial);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            return new JsonResult(resp);
                        }
                    }
                    // Success is set only after every order number passed its checks.
                    resp.Success = true;
                    resp.SerialNos = itemSerials;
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
        /// Same filters as the vendor-scoped endpoint, but orders may belong to any vendor of the
        /// caller's company, and the serials are returned grouped under each order's vendor code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsGroupByVendor")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsGroupByVendor(JsonOrderQuery orderQuery)
        {
            JsonItemSerialByVendorResponse resp = new JsonItemSerialByVendorResponse();
            LogHelper Logger = new LogHelper() { Controller = "Receiving", ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(), Username = this._userService.GetUsername(), Action = "GetMultiReceivingOrderSerialsByCode" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Receiving.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    var userCompanyId = _userService.GetUserCompanyId();
                    // Every order of the caller's company is loaded into memory with no vendor
                    // filter, because the vendor is taken from each matched order instead of from
                    // the query.
                    List<a_receiving> receivingOrders = await db.a_receiving.Where(x => x.CompanyId == userCompanyId).ToListAsync<a_receiving>();
                    Dictionary<string, List<JsonItemSerial>> itemSerialsByVendor = new Dictionary<string, List<JsonItemSerial>>();
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        a_receiving order = receivingOrders.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive && x.IsClosed == false && x.IsCancelled == false);
                        if (order != null)
                        {
                            // An order with no linked vendor is grouped under the empty-string
                            // key.
                            string vendorCode = (order.a_vendor != null ? order.a_vendor.Code : "");
                            if (!order.IsReceived)
                            {
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    var orderDetails = order.a_receiving_detail.Where(x => x.IsActive && x.ReceivedQty < x.Qty && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                    if (orderDetails != null)
                                    {
                                        foreach (var orderDetail in orderDetails)
                                        {
                                            List<a_receiving_serial> serialList = orderDetail.a_receiving_serial.Where(x => x.IsActive && !x.IsDiscrepancy && !x.IsPutaway && !x.IsReceived && x.IsPrinted).ToList();
                                            if (serialList != null)
                                            {
                                                foreach (var serial in serialList)
                                                {
                                                    JsonItemSerial itemSerial = new JsonItemSerial
                                                    {
                                                        SerialNo = serial.a_item_serial.Serial,
                                                        EpcNo = serial.a_item_serial.EncodedEPC,
                                                        Qty = serial.Qty,
                                                        ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                                        Description = serial.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = serial.a_item_serial.a_item_uom.Code,
                                                    };
                                                    // The list for a vendor code is created on first use
                                                    // and appended to afterwards. For example, orders R1
                                                    // and R2 of vendor V with 2 and 3 eligible serials
                                                    // give one entry, V, holding 5 serials.
                                                    if (itemSerialsByVendor.ContainsKey(vendorCode))
                                                    {
                                                        itemSerialsByVendor[vendorCode].Add(itemSerial);
                                                    }
                                                    else
                                                    {
                                                        List<JsonItemSerial> newItemSerialsByVendor = new List<JsonItemSerial>();
                                                        newItemSerialsByVendor.Add(itemSerial);
                                                        itemSerialsByVendor.Add(vendorCode, newItemSerialsByVendor);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            return new JsonResult(resp);
                        }
                    }
                    // Reached only when every order number was found, open and not yet received.
                    resp.Success = true;
                    resp.SerialNos = itemSerialsByVendor;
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
        /// Creates one receiving order, with its detail lines, from an integration order payload,
        /// persisting nothing unless every line validates.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc")]
        [HttpPost]
        public async Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };
            if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Edit.ToString(), ControllerType.Receiving.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // A null payload does not return early; it sets the failure message and
                    // reaches the shared final return.
                    if (order != null)
                    {
                        if (!String.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse is resolved through StandardHelper, and the failure
                            // message reads the code from the payload's own warehouse object.
                            a_warehouse wareHouse = StandardHelper.GetWarehouse(order.Warehouse);
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                // This failure is written to the log only when the caller's
                                // company has debug mode enabled.
                                if (this._userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(this._userService.GetUserCompanyId(), Logger.Controller, "Error: " + "[" + resp.Message + "]");
                                return new JsonResult(resp);
                            }
                            // The company comes from the warehouse's entity group rather than from
                            // the caller, and is used again for the log entry after saving.
                            var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                            
                            // Only Purchase and TransferIn are accepted as document types; any
                            // other value is reported by its name.
                            if (order.DocType != ReceivingDocType.Purchase && order.DocType != ReceivingDocType.TransferIn)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType.ToString());
                                return new JsonResult(resp);
                            }
                            if (order.OrderDetails != null)
                            {
                                // All item masters and UOMs are loaded into memory once so each
                                // line can be matched without a further query.
                                List<a_item_master> itemMasterList = await db.a_item_master.ToListAsync<a_item_master>();
                                List<a_item_uom> uomMasterList = await db.a_item_uom.ToListAsync<a_item_uom>();
                                // The duplicate check matches any active, non-cancelled order with
                                // the same reference number, with no warehouse or company filter.
                                a_receiving receivingOrder = await db.a_receiving.FirstOrDefaultAsync<a_receiving>(x => x.ReceivingRefNo == order.OrderNo && x.IsCancelled == false && x.IsActive == true);
                                if (receivingOrder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + order.OrderNo +" already created";
                                    return new JsonResult(resp);
                                }
                                receivingOrder = new a_receiving
                                {
                                    ReceivingRefNo = order.OrderNo,
                                    CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                    WarehouseId = wareHouse.WarehouseId,
                                    DocType = "Generate",
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = this._userService.GetUserId(),
                                    Remark = order.Remark,
                                    IsAutoGenerated = true
                                };

                                // The order is added to the context before its lines are checked.
                                // A failure on any line returns before SaveChangesAsync, so the
                                // disposed context drops the unsaved order and lines.
                                db.a_receiving.Add(receivingOrder);
                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // The item is matched by code and active flag only.
                                    var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive == true);
                                    if (itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // The UOM must belong to the matched item, so a UOM code that
                                    // exists only under another item is rejected.
                                    var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true);
                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // Lines are merged by item and UOM within this new order, so
                                    // repeats in the payload do not create extra detail rows.
                                    var receivingOrderDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                    if (receivingOrderDetail == null)
                                    {
                                        // LineNo is the current count of active details plus one,
                                        // so new lines are numbered 1, 2, 3 in the order each
                                        // item/UOM pair first appears.
                                        receivingOrderDetail = new a_receiving_detail
                                        {
                                            ReceivingId = receivingOrder.ReceivingId,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            Qty = orderDetail.OrderQty,
                                            LineNo = receivingOrder.a_receiving_detail.Where(x => x.IsActive == true).ToList().Count + 1,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = this._userService.GetUserId(),
                                        };
                                        receivingOrder.a_receiving_detail.Add(receivingOrderDetail);
                                    }
                                    else
                                    {
                                        // For example, two payload lines of item A in unit EA with
                                        // quantities 5 and 3 become one detail with Qty 8.
                                        receivingOrderDetail.Qty = receivingOrderDetail.Qty + orderDetail.OrderQty;
                                    }
                                }
                                // One save writes the order and all its details together, and only
                                // after every line has been validated.
                                await db.SaveChangesAsync();
                                // The log entry is written under the warehouse's company, not the
                                // caller's company.
                                Logger.Log(compId, Logger.Controller, "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                            return new JsonResult(resp);
                        }
                        // Success is reported only after the save; an empty but non-null detail
                        // list still creates an order with no lines.
                        resp.Success = true;
                        resp.Message = " Order created";
                    }
                    else
                    {
                        // With no payload there is nothing to validate or save, so only the
                        // failure response is built here.
                        resp.Success = false;
                        resp.Message = "Order information not found";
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
