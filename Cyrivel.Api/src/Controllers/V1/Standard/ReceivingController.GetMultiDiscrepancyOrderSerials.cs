/*
 * Builds the list of serials still pending for a set of discrepancy references. Depending on the
 * request's IsReceiving flag, these are serials still to be received, or serials already received
 * but not yet put away. After an access check, it loads every discrepancy row and picks one open
 * discrepancy per requested reference. It keeps that discrepancy's detail lines with outstanding
 * quantity, filters each line's serials by their received and putaway flags, and maps each serial
 * to a JsonItemSerial by walking from the delivery order serial to the item serial. A missing
 * reference, or in receiving mode an already received one, ends the whole request with a failure,
 * so results are all-or-nothing across the list.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Standard
{
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Answers a PUT with a JsonItemSerialResponse: Success with SerialNos on success, or
        /// Success false with a Message otherwise.
        /// </summary>
        [Middleware.Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiDiscrepancyOrderSerials")]
        [HttpPut()]
        public async Task<JsonResult> GetMultiDiscrepancyOrderSerials(JsonOrderQuery orderQuery)
        {
            JsonItemSerialResponse resp = new JsonItemSerialResponse();
            // Built once so both failure branches share the same controller, action, IP and user
            // context; it writes only when the company has debug mode on.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = nameof(GetMultiDiscrepancyOrderSerials)
            };

            // Access is checked against the Receiving controller with the CREATE action, using the
            // caller's username, company id and remote IP; a refusal skips straight to the "Not
            // authenticated!" branch.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.CREATE.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // All the work below, including reading the navigation collections of each
                // discrepancy, happens before this context is disposed.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // The whole a_discrepancy table is read into memory, and every lookup below is
                    // an in-memory linear scan over this list.
                    List<a_discrepancy> discrepancies = await db.a_discrepancy.ToListAsync<a_discrepancy>();
                    List<JsonItemSerial> serialObjlist = new List<JsonItemSerial>();

                    // References are handled in request order. A null OrderList throws here. A
                    // reference listed twice adds its serials twice.
                    foreach (var orderNo in orderQuery.OrderList)
                    {
                        var discrepancyObj = discrepancies.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive == true && x.IsCancelled == false);
                        // Both modes require an active discrepancy that is neither put away nor
                        // cancelled; receiving mode also excludes closed ones. If several rows
                        // share a reference, the first in load order wins.
                        if(orderQuery.IsReceiving)
                            discrepancyObj = discrepancies.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive == true && x.IsPutaway == false && x.IsClosed == false && x.IsCancelled == false);
                        else
                            discrepancyObj = discrepancies.FirstOrDefault(x => x.DiscrepancyRefNo == orderNo && x.IsActive == true  && x.IsPutaway == false && x.IsCancelled == false);
                            
                        // No matching open discrepancy sends control to the "Order not found"
                        // branch below.
                        if (discrepancyObj != null)
                        {
                            if (orderQuery.IsReceiving)
                            {
                                // In receiving mode, an already received discrepancy fails the
                                // request. Serials gathered for earlier references are dropped,
                                // because SerialNos is never assigned on this path.
                                if (discrepancyObj.IsReceived)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed receiving";
                                    return new JsonResult(resp);
                                }
                            }
                            else
                            {
                                if (discrepancyObj.IsPutaway)
                                {
                                    resp.Success = false;
                                    resp.Message = "Selected order/orders completed putaway";
                                    return new JsonResult(resp);
                                }
                            }

                            List<a_discrepancy_detail> discrepancyDetailObjList = null;
                            if (orderQuery.IsReceiving)
                            {
                                // A line stays only while quantity is outstanding: a
                                // DiscrepancyQty of 5 with a ReceivedQty of 3 leaves 2, so it is
                                // kept, while 5 and 5 leaves 0, so it is dropped.
                                discrepancyDetailObjList = discrepancyObj.a_discrepancy_detail.Where(x => x.IsActive == true && (x.DiscrepancyQty - x.ReceivedQty) > 0).ToList<a_discrepancy_detail>();
                            }
                            else
                            {
                                // For putaway, the outstanding amount is ReceivedQty minus
                                // PutawayQty, so a line with 3 received and 3 put away is skipped.
                                discrepancyDetailObjList = discrepancyObj.a_discrepancy_detail.Where(x => x.IsActive == true && (x.ReceivedQty - x.PutawayQty) > 0).ToList<a_discrepancy_detail>();
                            }

                            if (discrepancyDetailObjList != null)
                            {
                                foreach (var discrepancyDetailObj in discrepancyDetailObjList)
                                {
                                    List<a_discrepancy_serial> discrepancySerialObjList = null;
                                    // Serials are filtered on their own flags, independently of
                                    // the line quantities: receiving wants serials neither
                                    // received nor put away, putaway wants serials received but
                                    // not yet put away.
                                    if (orderQuery.IsReceiving)
                                    {
                                        discrepancySerialObjList = discrepancyDetailObj.a_discrepancy_serial.Where(x => x.IsActive == true && x.IsPutaway == false && x.IsReceived == false).ToList<a_discrepancy_serial>();
                                    }
                                    else
                                    {
                                        discrepancySerialObjList = discrepancyDetailObj.a_discrepancy_serial.Where(x => x.IsActive == true && x.IsPutaway == false && x.IsReceived == true).ToList<a_discrepancy_serial>();
                                    }

                                    if (discrepancySerialObjList != null)
                                    {
                                        foreach (var discrepancySerialObj in discrepancySerialObjList)
                                        {
                                            // A delivery order serial reaches its item serial
                                            // either directly through its picking serial, when
                                            // PickingSerialId is set, or through its packing
                                            // serial's picking serial. Each item field picks its
                                            // path by PickingSerialId. IsPackage and PackageSerial
                                            // are keyed on PackingSerialId instead, and
                                            // PackageSerial is null for unpacked serials.
                                            JsonItemSerial serialObj = new JsonItemSerial
                                            {
                                                OrderNo = discrepancyObj.DiscrepancyRefNo,
                                                ItemSerialId = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.ItemSerialId : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.ItemSerialId,
                                                ItemMasterId = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.ItemMasterId : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.ItemMasterId,
                                                ItemUomId = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.ItemUomId : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.ItemUomId,
                                                BinId = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.BinId : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.BinId,
                                                SerialNo = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.Serial : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Serial,
                                                EpcNo = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.EncodedEPC : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.EncodedEPC,
                                                Qty = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.Qty : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.Qty,
                                                ItemMasterCode = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Code : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Code,
                                                Description = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_master.Description : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_master.Description,
                                                ItemUomCode = discrepancySerialObj.a_delivery_order_serial.PickingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_picking_serial.a_item_serial.a_item_uom.Code : discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_picking_serial.a_item_serial.a_item_uom.Code,
                                                IsPackage = discrepancySerialObj.a_delivery_order_serial.PackingSerialId != null ? true : false,
                                                PackageSerial = discrepancySerialObj.a_delivery_order_serial.PackingSerialId != null ? discrepancySerialObj.a_delivery_order_serial.a_packing_serial.a_packing.PackingSerial : null
                                            };
                                            serialObjlist.Add(serialObj);
                                        }
                                    }
                                }
                            }

                        }
                        else
                        {
                            // This failure response carries no SerialNos, even when earlier
                            // references had already matched.
                            resp.Success = false;
                            resp.Message = "Order not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                            {
                                // Logged only when the user's company has debug mode enabled.
                                Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]", null);
                            }
                            return new JsonResult(resp);
                        }
                    }

                    // Reached only when every reference resolved. An empty OrderList, or
                    // discrepancies with nothing pending, still give Success true with an empty
                    // list.
                    resp.Success = true;
                    resp.SerialNos = serialObjlist;
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                // Same debug-only logging as the not-found branch.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + resp.Message + "]", null);
                }
            }

            // Returns the populated success response or the access-denied response; both early
            // failures return before reaching this point.
            return new JsonResult(resp);
        }
    }
}
