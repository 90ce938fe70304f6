/*
 * Serves three endpoints on the partial ReceivingController. Two list printed serials still
 * waiting on receiving orders, and one creates a receiving order with its detail lines from an
 * integration payload. Each endpoint builds a response object and checks API access through
 * AclHelper with the caller's username, company id and client IP. Only after that check does it
 * open a CyrivelDataEntities context. The serial queries load the company's receiving orders into
 * memory, match each requested order number, and walk order, then detail line, then serial,
 * stopping at the first order that fails its checks. Order creation validates warehouse, document
 * type, duplicates, SKUs and units before one SaveChangesAsync writes the order and all its lines.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;

namespace Cyrivel.Api.Controllers.V1.BRIDENIX
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Lists the serials of several receiving orders for one of two stages, chosen by
        /// orderQuery.IsReceiving. In receiving mode it returns printed serials not yet received;
        /// otherwise it returns received serials not yet put away. When orderQuery.IsPutaway is
        /// true, each serial also carries a suggested bin code. Serials of all orders come back in
        /// one flat list in request order. The whole call fails with no serials as soon as one
        /// order number cannot be matched, or its order is already finished for the chosen stage.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials")]
        [HttpPut]
        public async System.Threading.Tasks.Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerials"
            };

            // Check API Access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // A fresh context is opened for this request and disposed when the block ends, so
                // every entity and navigation read below must be used inside it.
                using (var db = new CyrivelDataEntities())
                {
                    var companyId = _userService.GetUserCompanyId();
                    // Orders are fetched once for the user's company, and each requested number is
                    // then matched in memory. The detail, serial, item and warehouse navigations
                    // used later are reached from these entities while the context is still open,
                    // so the walk must stay inside the using block.
                    var orderListing = await db.a_receiving.Where(x => x.CompanyId == companyId).ToListAsync();
                    // Item-to-bin links and bins are loaded without a company filter. The bin
                    // suggestion narrows them in memory by comparing each bin's warehouse code
                    // with the order's warehouse code.
                    var masterBinListing = await db.a_item_master_bin.ToListAsync();
                    var binListing = await db.a_bin.ToListAsync();
                    var binSummaryListing = await db.a_bin_summary.ToListAsync();
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                    // Declared outside every loop and assigned only when a bin qualifies, so it
                    // keeps its last value across serials and orders. A serial for which no bin
                    // qualifies carries the code found for an earlier serial, and the value stays
                    // an empty string until the first hit. When IsPutaway is false it is never
                    // assigned, and every serial gets an empty string.
                    var suggestedLocations = string.Empty;
                    // Each entry of OrderList is processed on its own, so a number listed twice
                    // returns its serials twice.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        var order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsCancelled == false);
                        // Receiving mode requires an order that is active, not put away, not
                        // closed and not cancelled. Putaway mode drops the closed check, so a
                        // closed order can still be listed for putaway.
                        if (orderQuery.IsReceiving == true)
                        {
                            order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsPutaway == false && x.IsClosed == false && x.IsCancelled == false);
                        }
                        else
                        {
                            order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsPutaway == false && x.IsCancelled == false);
                        }
                        if (order != null)
                        {
                            if (orderQuery.IsReceiving == true)
                            {
                                // In receiving mode, a matching order is still rejected once its
                                // IsReceived flag is set. The early return discards any serials
                                // already collected for earlier orders in the list.
                                if (order.IsReceived == true)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                if (order.IsPutaway == true)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";
                                    return new JsonResult(resp);
                                }
                                
                            }
                            // Detail lines are kept by the quantity left for the stage. Receiving
                            // keeps Qty - ReceivedQty > 0: Qty 10 with ReceivedQty 4 leaves 6 and
                            // is kept, while ReceivedQty 10 drops the line. Putaway keeps
                            // ReceivedQty - PutawayQty > 0: ReceivedQty 4 with PutawayQty 4 drops
                            // the line.
                            List<a_receiving_detail> detailList = null;
                            if (orderQuery.IsReceiving == true)
                            {
                                detailList = order.a_receiving_detail.Where(x => x.IsActive == true && (x.Qty - x.ReceivedQty) > 0).ToList();
                            }
                            else
                            {
                                detailList = order.a_receiving_detail.Where(x => x.IsActive == true && x.ReceivedQty - x.PutawayQty > 0).ToList();
                            }



                            if (detailList != null)
                            {
                                foreach (var orderDetail in detailList)
                                {
                                    // In both modes a serial must be active, printed, not a
                                    // discrepancy and not put away. The stages differ only in
                                    // IsReceived, which is false for receiving and true for
                                    // putaway.
                                    List<a_receiving_serial> receivingSerials = null;
                                    if (orderQuery.IsReceiving == true)
                                    {
                                        receivingSerials = orderDetail.a_receiving_serial.Where(x => x.IsActive == true && x.IsDiscrepancy == false && x.IsPutaway == false && x.IsReceived == false && x.IsPrinted == true).ToList();
                                    }
                                    else
                                    {
                                        receivingSerials = orderDetail.a_receiving_serial.Where(x => x.IsActive == true && x.IsDiscrepancy == false && x.IsPutaway == false && x.IsReceived == true && x.IsPrinted == true).ToList();
                                    }

                                    if (receivingSerials != null)
                                    {
                                        foreach (var receivingSerial in receivingSerials)
                                        {
                                            // The bin suggestion is computed per serial and
                                            // prefers bins already linked to the serial's item in
                                            // the order's warehouse. Only when the item has no
                                            // such link does it fall back to any active
                                            // non-staging bin of that warehouse.
                                            if (orderQuery.IsPutaway == true)
                                            {
                                                // Links are grouped by bin code, and each group
                                                // becomes one candidate. TotalCount sums the
                                                // bin-summary row count of the bin behind each link
                                                // in the group. A bin without MaxQty is treated as
                                                // holding 1, so a bin with no MaxQty and no summary
                                                // rows gives MaxQty 1 and TotalCount 0.
                                                var existBinSummaryList = masterBinListing.Where(x => x.ItemMasterId == receivingSerial.a_receiving_detail.ItemMasterId && x.a_bin.a_zone.a_warehouse.Code == order.a_warehouse.Code).GroupBy(y => y.a_bin.Code).Select(s => new BinModel() { Code = s.FirstOrDefault().a_bin.Code, TotalCount = s.Sum(c => c.a_bin.a_bin_summary.Count), MaxQty = s.FirstOrDefault().a_bin.MaxQty == null ? 1 : s.FirstOrDefault().a_bin.MaxQty.Value }).ToList();
                                                if (existBinSummaryList != null && existBinSummaryList.Count > 0)
                                                {
                                                    // The first candidate in list order that is empty or
                                                    // still below its MaxQty is taken. MaxQty 5 with
                                                    // TotalCount 3 qualifies, and MaxQty 3 with
                                                    // TotalCount 3 does not. A null MaxQty (read as 1)
                                                    // with TotalCount 0 qualifies through the empty
                                                    // check. If no candidate qualifies,
                                                    // suggestedLocations keeps its previous value.
                                                    foreach (var bin in existBinSummaryList)
                                                    {
                                                        if (bin.TotalCount == 0)
                                                        {
                                                            suggestedLocations = bin.Code;
                                                            break;
                                                        }
                                                        if (bin.MaxQty > bin.TotalCount)
                                                        {
                                                            suggestedLocations = bin.Code;
                                                            break;
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (binListing != null)
                                                    {
                                                        // Fallback candidates exclude receiving, picking and
                                                        // issuance staging bins, so this branch never
                                                        // suggests a staging bin. Grouping by code, the
                                                        // null-MaxQty default of 1 and the first-fit rule
                                                        // are the same as in the item-linked branch.
                                                        var generalBinSummaryList = binListing.Where(x => x.IsActive == true && x.a_zone.a_warehouse.Code == order.a_warehouse.Code && x.IsReceivingStaging == false && x.IsPickingStaging == false && x.IsIssuanceStaging == false).GroupBy(y => y.Code).Select(s => new BinModel() { Code = s.FirstOrDefault().Code, TotalCount = s.Sum(c => c.a_bin_summary.Count), MaxQty = s.FirstOrDefault().MaxQty == null ? 1 : s.FirstOrDefault().MaxQty.Value }).ToList();
                                                        foreach (var bin in generalBinSummaryList)
                                                        {
                                                            if (bin.TotalCount == 0)
                                                            {
                                                                suggestedLocations = bin.Code;
                                                                break;
                                                            }
                                                            if (bin.MaxQty > bin.TotalCount)
                                                            {
                                                                suggestedLocations = bin.Code;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // Serial number, EPC, item code, description, unit,
                                            // weight and remark come from the linked item serial
                                            // and its item master. Qty comes from the receiving
                                            // serial row itself, so it is the quantity booked on
                                            // this order.
                                            JsonItemSerial serial = new JsonItemSerial()
                                            {
                                                SerialNo = receivingSerial.a_item_serial.Serial,
                                                EpcNo = receivingSerial.a_item_serial.EncodedEPC,
                                                Qty = receivingSerial.Qty,
                                                ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
                                                Description = receivingSerial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code,
                                                Weight = receivingSerial.a_item_serial.Weight,
                                                Remarks = receivingSerial.a_item_serial.Remark,
                                                SuggestedLocations = suggestedLocations
                                            };
                                            // One entry is added per qualifying serial, grouped by
                                            // order and then by detail line, in the order the
                                            // navigation collections enumerate them.
                                            serialList.Add(serial);
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // An unmatched number ends the request with Success false and no
                            // serials. This includes an order that exists but fails the stage
                            // filter above, for example a closed order in receiving mode.
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode == true)
                            {

                            }
                            return new JsonResult(resp);
                        }
                    }

                    // Reached only after every requested order passed. An empty OrderList gives
                    // Success true with an empty serial list.
                    resp.SerialNos = serialList;
                    resp.Success = true;
                }
            }
            else
            {
                // A failed access check still returns a normal JsonResult, carrying Success false
                // and a message rather than an error status.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Receiving-only variant that limits each order to the item and unit pairs in
        /// orderQuery.DetailList. It adds no bin suggestion, weight or remark. Every order must be
        /// open and not yet received, and the first failing order ends the call with no serials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode")]
        [HttpPut]
        public async System.Threading.Tasks.Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            var logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetMultiReceivingOrderSerialsByCode"
            };

            // Check API Access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    var companyId = _userService.GetUserCompanyId();
                    // As in the method above, the company's orders are loaded once and matched by
                    // number in memory. A closed, cancelled or inactive order therefore reads as
                    // not found.
                    var orderListing = await db.a_receiving.Where(x => x.CompanyId == companyId).ToListAsync();
                    List<JsonItemSerial> serialList = new List<JsonItemSerial>();
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        var order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsClosed == false && x.IsCancelled == false);
                        if (order != null)
                        {
                            // Only an order whose IsReceived flag is still false is searched. A
                            // finished order fails the whole request.
                            if (order.IsReceived == false)
                            {
                                // Each requested pair is matched separately against the order's
                                // lines. A pair repeated in DetailList returns its serials twice.
                                // A pair with no open line on the order adds nothing and does not
                                // fail the call.
                                foreach (var detail in orderQuery.DetailList)
                                {
                                    List<a_receiving_detail> detailList = null;
                                    // A line matches when it is active, Qty - ReceivedQty is above
                                    // zero, and both its item code and unit code equal the
                                    // requested pair. Qty 10 with ReceivedQty 10 is skipped even
                                    // when the codes match.
                                    detailList = order.a_receiving_detail.Where(x => x.IsActive == true && (x.Qty - x.ReceivedQty) > 0 && x.a_item_master.Code == detail.ItemMasterCode && x.a_item_uom.Code == detail.ItemUomCode).ToList();
                                    if (detailList != null)
                                    {
                                        foreach (var orderDetail in detailList)
                                        {
                                            // Same serial rule as receiving mode in the method
                                            // above: active, printed, not a discrepancy, not put
                                            // away and not yet received.
                                            var receivingSerials = orderDetail.a_receiving_serial.Where(x => x.IsActive == true && x.IsDiscrepancy == false && x.IsPutaway == false && x.IsReceived == false && x.IsPrinted == true).ToList();

                                            if (receivingSerials != null)
                                            {
                                                foreach (var receivingSerial in receivingSerials)
                                                {
                                                    JsonItemSerial serial = new JsonItemSerial()
                                                    {
                                                        SerialNo = receivingSerial.a_item_serial.Serial,
                                                        EpcNo = receivingSerial.a_item_serial.EncodedEPC,
                                                        Qty = receivingSerial.Qty,
                                                        ItemMasterCode = receivingSerial.a_item_serial.a_item_master.Code,
                                                        Description = receivingSerial.a_item_serial.a_item_master.Description,
                                                        ItemUomCode = receivingSerial.a_item_serial.a_item_uom.Code
                                                    };
                                                    serialList.Add(serial);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // An order already marked received rejects the whole request,
                                // discarding any serials gathered for earlier orders.
                                resp.Success = false;
                                resp.Message = "Selected order/orders compeleted receiving";
                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {

                                }
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode == true)
                            {

                            }
                            return new JsonResult(resp);
                        }
                    }

                    resp.SerialNos = serialList;
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Create Single Receiving Order from WMS
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("CreateReceivingOrderDoc")]
        [HttpPost]
        public async System.Threading.Tasks.Task<JsonResult> CreateReceivingOrderDoc(JsonIntegrationOrder order)
        {
            // The response is filled on each exit path. The Logger built below is written to once,
            // after a successful save.
            JsonBatchResponse resp = new JsonBatchResponse();
            var Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateReceivingOrderDoc"
            };

            // Check API Access
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.RECEIVING.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    if (order != null)
                    {
                        if (!string.IsNullOrEmpty(order.OrderNo))
                        {
                            // The warehouse comes from the payload and is resolved through
                            // StandardHelper. The new order's company is taken from that
                            // warehouse's entity group, not from the calling user.
                            var wareHouse = StandardHelper.GetWarehouse(order.Warehouse);
                            if (wareHouse == null)
                            {
                                resp.Success = false;
                                resp.Message = "Warehouse: " + order.Warehouse.Code + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {

                                }
                                return new JsonResult(resp);
                            }
                            var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                            // Only INTERNAL and NORMAL pass this check. The saved record's DocType
                            // is set to the literal Generate further down, not to the payload's
                            // type.
                            if (order.DocType != ReceivingDocType.INTERNAL && order.DocType != ReceivingDocType.NORMAL)
                            {
                                resp.Success = false;
                                resp.Message = string.Format("Document type: {0} not found", order.DocType);
                                return new JsonResult(resp);
                            }

                            // A payload without a detail collection is refused before any item,
                            // unit or order lookup runs.
                            if (order.OrderDetails != null)
                            {
                                // All item masters and units are loaded into memory once, so each
                                // payload line can be matched without another query.
                                var itemMasterList = await db.a_item_master.ToListAsync();
                                var uomMasterList = await db.a_item_uom.ToListAsync();

                                // An active, uncancelled order with the same reference number
                                // blocks creation, and the lookup is not limited to one company. A
                                // repeated call with the same OrderNo fails instead of adding a
                                // second order.
                                var receivingOrder = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == order.OrderNo && x.IsCancelled == false && x.IsActive == true);
                                if (receivingOrder != null)
                                {
                                    resp.Success = false;
                                    resp.Message = "Receiving order: " + order.OrderNo + " already created";
                                    return new JsonResult(resp);
                                }
                                // The new order is added to the context before its lines are
                                // validated. If any line fails, the method returns before
                                // SaveChangesAsync, so neither the order nor any line is written.
                                receivingOrder = new a_receiving()
                                {
                                    ReceivingRefNo = order.OrderNo,
                                    CompanyId = wareHouse.a_entity.a_entity_group.CompanyId,
                                    WarehouseId = wareHouse.WarehouseId,
                                    DocType = "Generate",
                                    IsActive = true,
                                    CreatedDate = DateTime.Now,
                                    CreatedBy = _userService.GetUserId(),
                                    Remark = order.Remark,
                                    IsAutoGenerated = true
                                };
                                db.a_receiving.Add(receivingOrder);

                                foreach (var orderDetail in order.OrderDetails)
                                {
                                    // Only active item masters count. The first unknown or
                                    // inactive SKU aborts the whole order.
                                    var itemMaster = itemMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemMasterCode && x.IsActive == true);
                                    if (itemMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "SKU: " + orderDetail.ItemMasterCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // The unit must belong to the matched item master and be
                                    // active. A unit code that exists only for another SKU is
                                    // reported as not found.
                                    var uomMaster = uomMasterList.FirstOrDefault(x => x.Code == orderDetail.ItemUomCode && x.ItemMasterId == itemMaster.ItemMasterId && x.IsActive == true);
                                    if (uomMaster == null)
                                    {
                                        resp.Success = false;
                                        resp.Message = "UOM: " + orderDetail.ItemUomCode + " not found";
                                        return new JsonResult(resp);
                                    }
                                    // Payload lines with the same item and unit are merged into
                                    // one detail. Lines SKU A/EA qty 5 and SKU A/EA qty 3 give a
                                    // single detail with Qty 8.
                                    var receivingDetail = receivingOrder.a_receiving_detail.FirstOrDefault(x => x.ItemMasterId == itemMaster.ItemMasterId && x.ItemUomId == uomMaster.ItemUomId);
                                    if (receivingDetail == null)
                                    {
                                        // ReceivingId is read from the order before it is saved.
                                        // The detail is tied to the order by being added to its
                                        // collection below, so SaveChangesAsync inserts both
                                        // together. LineNo is the count of active lines already on
                                        // the order plus one, so distinct item and unit pairs are
                                        // numbered 1, 2, 3 in payload order.
                                        receivingDetail = new a_receiving_detail()
                                        {
                                            ReceivingId = receivingOrder.ReceivingId,
                                            ItemMasterId = itemMaster.ItemMasterId,
                                            ItemUomId = uomMaster.ItemUomId,
                                            Qty = orderDetail.OrderQty,
                                            LineNo = (receivingOrder.a_receiving_detail.Where(x => x.IsActive == true).ToList()).Count + 1,
                                            IsActive = true,
                                            CreatedDate = DateTime.Now,
                                            CreatedBy = _userService.GetUserId(),
                                        };
                                        receivingOrder.a_receiving_detail.Add(receivingDetail);
                                    }
                                    else
                                    {
                                        // A repeated pair only raises Qty. LineNo and the other
                                        // fields stay as set by the first occurrence.
                                        receivingDetail.Qty = receivingDetail.Qty + orderDetail.OrderQty;
                                    }
                                }
                                // One save writes the order and all its lines. The log entry is
                                // written only after the save succeeds, under the warehouse's
                                // company id.
                                await db.SaveChangesAsync();
                                Logger.Log(compId, Logger.Controller, "Order Creared [Order No: " + receivingOrder.ReceivingRefNo + "]");
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Order details not found";
                                if (_userService.GetUserCompany().EnableDebugMode == true)
                                {

                                }
                                return new JsonResult(resp);
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Order number not found";
                            if (_userService.GetUserCompany().EnableDebugMode == true)
                            {

                            }
                            return new JsonResult(resp);
                        }

                        // On success, the debug-mode return here and the final return after the
                        // blocks send the same response.
                        resp.Success = true;
                        resp.Message = " Order created";
                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                            return new JsonResult(resp);
                        }
                    }
                    else
                    {
                        // A null payload gives Success false. Whether or not debug mode is on, the
                        // same response reaches the caller.
                        resp.Success = false;
                        resp.Message = "Order information not found";
                        if (_userService.GetUserCompany().EnableDebugMode == true)
                        {
                            return new JsonResult(resp);
                        }
                    }
                }
            }
            else
            {
                // Access is checked as a Create action on the receiving controller type. Denial
                // returns Success false with a message.
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {

                }
            }

            return new JsonResult(resp);
        }
    }


}
