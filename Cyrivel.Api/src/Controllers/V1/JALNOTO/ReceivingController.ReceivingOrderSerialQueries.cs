/*
 * Serves three read-only receiving endpoints that list serial-numbered units still waiting to be
 * received or put away on inbound receiving orders. Each endpoint first passes the caller's
 * username, company id, the View action, the Receiving controller and the client IP to
 * AclHelper.hasApiAccess, and opens a database context only if that check passes; otherwise it
 * answers with Success false and "Not authenticated!". Two endpoints walk Entity Framework
 * navigation properties from order to detail lines to receiving serials and map each serial to a
 * JsonItemSerial, and one of them can also suggest a putaway bin per item. The third fetches
 * similar rows in a single Dapper SQL query keyed on numeric order ids. Every outcome is returned
 * as a JsonResult with the result described by Success and Message.
 */
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.V2;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Swashbuckle.AspNetCore.Annotations;
using System.ComponentModel.DataAnnotations;
using Z.Dapper.Plus;

namespace Cyrivel.Api.Controllers.V1.JALNOTO
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Takes one receiving reference number and returns printed, non-discrepant serials that
        /// are not yet received or put away. It only looks at detail lines that still have quantity
        /// left to receive. For example, a detail with Qty 10 and ReceivedQty 10 is skipped, so
        /// none of its serials are listed, even ones that would pass the serial filter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetReceivingOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetReceivingOrderSerials(string orderNo)
        {
            var resp = new JsonItemSerialResponse();
            var log = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrderSerials" };
            // Nothing touches the database until this access check passes.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // The IsReceived and IsCancelled conditions are part of the lookup itself, so
                    // a received, cancelled or inactive order falls into the "Order not found"
                    // branch, the same as an unknown reference.
                    var order = await db.a_receiving.FirstOrDefaultAsync(x => x.ReceivingRefNo == orderNo && x.IsActive && x.IsReceived == false && x.IsCancelled == false);

                    if (order != null)
                    {
                        // Outstanding quantity is Qty minus ReceivedQty and must be positive; Qty
                        // 5 with ReceivedQty 3 leaves 2, so the line is kept.
                        var rcvdetails = order.a_receiving_detail.Where(x => x.IsActive && (x.Qty - x.ReceivedQty) > 0).ToList();

                        if (rcvdetails != null)
                        {
                            var itemSerials = new List<JsonItemSerial>();

                            foreach (var rcvdetail in rcvdetails)
                            {
                                // A serial qualifies only if its label is printed and it is still
                                // open: active, not flagged as a discrepancy, and neither received
                                // nor put away.
                                var rcvserials = rcvdetail.a_receiving_serial.Where(x => x.IsActive && x.IsDiscrepancy == false && x.IsPutaway == false && x.IsReceived == false && x.IsPrinted == true).ToList();

                                if (rcvserials != null)
                                {
                                    foreach (var rcvserial in rcvserials)
                                    {
                                        // Serial and EPC come from the linked item serial, code
                                        // and description from its item master, and the unit code
                                        // from its UoM. Qty comes from the receiving serial row.
                                        var itemserial = new JsonItemSerial
                                        {
                                            SerialNo = rcvserial.a_item_serial.Serial,
                                            EpcNo = rcvserial.a_item_serial.EncodedEPC,
                                            Qty = rcvserial.Qty,
                                            ItemMasterCode = rcvserial.a_item_serial.a_item_master.Code,
                                            Description = rcvserial.a_item_serial.a_item_master.Description,
                                            ItemUomCode = rcvserial.a_item_serial.a_item_uom.Code
                                        };

                                        itemSerials.Add(itemserial);
                                    }
                                }
                            }

                            // When nothing qualifies, the caller still gets Success true with an
                            // empty list.
                            resp.SerialNos = itemSerials;
                            resp.Success = true;
                        }
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Order not found";
                        if (_userService.GetUserCompany().EnableDebugMode)
                        {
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
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT endpoint for several orders at once, identified by reference numbers in OrderList.
        /// IsReceiving chooses receiving mode, which lists serials not yet received. Otherwise it
        /// runs in putaway mode and lists received serials not yet put away. A separate IsPutaway
        /// flag turns on the bin suggestion. All matching serials from every order are combined
        /// into a single list.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials_Old")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials(JsonOrderQuery orderQuery)
        {
            var resp = new JsonItemSerialResponse();
            var log = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerials" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (var db = new CyrivelDataEntities())
                {
                    // suggestedLocation is declared once for the whole request and changes only
                    // when a bin is chosen or reused. Its last value therefore carries forward to
                    // later serials.
                    var itemSerials = new List<JsonItemSerial>();
                    var suggestedLocation = string.Empty;

                    // All requested orders are loaded in one query with no status filter; status
                    // conditions are applied later, per order, against this in-memory list.
                    var orderListing = await db.a_receiving.Where(s => orderQuery.OrderList.Contains(s.ReceivingRefNo)).ToListAsync();
                    // Item master ids from every detail line of the loaded orders are used to
                    // preload item-to-bin links in one query, so the bin suggestion below can work
                    // without more database round trips.
                    var sku_listing = orderListing.SelectMany(s => s.a_receiving_detail).Select(g => g.ItemMasterId).ToList();
                    var wh_listing = orderListing.Select(s => s.WarehouseId).ToList();
                    var masterBinListing = await db.a_item_master_bin.Where(s => sku_listing.Contains(s.ItemMasterId)).ToListAsync();
                    // Bins are preloaded for every warehouse that any requested order belongs to,
                    // matched through each bin's zone.
                    var binListing = await db.a_bin.Where(s => wh_listing.Contains(s.a_zone.WarehouseId)).ToListAsync();

                    // Orders are handled in the order the caller listed them, and a reference that
                    // matches no loaded order is skipped without any message.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        var order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsCancelled == false);

                        // Receiving mode also requires the order to be open, so a closed order is
                        // skipped here but can still be used in putaway mode.
                        if (orderQuery.IsReceiving)
                        {
                            order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsPutaway == false && x.IsClosed == false && x.IsCancelled == false);
                        }
                        else
                        {
                            order = orderListing.FirstOrDefault(x => x.ReceivingRefNo == orderNo && x.IsActive == true && x.IsPutaway == false && x.IsCancelled == false);
                        }

                        // An order filtered out above adds nothing to the result and does not
                        // change Success.
                        if (order != null)
                        {
                            if (orderQuery.IsReceiving)
                            {
                                // In receiving mode, one fully received order stops the whole
                                // request. Serials already collected from earlier orders are
                                // thrown away and only the message is returned.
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
                            
                            // In putaway mode, the outstanding quantity is ReceivedQty minus
                            // PutawayQty. For example, 8 received and 5 put away leaves 3, so the
                            // line is kept, while 8 and 8 is skipped.
                            List <a_receiving_detail> rcvdetails = null;
                            if (orderQuery.IsReceiving)
                            {
                                rcvdetails = order.a_receiving_detail.Where(x => x.IsActive == true && (x.Qty - x.ReceivedQty) > 0).ToList();
                            }
                            else
                            {
                                rcvdetails = order.a_receiving_detail.Where(x => x.IsActive == true && (x.ReceivedQty - x.PutawayQty) > 0).ToList();
                            }

                            if (rcvdetails != null)
                            {
                                foreach (var rcvdetail in rcvdetails)
                                {
                                    // The two serial filters differ only in IsReceived: false for
                                    // receiving and true for putaway.
                                    List<a_receiving_serial> rcvserials = null;
                                    if (orderQuery.IsReceiving)
                                    {
                                        rcvserials = rcvdetail.a_receiving_serial.Where(x => x.IsActive == true && x.IsDiscrepancy == false && x.IsPutaway == false && x.IsReceived == false && x.IsPrinted == true).ToList();
                                    }
                                    else
                                    {
                                        rcvserials = rcvdetail.a_receiving_serial.Where(x => x.IsActive == true && x.IsDiscrepancy == false && x.IsPutaway == false && x.IsReceived == true && x.IsPrinted == true).ToList();
                                    }

                                    if (rcvserials != null)
                                    {
                                        foreach (var rcvserial in rcvserials)
                                        {
                                            // A bin is suggested only when IsPutaway is set,
                                            // whatever the IsReceiving mode.
                                            if (orderQuery.IsPutaway)
                                            {
                                                // Once a bin has been picked for an item code, later
                                                // serials of that code reuse it, even when they come
                                                // from a different order. So the bin search runs at
                                                // most once per code in a request.
                                                var item_sku = itemSerials.FirstOrDefault(s => s.ItemMasterCode == rcvserial.a_item_serial.a_item_master.Code);

                                                if (item_sku != null)
                                                {
                                                    suggestedLocation = item_sku.SuggestedLocations;
                                                }
                                                else
                                                {
                                                    var warehouseCode = order.a_warehouse.Code;
                                                    // Looks at bins already linked to this item in the
                                                    // order's warehouse, grouped by bin code. TotalCount
                                                    // sums the bin summary rows over each link in the
                                                    // group. MaxQty defaults to 1 when the bin has no
                                                    // limit set.
                                                    var binByItemSummary = masterBinListing.Where(x => x.ItemMasterId == rcvserial.a_receiving_detail.ItemMasterId
                                                                               && x.a_bin.a_zone.a_warehouse.Code == warehouseCode)
                                                                           .GroupBy(x => x.a_bin.Code, y => y, (y, s) => new BinModel()
                                                                           {
                                                                               Code = s.FirstOrDefault().a_bin.Code,
                                                                               TotalCount = s.Sum(c => c.a_bin.a_bin_summary.Count()),
                                                                               MaxQty = s.FirstOrDefault().a_bin.MaxQty == null ? 1 : s.FirstOrDefault().a_bin.MaxQty.Value
                                                                           }).ToList();

                                                    // Fallback candidates are the active bins in the
                                                    // same warehouse that are not receiving, picking or
                                                    // issuance staging bins. They are grouped and
                                                    // counted the same way as the item-linked bins.
                                                    var binListProc = binListing.Where(x => x.IsActive == true
                                                                                && x.a_zone.a_warehouse.Code == warehouseCode
                                                                                && x.IsReceivingStaging == false && x.IsPickingStaging == false && x.IsIssuanceStaging == false)
                                                                           .GroupBy(x => x.Code, y => y, (y, s) => new BinModel()
                                                                           {
                                                                               Code = s.FirstOrDefault().Code,
                                                                               TotalCount = s.Sum(c => c.a_bin_summary.Count()),
                                                                               MaxQty = s.FirstOrDefault().MaxQty == null ? 1 : s.FirstOrDefault().MaxQty.Value
                                                                           }).ToList();

                                                    // Item-linked bins come first. General bins are
                                                    // considered only when the item has no linked bin in
                                                    // this warehouse. If linked bins exist but are all
                                                    // full, no general bin is tried and
                                                    // suggestedLocation keeps its earlier value.
                                                    if (binByItemSummary?.Count > 0)
                                                    {
                                                        foreach (var binloc in binByItemSummary)
                                                        {
                                                            // The first bin in list order that is empty or still
                                                            // has room wins. With MaxQty 4, a TotalCount of 3 is
                                                            // picked and a TotalCount of 4 is passed over. A bin
                                                            // with no MaxQty and one summary row is also passed
                                                            // over, because 1 is not greater than 1.
                                                            if (binloc.TotalCount == 0)
                                                            {
                                                                suggestedLocation = binloc.Code;
                                                                break;
                                                            }
                                                            else if (binloc.MaxQty > binloc.TotalCount)
                                                            {
                                                                suggestedLocation = binloc.Code;
                                                                break;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Uses the same first-match rule as the item-linked
                                                        // bins, but on the general bins of the warehouse.
                                                        if (binListProc?.Count > 0)
                                                        {
                                                            foreach (var binloc in binListProc)
                                                            {
                                                                if (binloc.TotalCount == 0)
                                                                {
                                                                    suggestedLocation = binloc.Code;
                                                                    break;
                                                                }
                                                                else if (binloc.MaxQty > binloc.TotalCount)
                                                                {
                                                                    suggestedLocation = binloc.Code;
                                                                    break;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }

                                            // The regraded fields fall back to the original serial
                                            // and item code when no regrade is recorded; the
                                            // regraded code comes from a_item_master1 when
                                            // RegradedItemMasterId is set. Qty comes from the
                                            // receiving serial row.
                                            var itemserial = new JsonItemSerial
                                            {
                                                OrderId = order.ReceivingId,
                                                ItemSerialId = rcvserial.ItemSerialId,
                                                SerialNo = rcvserial.a_item_serial.Serial,
                                                RegradedSerialNo = rcvserial.a_item_serial.RegradedSerialNo != null ? rcvserial.a_item_serial.RegradedSerialNo : rcvserial.a_item_serial.Serial,
                                                EpcNo = rcvserial.a_item_serial.EncodedEPC,
                                                Qty = rcvserial.Qty,
                                                ItemMasterCode = rcvserial.a_item_serial.a_item_master.Code,
                                                RegradedItemMasterCode = rcvserial.a_item_serial.RegradedItemMasterId != null ? rcvserial.a_item_serial.a_item_master1.Code : rcvserial.a_item_serial.a_item_master.Code,
                                                Description = rcvserial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = rcvserial.a_item_serial.a_item_uom.Code,
                                                Weight = rcvserial.a_item_serial.Weight,
                                                Remarks = rcvserial.a_item_serial.Remark,
                                                SuggestedLocations = suggestedLocation
                                            };

                                            itemSerials.Add(itemserial);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Success is true even if some or all of the requested references matched no
                    // order.
                    resp.SerialNos = itemSerials;
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT endpoint that takes numeric receiving ids as a comma-separated string in Orders and
        /// reads serials with one SQL query. It returns JsonSerial rows that also carry the
        /// receiving serial id, bin id, item master id and UoM id, but no suggested location.
        /// Unlike the other endpoints, it applies no order-level status filter and no printed or
        /// discrepancy filter on serials.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerials")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerials_Dapper(JsonOrderQuery orderQuery)
        {
            var resp = new JsonSerialResponse();
            var log = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerials" };
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Only the context's underlying connection is used; Dapper opens it if it is
                // closed, and the using block disposes it when the query is done.
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    // IF() is MySQL's conditional function. It swaps in the regraded serial and
                    // code when those are set, and the LEFT JOIN keeps serials that have no
                    // regraded item. The IsReceived test is inverted: with IsReceived true in the
                    // query, rows whose IsReceived is false are returned (serials still to
                    // receive), and with false, received serials are returned.
                    var sql = $@"
                                    SELECT 
                                        rcvsrl.ItemSerialId AS ItemSerialId,
                                        srl.Serial AS SerialNo,
                                        IF(srl.RegradedSerialNo IS NULL, srl.Serial, srl.RegradedSerialNo) AS RegradedSerialNo,
                                        IF(srl.RegradedItemMasterId IS NULL, sku.Code, rgrdsku.Code) AS RegradedItemMasterCode,
                                        srl.EncodedEPC AS EpcNo,
                                        rcvsrl.ReceivingSerialId AS ReceivingSerialId,
                                        srl.BinId AS BinId,
                                        srl.ItemMasterId AS ItemMasterId,
                                        srl.ItemUomId AS ItemUomId,
                                        srl.Qty AS Qty,
                                        sku.Code AS ItemMasterCode,
	                                    sku.Description AS Description,
                                        uom.Code AS ItemUomCode,
                                        srl.Weight AS Weight,
                                        srl.Remark AS Remarks,
	                                    rcvdtl.ReceivingId AS OrderId
                                    FROM
                                        a_receiving_serial rcvsrl
                                            INNER JOIN
                                        a_item_serial srl ON rcvsrl.ItemSerialId = srl.ItemSerialId
                                            INNER JOIN
                                        a_item_master sku ON sku.ItemMasterId = srl.ItemMasterId
                                            INNER JOIN
                                        a_item_uom uom ON uom.ItemUomId = srl.ItemUomId
                                            INNER JOIN
                                        a_receiving_detail rcvdtl ON rcvdtl.ReceivingDetailId = rcvsrl.ReceivingDetailId
                                            INNER JOIN
                                        a_receiving rcv ON rcv.ReceivingId = rcvdtl.ReceivingId
	                                        LEFT JOIN
	                                    a_item_master rgrdsku ON rgrdsku.ItemMasterId = srl.RegradedItemMasterId
                                    WHERE
                                        rcv.ReceivingId IN @orderid
                                            AND rcvsrl.IsActive = @isactive
                                            AND rcvsrl.IsReceived != @isreceiving
                                            AND rcvsrl.IsPutaway = @isputaway 
                              ";
                    
                    // Orders is split on commas and each piece parsed as an int, so "12,15"
                    // becomes [12, 15], which Dapper expands into the IN list. An empty or
                    // non-numeric piece makes int.Parse throw a FormatException.
                    var serials = connection.Query<JsonSerial>(sql, new { orderid = orderQuery.Orders.Split(',').Select(int.Parse).ToList(), isactive = true, isreceiving = orderQuery.IsReceived, isputaway = orderQuery.IsPutaway });
                    // Rows are read into memory before the connection is disposed at the end of
                    // the using block.
                    resp.SerialNos = serials.ToList();
                    resp.Success = true;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                }
            }

            return new JsonResult(resp);
        }
    }
}
