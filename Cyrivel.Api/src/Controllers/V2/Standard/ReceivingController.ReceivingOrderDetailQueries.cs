/*
 * Serves three PUT endpoints that return receiving-order lines and serials as JSON. Each endpoint
 * follows the same path: check the caller's view rights on the receiving area, load entity rows
 * through the Receiving logic class, project them into response DTOs, and wrap the result in a
 * JsonResult whose Success and Message tell the client what happened. Username, company and
 * company settings all come from _userService, which every endpoint shares. Failures are written
 * through LogHelper only when the company has EnableDebugMode switched on.
 */
#pragma warning disable 1591
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JsonDataClass;
using Cyrivel.Core.V2.Helpers;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;
using StandardHelper = Cyrivel.Core.Helpers.StandardHelper;
using JsonDataClass.V2;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// API for cyrivel core control
    /// </summary>
    public partial class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Loads the receiving serials that match the query and maps each one to a JsonSerial,
        /// taking item, bin, UOM and batch data from the serial's linked item-serial record.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderSerialsByCode")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderSerialsByCode(JsonOrderQuery query)
        {
            // Every branch below sets Success, and every failure branch also sets Message, so the
            // client can tell the outcomes apart without checking for an empty list.
            JsonSerialResponse response = new JsonSerialResponse();

            //Create log
            LogHelper lh = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderSerialsByCode" };

            // Any exception raised during lookup or mapping comes back to the client as Message,
            // with Success false.
            try
            {
                // The ACL check asks for the view action (ActionType.V) on the Receiving
                // controller for the current user, company and client IP. If it is refused, the
                // client gets "Not authenticated!" and nothing is loaded.
                if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId()
                    , ActionType.V.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    List<Data.Model.a_receiving_serial> serials = Receiving.GetReceivingOrderSerialsByDetail(query, true);

                    // An empty result is reported as a failure with a message, not as a success
                    // with an empty SerialNos list.
                    if (serials.Count > 0)
                    {
                        response.Success = true;
                        // When EnableUOMConversion is on, DisplayQty is the base Qty divided by
                        // the UOM Multiplier, e.g. Qty 24 with Multiplier 12 shows 2; otherwise it
                        // shows the base Qty. OrderId comes from the parent detail's ReceivingId,
                        // which lets a caller group the serials of a multi-order query by order.
                        response.SerialNos = serials.Select(x => new JsonSerial
                        {
                            DetailId = x.ReceivingDetailId,
                            BinId = x.a_item_serial.BinId,
                            ItemSerialId = x.a_item_serial.ItemSerialId,
                            ReceivingSerialId = x.ReceivingSerialId,
                            SerialNo = x.a_item_serial.Serial,
                            EpcNo = x.a_item_serial.EncodedEPC,
                            Qty = x.Qty,
                            DisplayQty = Core.V2.Helpers.FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? (x.Qty / x.a_item_serial.a_item_uom.Multiplier) : x.Qty), //Display packing qty
                            ItemMasterCode = x.a_item_serial.a_item_master.Code,
                            Description = x.a_item_serial.a_item_master.Description,
                            ItemMasterId = x.a_item_serial.ItemMasterId,
                            ItemUomId = x.a_item_serial.ItemUomId,
                            ItemUomCode = x.a_item_serial.a_item_uom.Code,
                            Batch = x.a_item_serial.Batch,
                            OrderId = x.a_receiving_detail.ReceivingId
                        }).ToList();
                    }
                    else
                    {
                        response.Success = false;
                        response.Message = "Serials not found!";
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Not authenticated!";

                    //Debug mode create log
                    if (_userService.GetUserCompany().EnableDebugMode)
                        lh.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Receiving.ToString(), "Error: [" + response.Message + "]");
                }

            }
            catch (Exception ex)
            {
                // The debug log gets only the exception message here, not the stack trace.
                response.Success = false;
                response.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    lh.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Receiving.ToString(), "Error: [" + response.Message + "]");
            }
            return new JsonResult(response);
        }

        /// <summary>
        /// Returns the open lines of one or more receiving orders. Both the choice of query and the
        /// clamping of DisplayQty depend on the company's IsLannedor system parameter.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetMultiReceivingOrderDetails")]
        [HttpPut]
        public async Task<JsonResult> GetMultiReceivingOrderDetails(JsonOrderQuery query)
        {
            // This parameter is read before the try block, so an exception thrown while reading it
            // is not turned into a JSON error response.
            bool IsLannedor = StandardHelper.GetSystemParameter<bool>(_userService.GetUserCompanyId(), SystemParameter.IsLannedor);
            
            JsonDetailResponse response = new JsonDetailResponse();

            //Create log
            LogHelper lh = new LogHelper { Controller = "Receiving", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetMultiReceivingOrderDetails" };

            try
            {
                if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId() , ActionType.V.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The empty list is only a starting value; one of the two calls below always
                    // replaces it.
                    List<Data.Model.a_receiving_detail> details = new List<Data.Model.a_receiving_detail>();

                    // Lannedor companies use their own detail query; both calls take the same
                    // flags.
                    if (IsLannedor == true)
                    {
                        details = Receiving.GetReceivingOrderDetails_Lannedor(query, true, true, false, false, false);
                    }
                    else
                    {
                        details = Receiving.GetReceivingOrderDetails(query, true, true, false, false, false);
                    }

                    // A null or empty result is treated as "nothing left to process". The message
                    // then depends on which mode the query flags select.
                    if (details != null && details.Count != 0)
                    {
                        // DisplayQty is the remaining quantity (Qty minus ReceivedQty), divided by
                        // Multiplier when conversion is on. For Lannedor companies a negative
                        // formatted value is clamped to 0, so Qty 10 with ReceivedQty 12 shows 0
                        // there and -2 elsewhere. ReceivedQty is sent as 0, because the stored
                        // value only feeds the remaining figures. Barcodes lose their leading
                        // zeros, so "000123" becomes "123".
                        response.Details = details.Select(x => new JsonDetail
                        {
                            DetailId = x.ReceivingDetailId,
                            OrderQty = x.Qty, //Base qty
                            DisplayQty = (IsLannedor && Core.V2.Helpers.FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier : x.Qty - x.ReceivedQty) < 0) ? 0 : Core.V2.Helpers.FormatHelper.FormatDecimal(_userService.GetUserCompany().EnableUOMConversion ? (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier : x.Qty - x.ReceivedQty),
                            GeneratedQty = x.GeneratedQty,
                            RemainingQty = x.Qty - x.ReceivedQty, //Base qty
                            RemainingGenerated = x.Qty - x.GeneratedQty,
                            Multiplier = x.a_item_uom.Multiplier,
                            ReceivedQty = 0,
                            DiscrepancyQty = x.DiscrepancyQty,
                            ItemMasterId = x.a_item_master.ItemMasterId,
                            ItemMasterCode = x.a_item_master.Code,
                            Description = x.a_item_master.Description,
                            ItemUomId = x.a_item_uom.ItemUomId,
                            ItemUomCode = x.a_item_uom.Code,
                            SkuMapList = x.a_item_master.a_sku_barcode_map.Any() ? x.a_item_master.a_sku_barcode_map.Select(c => c.Barcode.TrimStart('0')).ToList() : new List<string>(),
                            CtnNo = x.CtnNumber,
                            IsRfid = x.a_item_master.TrackByRFID,
                            Remark = x.Remark,
                            LineNo = x.LineNo,
                        }).ToList();

                        response.Success = true;
                    }
                    else
                    {
                        response.Success = false;
                        // IsUnpair is checked before IsReceiving, so if both flags are true the
                        // unpair message wins. If neither is set, the pairing message is used.
                        if (query.IsUnpair == true)
                        {
                            response.Message = "Selected order compeleted unpair";
                        }
                        else if (query.IsReceiving == true)
                        {
                            response.Message = "Selected order/orders compeleted receivibg";
                        }
                        else
                        {
                            response.Message = "Selected order compeleted pairing";
                        }
                          
                    }
                }
                else
                {
                    response.Success = false;
                    response.Message = "Not authenticated!";

                    //Debug mode create log
                    if (_userService.GetUserCompany().EnableDebugMode)
                        lh.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Receiving.ToString(), "Error: [" + response.Message + "]");
                }

            }
            catch (Exception ex)
            {
                // Unlike the serial endpoint, this debug log adds the stack trace after the
                // message; the client still gets only the message.
                response.Success = false;
                response.Message = ex.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    lh.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Receiving.ToString(), "Error: [" + response.Message + "]" + ex.StackTrace);
            }
            return new JsonResult(response);
        }

        /// <summary>
        /// Takes a comma-separated list of receiving detail ids in the query's Details field and
        /// returns those lines with their remaining quantities.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Returns selected picking order details")]
        [Route("GetReceivingOrderDetailsBySku")]
        [HttpPut]
        public async Task<JsonResult> GetReceivingOrderDetailsBySku(JsonOrderQuery details)
        {
            JsonDetailResponse response = new JsonDetailResponse();

            //Create log
            LogHelper lh = new LogHelper { Controller = "Picking", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetReceivingOrderDetailsBySku" };

            // This endpoint has no try block, so an exception from parsing, lookup or mapping
            // leaves the action instead of being returned as Message.
            if (Core.Helpers.AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId()
                , ActionType.V.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                List<Data.Model.a_receiving_detail> resultDetail = new List<Data.Model.a_receiving_detail>();
                // The Details string is split on commas and each part goes through int.Parse, e.g.
                // "5,9" becomes [5, 9]. A part that is not an integer, such as "5,x", makes
                // int.Parse throw.
                resultDetail = Core.V2.Logics.Receiving.GetDetailsByCode(details.Details.Split(",").Select(int.Parse).ToList());

                // With `&` both sides are evaluated, so Count is read even when resultDetail is
                // null.
                if (resultDetail != null & resultDetail.Count > 0)
                {
                    response.Success = true;
                    // This mapping differs from the multi-order one. OrderQty holds the remaining
                    // quantity, not the ordered one. DisplayQty always divides by Multiplier,
                    // ignoring EnableUOMConversion and with no clamping, e.g. Qty 24, ReceivedQty
                    // 12, Multiplier 6 gives OrderQty 12 and DisplayQty 2. A null TrackByRFID
                    // becomes false, and IsFA is included.
                    response.Details = resultDetail.Select(x => new JsonDetail
                    {
                        DetailId = x.ReceivingDetailId,
                        OrderQty = x.Qty - x.ReceivedQty, //Based qty
                        Multiplier = x.a_item_uom.Multiplier,
                        DisplayQty = (x.Qty - x.ReceivedQty) / x.a_item_uom.Multiplier,
                        GeneratedQty = x.GeneratedQty,
                        RemainingQty = x.Qty - x.ReceivedQty,
                        ReceivedQty = 0,
                        DiscrepancyQty = x.DiscrepancyQty,
                        ItemMasterId = x.a_item_master.ItemMasterId,
                        ItemMasterCode = x.a_item_master.Code,
                        Description = x.a_item_master.Description,
                        ItemUomId = x.a_item_uom.ItemUomId,
                        ItemUomCode = x.a_item_uom.Code,
                        SkuMapList = x.a_item_master.a_sku_barcode_map.Any() ? x.a_item_master.a_sku_barcode_map.Select(c => c.Barcode.TrimStart('0')).ToList() : new List<string>(),
                        CtnNo = x.CtnNumber,
                        IsRfid = x.a_item_master.TrackByRFID ?? false,
                        Remark = x.Remark,
                        IsFA = x.a_item_master.isFA,
                        LineNo = x.LineNo,
                    }).ToList();
                }
                else
                {
                    // No Message is set here, so an empty result differs from an access refusal
                    // only by the missing message.
                    response.Success = false;
                }
            }
            else
            {
                // The debug entry goes under the Picking log type, which matches the Controller
                // name given to lh above.
                response.Success = false;
                response.Message = "Not authenticated!";

                //Debug mode create log
                if (_userService.GetUserCompany().EnableDebugMode)
                    lh.Log(_userService.GetUserCompanyId(), LogHelper.LogType.Picking.ToString(), "Error: [" + response.Message + "]");
            }


            return new JsonResult(response);
        }
    }
}
