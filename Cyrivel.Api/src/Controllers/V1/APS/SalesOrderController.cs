/*
 * Lets an external system create, update, cancel and look up sales orders, which are kept as
 * picking records linked to orders; every action needs an API key. CreateOrder takes a batch and
 * works in two passes. The first pass checks every entry and collects all errors into ModelState.
 * The second pass runs only when no errors were found. For each entry it updates the existing
 * picking, creates a delivery order against a matching picked order, or creates a new sales order.
 * The first pass stores the picking it finds for each entry in a dictionary keyed by request
 * index, and the second pass reads it from there. Requests and responses are logged, with
 * sensitive header values masked by MaskHeader.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Core.V1.Logics.Integration.APS;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass.APS;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.APS
{
    /// <summary>
    /// Hidden from API explorer output, such as generated documentation. The [controller] token
    /// puts the routes under api/v1/aps/SalesOrder.
    /// </summary>
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    [Route("api/v1/aps/[controller]")]
    public class SalesOrderController : ControllerBase
    {
        /// <summary>
        /// All three services are injected. The user service supplies the caller's id, name and
        /// company for each request.
        /// </summary>
        private readonly IUserService _userService;
        private readonly ApsSalesOrderService _salesOrderService;
        private readonly ApsDeliveryOrderService _deliveryOrderService;

        public SalesOrderController(IUserService userService, ApsSalesOrderService salesOrderService, ApsDeliveryOrderService deliveryOrderService)
        {
            _userService = userService;
            _salesOrderService = salesOrderService;
            _deliveryOrderService = deliveryOrderService;
        }

        /// <summary>
        /// The batch gets one of three answers: 400 with every validation error, 200 with one
        /// message per entry, or 500 if any exception is thrown in either pass.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost("Create")]
        public async Task<IActionResult> CreateOrder([FromBody] List<ApsCreateSalesOrderJson> request)
        {
            // Read once and reused for every entry. compId scopes the customer lookup and is
            // passed to each create, update and DO call.
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            int compId = _userService.GetUserCompanyId();

            // This logger is passed into the service calls. The Serilog context below is used for
            // this controller's own request and response logging.
            LogHelper logger = new()
            {
                Controller = "SalesOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateOrder"
            };

            // The body and all headers go into the log context. Each header value first goes
            // through MaskHeader, so credential-like headers are written as "***".
            var serilog = SerilogHelper.CreateLogContext("Incoming", username, username, new
            {
                RemoteIp = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpMethod = HttpContext.Request.Method,
                HttpPath = HttpContext.Request.Path,
                QueryString = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeader(h.Key, h.Value.ToString())),
                body = request
            });

            // Holds one result object per handled entry. The catch block also appends to it, so a
            // 500 response lists the entries that succeeded before the failure, plus the failing
            // one.
            var responseData = new List<object>();
            // Reassigned to the current entry in both loops, so the catch block can report the
            // RefNo/RouteId of the entry that was being handled when the exception was thrown.
            var model = new ApsCreateSalesOrderJson();

            try
            {
                serilog.Information($"[Incoming] POST Sales Order Creation Request From APS LMS");

                // Holds the picking found for each request index, including null for new orders.
                // The second pass reads pickingDict[index] without checking, which works because
                // the Add below runs before any continue.
                var pickingDict = new Dictionary<int, a_picking>();

                // Validations
                for (var index = 0; index < request.Count; index++)
                {
                    model = request[index];

                    // A fresh connection for each entry, used only for the warehouse lookup.
                    // Dapper opens the connection for the query if it is closed.
                    using var connection = new CyrivelDataEntities().Database.Connection;
                    {
                        // Check existing order
                        var existPicking = await _salesOrderService.GetPickingByRefNoAndRoutIdAsync(model.RefNo, model.RouteId, false);
                        pickingDict.Add(index, existPicking);
                        // An existing picking can only be updated while it is still open. The
                        // checks run in a fixed order (cancelled, closed, rejected PO, issued, DO
                        // created), and only the first one that matches adds an error.
                        if (existPicking is not null)
                        {
                            if (existPicking.IsCancelled) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.RefNo)}", "Sales Order has been cancelled.");
                            else if (existPicking.IsClosed) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.RefNo)}", "Sales Order has been closed.");
                            else if (existPicking.a_order.IsRejected) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.RefNo)}", "Sales Order's PO is invalid.");
                            else if (existPicking.IsIssued || existPicking.a_picking_detail.Any(x => x.IsActive && x.IssuedQty > 0)) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.RefNo)}", "DO has been issued for this Sales Order.");
                            else if (existPicking.IsIssuedDO || existPicking.a_picking_detail.Any(x => x.IsActive && x.IssuedDOQty > 0)) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.RefNo)}", "DO has been created for this Sales Order.");
                        }

                        // Check valid DocType
                        if (model.DocType != "NORMAL" && model.DocType != "ECOMM" && model.DocType != "VANSALES") ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.DocType)}", "Invalid DocType. Allowed values are: NORMAL, ECOMM, VANSALES.");

                        // DocDate is required and must parse with the invariant culture; a null or
                        // empty value fails TryParse and adds an error. ExpDeliveryDate below may
                        // be blank but must parse when given.
                        if (!DateTime.TryParse(model.DocDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.DocDate)}", "Invalid DocDate. Please provide valid date format.");
                        if (!string.IsNullOrEmpty(model.ExpDeliveryDate) && !DateTime.TryParse(model.ExpDeliveryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out _)) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.ExpDeliveryDate)}", "Invalid ExpDeliveryDate. Please provide valid date format.");
                        // A blank WarehouseCode is not checked. A given code must match a row in
                        // a_warehouse by Code.
                        if (!string.IsNullOrEmpty(model.WarehouseCode))
                        {
                            var existWarehouse = await connection.QueryFirstOrDefaultAsync<a_warehouse>
                            (
                                "SELECT * FROM a_warehouse WHERE Code = @Code;",
                                new
                                {
                                    Code = model.WarehouseCode
                                }
                            );

                            if (existWarehouse is null) ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.WarehouseCode)}", "Invalid WarehouseCode. Please provide valid WarehouseCode or leave blank for default.");
                        }

                        // With no detail lines there is nothing to check per item, so the item
                        // checks for this entry are skipped after the error is recorded.
                        if (model.Details.Count == 0)
                        {
                            ModelState.AddModelError($"[{index}].{nameof(ApsCreateSalesOrderJson.Details)}", "Details field is empty.");
                            continue;
                        }

                        // Loads all item masters for this entry's distinct item codes in one
                        // query, with their UOMs attached, so each detail line is checked against
                        // memory.
                        List<a_item_master> orderItemMasterList = await GetItemMasterByCodes(model.Details.Select(s => s.ItemCode).Distinct());

                        for (var index1 = 0; index1 < model.Details.Count; index1++)
                        {
                            var detail = model.Details[index1];
                            // Check item master
                            var existItemMaster = orderItemMasterList.Find(s => s.Code == detail.ItemCode);
                            if (existItemMaster is null)
                            {
                                ModelState.AddModelError($"[{index}].Details[{index1}].{nameof(ApsCreateSalesOrderDetailJson.ItemCode)}", "Invalid ItemCode.");
                                continue;
                            }

                            // Check item UOM
                            var existItemUom = existItemMaster.a_item_uom.FirstOrDefault(s => s.Code == detail.UOM);
                            if (existItemUom is null)
                            {
                                ModelState.AddModelError($"[{index}].Details[{index1}].{nameof(ApsCreateSalesOrderDetailJson.UOM)}", "Invalid UOM.");
                                continue;
                            }

                            // Only applies to updates. The new quantity must not drop below what
                            // has already been picked for the same item and UOM. Example: picked
                            // 5, requested 3 gives an error, requested 5 passes. When nothing is
                            // picked yet (PickedQty 0) there is no lower bound.
                            if (existPicking is not null)
                            {
                                //Check qty exceed picking
                                var existPickingDetail = existPicking.a_picking_detail.FirstOrDefault(s => s.IsActive && s.a_order_detail.ItemMasterId == existItemMaster.ItemMasterId && s.a_order_detail.ItemUomId == existItemUom.ItemUomId);
                                if (existPickingDetail is not null)
                                {
                                    if (existPickingDetail.PickedQty > 0 && detail.Qty < existPickingDetail.PickedQty)
                                    {
                                        ModelState.AddModelError($"[{index}].Details[{index1}].{nameof(ApsCreateSalesOrderDetailJson.Qty)}", $"Qty cannot be less than picked Qty. Current picked qty is {existPickingDetail.PickedQty}");
                                        continue;
                                    }
                                }
                            }
                        }
                    }
                }

                // Every entry is validated before anything is written, so one bad entry rejects
                // the whole batch. Error keys look like "[0].Details[1].UOM".
                if (!ModelState.IsValid)
                {
                    var validationProblemDetails = new ValidationProblemDetails(ModelState);
                    var response = new BadRequestResponse("", "One or more validation errors occurred.", validationProblemDetails.Errors);
                    serilog.ForContext("Response", response, true).Error($"[Incoming] POST Sales Order Creation Response To APS LMS");
                    return BadRequest(response);
                }

                // Create/Update process
                for (var index = 0; index < request.Count; index++)
                {
                    // The second pass runs only after all entries passed validation.
                    model = request[index];

                    // Check existing order
                    var existPicking = pickingDict[index];

                    // Item masters are loaded again here because the first pass does not keep
                    // them.
                    List<a_item_master> orderItemMasterList = await GetItemMasterByCodes(model.Details.Select(s => s.ItemCode).Distinct());

                    // Create/Update Order
                    var identifier = model.RefNo + "/" + model.RouteId;
                    // No picking exists for this RefNo and RouteId. Before creating a new order,
                    // the code checks whether an already picked order for the same RefNo matches
                    // this request exactly. If it does, the request is treated as the signal to
                    // deliver that order.
                    if (existPicking is null)
                    {
                        (bool isReadyForNextDelivery, a_picking picking) = await IsReadyForNextDelivery(model, compId);
                        if (isReadyForNextDelivery)
                        {
                            // Create DO - first delivery
                            model.RouteId = picking.Remark;
                            var result = await _deliveryOrderService.CreateDeliveryOrderAsync(compId, userId, model, logger);
                            responseData.Add(new { identifier, Message = $"Delivery Order ({result.DeliveryRefNo}) created successfully for Sales Order ({model.RefNo})" });
                        }
                        else
                        {
                            // Create PO
                            var result = await _salesOrderService.CreateSalesOrderAsync(compId, userId, model, orderItemMasterList, logger);
                            responseData.Add(new { identifier, Message = $"Picking Order ({result.RefNo}) created successfully for Sales Order ({model.RefNo})" });
                        }
                    }
                    else
                    {
                        // The picking exists and passed the open-state and picked-quantity checks,
                        // so the order is updated in place.
                        var result = await _salesOrderService.UpdateSalesOrderAsync(compId, userId, model, orderItemMasterList, logger);
                        responseData.Add(new { identifier, Message = $"Picking Order ({result.RefNo}) updated successfully for Sales Order ({model.RefNo})" });
                    }
                }

                var okResponse = new OkResponse("", "All Sales Order created/updated successfully", responseData);
                serilog.ForContext("Response", okResponse, true).Information($"[Incoming] POST Sales Order Creation Response To APS LMS");
                return Ok(okResponse);
            }
            catch (Exception ex)
            {
                // The identifier comes from the entry that was current when the exception was
                // thrown. If RouteId was already replaced at the DO step, it shows the
                // replacement.
                responseData.Add(new
                {
                    identifier = (model is not null ? model.RefNo + "/" + model.RouteId : ""),
                    Message = ex.Message
                });
                var response = new InternalServerErrorResponse("", "Sales Order Creation hit an exception error! Please contact the administrator.", responseData);
                serilog.ForContext("Response", response, true).Error(ex, $"[Incoming] POST Sales Order Creation hit an exception error");
                return StatusCode(500, response);
            }
        }

        /// <summary>
        /// Matches case-insensitive substrings of the header name. For example, Authorization,
        /// X-Api-Key, Set-Cookie and X-Refresh-Token all become "***"; any other header is returned
        /// unchanged.
        /// </summary>
        private static string MaskHeader(string key, string value)
        {
            if (key.Contains("Authorization", StringComparison.OrdinalIgnoreCase) || key.Contains("Key", StringComparison.OrdinalIgnoreCase) || key.Contains("Token", StringComparison.OrdinalIgnoreCase) || key.Contains("Cookie", StringComparison.OrdinalIgnoreCase))
                return "***";
            return value;
        }

        /// <summary>
        /// Runs two SELECTs in one round trip: the item masters whose Code is in the list, then
        /// their UOM rows. Each UOM is added to its item's a_item_uom collection by ItemMasterId,
        /// and only items that were found are returned.
        /// </summary>
        private async Task<List<a_item_master>> GetItemMasterByCodes(IEnumerable<string> codes)
        {
            using var connection = new CyrivelDataEntities().Database.Connection;
            {
                var multi = await connection.QueryMultipleAsync
                (
                    "SELECT * FROM a_item_master WHERE Code IN @Codes;" +
                    "SELECT iu.* FROM a_item_uom iu INNER JOIN a_item_master im ON im.ItemMasterId = iu.ItemMasterId WHERE im.Code IN @Codes;",
                    new
                    {
                        Codes = codes
                    }
                );

                // Results must be read in the same order as the SELECTs: item masters first, then
                // UOMs.
                List<a_item_master> itemMasterList = (await multi.ReadAsync<a_item_master>()).AsList();
                List<a_item_uom> itemUomList = (await multi.ReadAsync<a_item_uom>()).AsList();

                // Keyed by ItemMasterId so each UOM row finds its parent item without a nested
                // search.
                var itemMasterDict = itemMasterList.ToDictionary(item => item.ItemMasterId);

                foreach (var uom in itemUomList)
                {
                    if (itemMasterDict.TryGetValue(uom.ItemMasterId, out var itemMaster))
                    {
                        itemMaster.a_item_uom.Add(uom);
                    }
                }

                return itemMasterList;
            }
        }

        /// <summary>
        /// Returns true together with the picking when an existing picked but not yet issued
        /// picking under the same order RefNo matches the request exactly. It must have the same
        /// RefNo, PORefNo and customer, the same number of active lines, and each active line's
        /// item code must appear in the request with an equal Qty. Example: active lines A×10 and
        /// B×4 match a request for A×10 and B×4, but not one for A×10 and B×5. Lines are matched by
        /// item code only.
        /// </summary>
        private async Task<(bool IsReady, a_picking Picking)> IsReadyForNextDelivery(ApsCreateSalesOrderJson model, int compId)
        {
            using var connection = new CyrivelDataEntities().Database.Connection;
            {
                // The customer is looked up by code within the caller's company. If there is no
                // such customer, nothing can match, and the caller goes on to create a new order.
                var existCustomer = await connection.QueryFirstOrDefaultAsync<a_customer>
                (
                    "SELECT * FROM a_customer WHERE Code = @Code AND CompanyId = @CompanyId;",
                    new
                    {
                        Code = model.CustomerCode,
                        CompanyId = compId
                    }
                );

                if (existCustomer is null)
                {
                    return (false, null);
                }

                // Searches by order RefNo alone, not RouteId, so pickings under other routes of
                // the same order are candidates.
                var pickings = await _salesOrderService.GetPickingByOrderRefNoAsync(model.RefNo, false);
                if (!pickings.Any())
                {
                    return (false, null);
                }

                // Only pickings that are picked, have no DO, are not issued and whose order is not
                // rejected can receive the first delivery. The first one that matches is returned.
                foreach (var picking in pickings.Where(s => s.IsPicked && !s.IsIssuedDO && !s.IsIssued && !s.a_order.IsRejected))
                {
                    // Requiring equal line counts means that every active picking line found in
                    // the request implies the request has no extra items, as long as its item
                    // codes are distinct.
                    if ((picking.a_order.RefNo == model.RefNo) && (picking.a_order.PORefNo == model.PORefNo) && (picking.a_order.CustomerId == existCustomer.CustomerId) && picking.a_picking_detail.Count(s => s.IsActive) == model.Details.Count)
                    {
                        var match = true;

                        foreach (var detail in picking.a_picking_detail.Where(s => s.IsActive))
                        {
                            var itemCode = detail.a_order_detail.a_item_master.Code;
                            var aps = model.Details.Find(s => s.ItemCode == itemCode);
                            if (aps is null || aps.Qty != detail.Qty)
                            {
                                match = false;
                                break;
                            }
                        }

                        if (match)
                            return (true, picking);
                    }
                }

                return (false, null);
            }
        }

        /// <summary>
        /// Returns 404 when no picking exists for the RefNo and RouteId, and 400 when its state
        /// forbids cancelling. Otherwise it calls the cancel service and returns 200.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpPost("Cancel")]
        public async Task<IActionResult> CancelOrder([FromBody] ApsCancelSalesOrderJson request)
        {
            int userId = _userService.GetUserId();
            string username = _userService.GetUsername();
            int compId = _userService.GetUserCompanyId();

            LogHelper logger = new()
            {
                Controller = "SalesOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CancelOrder"
            };

            // Copied into locals so they can be passed as the structured RefNo1 and RefNo2 log
            // parameters.
            string refNo = request.RefNo;
            string routeId = request.RouteId;

            var serilog = SerilogHelper.CreateLogContext("Incoming", username, username, new
            {
                RemoteIp = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpMethod = HttpContext.Request.Method,
                HttpPath = HttpContext.Request.Path,
                QueryString = HttpContext.Request.QueryString,
                Headers = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => MaskHeader(h.Key, h.Value.ToString())),
                body = request
            });

            try
            {
                serilog.Information("[Incoming] POST Sales Order Cancallation Request From APS LMS, RefNo: {RefNo1}, RouteId: {RefNo2}", refNo, routeId);

                using var connection = new CyrivelDataEntities().Database.Connection;
                {
                    // Check existing order
                    var existPicking = await _salesOrderService.GetPickingByRefNoAndRoutIdAsync(request.RefNo, request.RouteId, false);
                    if (existPicking is null)
                    {
                        var response = new NotFoundResponse(request.RefNo, "Sales Order not found.");
                        serilog.ForContext("Response", response, true).Error("[Incoming] POST Sales Order Cancallation Response To APS LMS, RefNo: {RefNo1}, RouteId: {RefNo2}", refNo, routeId);
                        return NotFound(response);
                    }
                    else
                    {
                        // An empty message means no blocking state was found and cancellation goes
                        // ahead. The checks run in a fixed order, and only the first match sets
                        // the message.
                        string message = string.Empty;

                        if (existPicking.IsCancelled) message = "Sales Order has been cancelled. User is not allowed to cancel the order.";
                        else if (existPicking.IsClosed) message = "Sales Order has been closed. User is not allowed to cancel the order.";
                        else if (existPicking.IsIssued || existPicking.a_picking_detail.Any(x => x.IsActive && x.IssuedQty > 0)) message = "DO has been issued for this Sales Order. User is not allowed to cancel the order.";
                        else if (existPicking.IsIssuedDO || existPicking.a_picking_detail.Any(x => x.IsActive && x.IssuedDOQty > 0)) message = "DO has been created for this Sales Order. User is not allowed to cancel the order.";

                        if (!string.IsNullOrEmpty(message))
                        {
                            var response = new BadRequestResponse(request.RefNo, message, null);
                            serilog.ForContext("Response", response, true).Error("[Incoming] POST Sales Order Cancellation Response To APS LMS, RefNo: {RefNo1}, RouteId: {RefNo2}", refNo, routeId);
                            return BadRequest(response);
                        }
                    }

                    // Only reached when the picking exists and no blocking message was set; both
                    // other paths return early.
                    var result = await _salesOrderService.CancelSalesOrderAsync(compId, userId, request, logger);
                    var okResponse = new OkResponse(request.RefNo + "/" + request.RouteId, $"Picking Order ({result.RefNo}) cancelled successfully for Sales Order({request.RefNo})", null);
                    serilog.ForContext("Response", okResponse, true).Information("[Incoming] POST Sales Order Cancellation Response To APS LMS, RefNo: {RefNo1}, RouteId: {RefNo2}", refNo, routeId);
                    return Ok(okResponse);
                }
            }
            catch (Exception ex)
            {
                // Returns the RefNo/RouteId the caller sent, with a generic message. The exception
                // itself goes only to the log.
                var response = new InternalServerErrorResponse(request.RefNo + "/" + request.RouteId, "Sales Order Cancellation hit an exception error! Please contact the administrator.", null);
                serilog.ForContext("Response", response, true).Error(ex, "[Incoming] POST Sales Order Cancellation hit an exception error, RefNo: {RefNo1}, RouteId: {RefNo2}", refNo, routeId);
                return StatusCode(500, response);
            }
        }

        /// <summary>
        /// Looks up a single picking by its id through PickingService, called statically. Returns
        /// 404 when none is found.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpGet("GetById/{id}")]
        public async Task<IActionResult> GetOrderById(long id)
        {
            var sales = await PickingService.GetPickingByPickingIdAsync(id, false);
            if (sales is null)
            {
                return NotFound();
            }
            return Ok(sales);
        }

        /// <summary>
        /// Returns every picking under this order RefNo, which can be more than one when the order
        /// spans routes. Returns 404 only when the list is empty.
        /// </summary>
        [ApiKeyAuthorize]
        [HttpGet("GetByRefNo/{refNo}")]
        public async Task<IActionResult> GetOrderByRefNo(string refNo)
        {
            var sales = await _salesOrderService.GetPickingByOrderRefNoAsync(refNo, false);
            if (!sales.Any())
            {
                return NotFound();
            }
            return Ok(sales);
        }
    }
}
