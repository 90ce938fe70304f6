/*
 * Serves HTTP endpoints that list, read, create and extend disposal orders, and that list disposal
 * reasons. Every action follows the same path. It builds a response object and a LogHelper, then
 * asks AclHelper.hasApiAccess about the caller. Only if access is granted does it open a
 * CyrivelDataEntities context and query. Failures come back in the JSON body, with Success false
 * and a Message, not as HTTP error statuses, and error logging runs only when the caller's company
 * has EnableDebugMode set. The create path puts item serials into disposal transit and records an
 * inventory transaction for each one, while the update path adds images and transit flags to
 * serials already on an existing order.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Cyrivel.Sync;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Standard
{
    /// <summary>
    /// Attribute routing places each action at api/v2/Disposal/ followed by its Route value,
    /// because [controller] resolves to the class name without the Controller suffix. IgnoreApi
    /// keeps these actions out of generated API descriptions such as Swagger.
    /// </summary>
    [Route("api/v2/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class DisposalController : ControllerBase
    {
        /// <summary>
        /// Supplies the current caller's username, user id, company id and company settings.
        /// Actions call it again at each use instead of keeping the values in locals.
        /// </summary>
        private readonly IUserService _userService;
        /// <summary>
        /// The user service is the only dependency held by the controller; each action creates and
        /// disposes its own data context instead.
        /// </summary>
        public DisposalController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// API to retrieve disposal order list
        /// </summary>

        [Authorize]
        [Route("GetAllDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GeAllDisposalOrder()
        {
            // Each branch below only sets Success, Message and Orders on this object, so the
            // single return at the end serializes whatever state the branch left.
            var resp = new JsonItemOrdersResponse();
            // The helper carries the controller, action, client IP and username, so each Log call
            // below only needs a company id, a category and a message.
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GeAllDisposalOrder" };

            try
            {
                // Access is decided from the username, company id, the NormalAccess action type,
                // the Disposal controller type and the client IP, all passed as strings. A false
                // result skips the database entirely.
                if (AclHelper.hasApiAccess(
                    _userService.GetUsername(),
                    _userService.GetUserCompanyId(),
                    ActionType.NormalAccess.ToString(),
                    ControllerType.Disposal.ToString(),
                    HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A fresh context per request, disposed when the using block ends, so no
                    // tracked entities carry over between calls.
                    using (var db = new CyrivelDataEntities())
                    {
                        // Returns orders from every warehouse that are active, not cancelled,
                        // approved and not rejected. The list is materialized first, so the
                        // mapping below runs in memory.
                        var orders = await db.a_disposal.Where(x => x.IsActive && !x.IsCancelled && x.IsApproved && !x.IsRejected).ToListAsync();
                        if (orders != null)
                        {
                            List<JsonItemOrder> orderList = new List<JsonItemOrder>();

                            foreach (var order in orders)
                            {
                                // Each order is reduced to its RefNo, CreatedDate and Remark;
                                // serial lines are not included and are served by
                                // GetDisposalOrderSerials.
                                var response = new JsonItemOrder
                                {
                                    OrderNo = order.RefNo,
                                    CreatedDate = order.CreatedDate,
                                    Remark = order.Remark
                                };
                                orderList.Add(response);
                            }

                            resp.Orders = orderList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No disposal order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    // Unlike the denial branches of the other actions, this one writes no log
                    // entry.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                }
            }
            catch (Exception e)
            {
                // Any exception from the ACL check, the query or the mapping becomes a failed
                // response that carries the exception text, so the caller still receives a normal
                // JSON body.
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// API to retrieve disposal order list by location
        /// </summary>

        [Authorize]
        [Route("GetAllDisposalOrdersByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetAllDisposalOrdersByLoc(string warehouseCode)
        {
            var resp = new JsonItemOrdersResponse();
            // In this action every error path logs only when the company's EnableDebugMode is set,
            // and each such check calls GetUserCompany again.
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAllDisposalOrdersByLoc" };


            try
            {
                if (AclHelper.hasApiAccess(
                      _userService.GetUsername(),
                      _userService.GetUserCompanyId(),
                      ActionType.NormalAccess.ToString(),
                      ControllerType.Disposal.ToString(),
                      HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {

                        // The warehouse is resolved from the code before any order query. On a
                        // null result the method returns early with the code echoed in the
                        // message, and the using block still disposes the context on that return.
                        var wareHouse = StandardHelper.GetWarehouse(warehouseCode);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + warehouseCode + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                            return new JsonResult(resp);
                        }

                        // Unlike GeAllDisposalOrder, this filter requires IsApproved to be false.
                        // It therefore lists the warehouse's active, uncancelled and unrejected
                        // orders that are still awaiting approval, which is the state
                        // CreateDisposalOrder leaves new orders in.
                        var orders = await db.a_disposal.Where(x => x.WarehouseId == wareHouse.WarehouseId && x.IsActive && !x.IsCancelled && !x.IsApproved && !x.IsRejected).ToListAsync();
                        if (orders != null)
                        {
                            // The mapping matches GeAllDisposalOrder's, so both lists have the
                            // same item shape even though they select orders in different approval
                            // states.
                            List<JsonItemOrder> orderList = new List<JsonItemOrder>();

                            foreach (var order in orders)
                            {
                                var response = new JsonItemOrder
                                {
                                    OrderNo = order.RefNo,
                                    CreatedDate = order.CreatedDate,
                                    Remark = order.Remark
                                };
                                orderList.Add(response);
                            }

                            resp.Orders = orderList;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No disposal order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// API to retrieve disposal order
        /// </summary>
        /// <param name="orderNo"></param>

        [Authorize]
        [Route("GetDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrder(string orderNo)
        {
            var resp = new JsonItemOrdersResponse();
            // The action name on the logger identifies this endpoint in the log lines written by
            // the error branches below.
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetDisposalOrder" };


            try
            {
                if (AclHelper.hasApiAccess(
                      _userService.GetUsername(),
                      _userService.GetUserCompanyId(),
                      ActionType.NormalAccess.ToString(),
                      ControllerType.Disposal.ToString(),
                      HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {

                        // Lookup is by exact RefNo. The order must be active, uncancelled,
                        // approved and not rejected, so an order still awaiting approval is
                        // reported as No disposal order found. FirstOrDefaultAsync with no
                        // ordering takes whichever matching row the database returns first.
                        var order = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsCancelled && x.IsApproved && !x.IsRejected);
                        if (order != null)
                        {
                            JsonItemOrder json = new JsonItemOrder
                            {
                                OrderNo = order.RefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark
                            };
                            // A single match goes into Order, not into the Orders list that the
                            // listing actions fill.
                            resp.Order = json;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No disposal order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// API to retrieve disposal order by location
        /// </summary>
        /// <param name="warehouseCode"></param>
        /// <param name="orderNo"></param>
        [Authorize]
        [Route("GetDisposalOrderByLoc")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrderByLoc(string orderNo, string warehouseCode)
        {
            var resp = new JsonItemOrdersResponse();
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetDisposalOrderByLoc" };


            try
            {
                if (AclHelper.hasApiAccess(
                      _userService.GetUsername(),
                      _userService.GetUserCompanyId(),
                      ActionType.NormalAccess.ToString(),
                      ControllerType.Disposal.ToString(),
                      HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {

                        // The warehouse must be resolved before the query, because its WarehouseId
                        // is part of the filter below.
                        var wareHouse = StandardHelper.GetWarehouse(warehouseCode);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + warehouseCode + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                            return new JsonResult(resp);
                        }

                        // Adds the warehouse id to the same approved-order filter that
                        // GetDisposalOrder uses. An order number that exists only in another
                        // warehouse therefore yields No disposal order found here.
                        var order = await db.a_disposal.FirstOrDefaultAsync(x => x.WarehouseId == wareHouse.WarehouseId && x.RefNo == orderNo && x.IsActive && !x.IsCancelled && x.IsApproved && !x.IsRejected);

                        if (order != null)
                        {
                            JsonItemOrder json = new JsonItemOrder
                            {
                                OrderNo = order.RefNo,
                                CreatedDate = order.CreatedDate,
                                Remark = order.Remark
                            };
                            resp.Order = json;
                            resp.Success = true;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No disposal order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// API to retrieve disposal order serial list
        /// </summary>
        [Authorize]
        [Route("GetDisposalOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetDisposalOrderSerials(string orderNo)
        {
            // JsonItemSerialResponse carries the serial list in SerialNos, unlike the order
            // responses above.
            var resp = new JsonItemSerialResponse();
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetDisposalOrderSerials" };


            try
            {
                if (AclHelper.hasApiAccess(
                      _userService.GetUsername(),
                      _userService.GetUserCompanyId(),
                      ActionType.NormalAccess.ToString(),
                      ControllerType.Disposal.ToString(),
                      HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // The order must be active, uncancelled, unrejected and not yet approved.
                        // Once an order is approved, this action reports it as not found, although
                        // GetDisposalOrder would return it.
                        var order = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == orderNo && x.IsActive && !x.IsCancelled && !x.IsApproved && !x.IsRejected);
                        if (order != null)
                        {
                            // Lines are read through the order's a_disposal_serial collection and
                            // filtered in memory to active ones, so lines deactivated on the order
                            // are left out.
                            var serials = order.a_disposal_serial.Where(x => x.IsActive).ToList();
                            if (serials != null)
                            {
                                List<JsonItemSerial> serialList = new List<JsonItemSerial>();

                                foreach (var serial in serials)
                                {
                                    // Each line is reported through its linked item serial.
                                    // Serial, encoded EPC and quantity come from a_item_serial,
                                    // and the item and unit codes come from its a_item_master and
                                    // a_item_uom. The DisposeQty stored on the line itself is not
                                    // returned.
                                    var Json = new JsonItemSerial
                                    {
                                        SerialNo = serial.a_item_serial.Serial,
                                        EpcNo = serial.a_item_serial.EncodedEPC,
                                        Qty = serial.a_item_serial.Qty,
                                        ItemMasterCode = serial.a_item_serial.a_item_master.Code,
                                        ItemUomCode = serial.a_item_serial.a_item_uom.Code
                                    };
                                    serialList.Add(Json);
                                }

                                resp.SerialNos = serialList;
                                resp.Success = true;
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No disposal order found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// API to retrieve reason list
        /// </summary>
        [Authorize]
        [Route("GetDisposalReasons")]
        [HttpGet]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> GetDisposalReasons()
        {
            var resp = new JsonReasonListResp();
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetDisposalReasons" };

            try
            {
                if (AclHelper.hasApiAccess(
                     _userService.GetUsername(),
                     _userService.GetUserCompanyId(),
                     ActionType.NormalAccess.ToString(),
                     ControllerType.Disposal.ToString(),
                     HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // Returns all active reasons, with no company or warehouse filter. The
                        // Code returned here is the value CreateDisposalOrder matches against the
                        // Reason field of its request.
                        var reasons = await db.a_dispose_reason.Where(x => x.IsActive).ToListAsync();
                        if (reasons != null)
                        {
                            List<JsonReason> reasonList = new List<JsonReason>();
                            foreach (var reason in reasons)
                            {
                                // The numeric DisposeReasonId is exposed alongside Code and
                                // Description, but the create action looks reasons up by Code
                                // only.
                                var response = new JsonReason
                                {
                                    ReasonId = reason.DisposeReasonId,
                                    Code = reason.Code,
                                    Description = reason.Description
                                };
                                reasonList.Add(response);
                            }

                            resp.Success = true;
                            resp.ReasonLists = reasonList;
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "Disposal reasons not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// API to create disposal order
        /// </summary>
        [Authorize]
        [Route("CreateDisposalOrder")]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> CreateDisposalOrder(JsonItemSerialList disposalList)
        {
            // This action sets only Success and Message. The generated order number appears in log
            // lines and in the notification email, not in the response.
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "CreateDisposalOrder" };
            try
            {
                if (AclHelper.hasApiAccess(
                     _userService.GetUsername(),
                     _userService.GetUserCompanyId(),
                     ActionType.NormalAccess.ToString(),
                     ControllerType.Disposal.ToString(),
                     HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        // A null ItemSerialList leads to the No items found branch. An empty list
                        // passes that check; both loops then do nothing, no a_disposal row is
                        // saved, and the method still sends notifications and reports success with
                        // an empty order number.
                        var serialList = disposalList.ItemSerialList;
                        // Every item serial row is loaded into memory once. Both matching loops
                        // below filter this list instead of querying per serial.
                        var serials = await db.a_item_serial.ToListAsync();
                        // Here GetWarehouse receives the request's Warehouse object, while the
                        // read actions pass a code string. The not-found message reads the Code
                        // property of that object.
                        var wareHouse = StandardHelper.GetWarehouse(disposalList.Warehouse);
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + disposalList.Warehouse.Code + " not found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                            return new JsonResult(resp);
                        }
                        // The company id comes from the warehouse's entity group, not from the
                        // caller. It drives the prefix lookup, the non-debug log lines and the
                        // notification lookup.
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;
                        // The current local time to the millisecond, in the 17-character
                        // yyyyMMddHHmmssfff form, is shared by every serial processed in this
                        // request. Every inventory transaction recorded below carries the same id.
                        var transactionId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                        if (serialList != null)
                        {
                            // The prefix is a system parameter of the warehouse's company. When it
                            // is null, the number falls back to DISP further down; an empty string
                            // would be used as given, leaving the number with no prefix.
                            String prefix = StandardHelper.GetSystemParameter<String>(compId, JsonDataClass.SystemParameter.DisposalPrefix);
                            // The order is only built here. It is added and saved when the first
                            // serial is processed, which is also when it gets its number.
                            a_disposal order = new a_disposal
                            {
                                WarehouseId = wareHouse.WarehouseId,
                                RefNo = "", // We don't know the disposal no yet - see explanation below
                                                // the original author had decided that disposal number needs to be YYYYMMXXXX
                                                // so if we were to populate it now, it would be the disposal number of current YYYYMM and incremented by 1
                                                // that has huge potential of causing "duplicate key" situation
                                                // that's why we update the disposal number when it is submitted
                                Remark = disposalList.Remark,
                                IsActive = true,
                                IsCancelled = false,
                                IsApproved = false,
                                IsRejected = false,
                                CreatedBy = _userService.GetUserId(),
                                CreatedDate = DateTime.Now,
                                UpdatedBy = _userService.GetUserId(),
                                UpdatedDate = DateTime.Now,
                            };
                            // The reason is matched by Code against the request's Reason string
                            // and must be active. One reason applies to every line in the request.
                            var reason = await db.a_dispose_reason.FirstOrDefaultAsync(x => x.Code == disposalList.Reason && x.IsActive);
                            if (reason != null)
                            {
                                // This first pass checks every requested serial before anything is
                                // written, so one unknown serial fails the whole request with no
                                // rows saved.
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    // A serial matches by serial number, or by encoded EPC when
                                    // the request supplies one. It must sit in a bin whose zone
                                    // belongs to this warehouse, and be active and received. It
                                    // must also not be picked, disposed, in transfer transit, in
                                    // disposal transit or missing.
                                    if (!serials.Any(x => x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId && (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) &&
                                        x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsTransferTransit && !x.IsDisposalTransit && !x.IsMissing))
                                    {
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                                        return new JsonResult(resp);
                                    }
                                }
                                // This second pass does the writes, using the same predicate as
                                // the check above. Each match is flagged as in disposal transit on
                                // the shared in-memory entity. A serial listed twice in the
                                // request is therefore not found on its second occurrence, and the
                                // method returns the not-found error after the earlier lines are
                                // already saved.
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    // LastOrDefault is used here while the check above uses Any.
                                    // When several rows match, such as one by serial number and
                                    // another by EPC, the last matching row in the loaded list is
                                    // the one disposed.
                                    var sn = serials.LastOrDefault(x =>
                                        x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId &&
                                        (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) &&
                                        x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsTransferTransit && !x.IsDisposalTransit && !x.IsMissing);
                                    if (sn != null)
                                    {
                                        // This debug line is logged under the warehouse's company
                                        // id, while the error lines are logged under the caller's
                                        // company id.
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(compId, "Disposal", "Serial Processing [Serial: " + sn.Serial + "]");
                                        // RefNo is empty only until the first serial is processed,
                                        // so numbering and inserting the order row happen at most
                                        // once per request.
                                        if (String.IsNullOrEmpty(order.RefNo))
                                        {
                                            // try decide the next disposal number based on current one available in disposal table. 
                                            // Please see explanation above.
                                            var datetime = DateTime.Now.ToString("yyyyMM");
                                            // The run number counts every disposal whose RefNo
                                            // contains the current yyyyMM text, under any prefix,
                                            // and adds one. For example, with 7 such rows,
                                            // lastRunNo becomes 8 and the number ends in
                                            // yyyyMM0008; with none it becomes 1 and ends in 0001.
                                            // PadLeft only pads, so a count of 9999 or more gives
                                            // five digits.
                                            var lastRunNo = db.a_disposal.Where(x => x.RefNo.Contains(datetime)).Count();
                                            if (lastRunNo == 0)
                                            {
                                                lastRunNo = 1;
                                            }
                                            else
                                            {
                                                lastRunNo++;
                                            }
                                            // A null prefix makes the number DISP followed by
                                            // yyyyMM and the four-digit run number.
                                            order.RefNo = prefix != null ?
                                                prefix + datetime + lastRunNo.ToString().PadLeft(4, '0') :
                                                "DISP" + datetime + lastRunNo.ToString().PadLeft(4, '0');

                                            // try to insert 
                                            db.a_disposal.Add(order);
                                            // The order is inserted before its first line, so
                                            // order.DisposalId, which is read right below, is
                                            // taken after the insert. This and every later
                                            // SaveChangesAsync commits on its own, so a failure on
                                            // a later serial leaves the order and the earlier
                                            // lines saved.
                                            await db.SaveChangesAsync();
                                        }

                                        // Each line links the order, the reason and the item
                                        // serial. It records the request's DisposeQty as given and
                                        // starts active and not completed.
                                        a_disposal_serial disposalSerial = new a_disposal_serial
                                        {
                                            DisposalId = order.DisposalId,
                                            DisposeReasonId = reason.DisposeReasonId,
                                            DisposeQty = serial.DisposeQty,
                                            ItemSerialId = sn.ItemSerialId,
                                            Remark = disposalList.Remark,
                                            IsActive = true,
                                            IsCompleted = false,
                                            CreatedBy = _userService.GetUserId(),
                                            CreatedDate = DateTime.Now,
                                        };
                                        db.a_disposal_serial.Add(disposalSerial);
                                        // Saved at once, so DisposalSerialId is available for the
                                        // image rows and the inventory transaction below.
                                        await db.SaveChangesAsync();

                                        // Each base64 string is decoded and stored as its own row.
                                        // Convert.FromBase64String throws FormatException on
                                        // malformed input, and the catch then turns it into a
                                        // failed response after the order and line have already
                                        // been saved.
                                        if (serial.Images != null && serial.Images.Count > 0)
                                        {
                                            foreach (String base64 in serial.Images)
                                            {
                                                a_disposal_serial_image img = new a_disposal_serial_image
                                                {
                                                    DisposalSerialId = disposalSerial.DisposalSerialId,
                                                    IsActive = true,
                                                    CreatedBy = _userService.GetUserId(),
                                                    CreatedDate = DateTime.Now,
                                                    Image = Convert.FromBase64String(base64)
                                                };
                                                db.a_disposal_serial_image.Add(img);
                                                await db.SaveChangesAsync();
                                            }
                                        }
                                        //Set serial to Disposal Transit
                                        sn.IsDisposalTransit = true;
                                        // Marking the entity Modified makes the flag change get
                                        // written. From then on the serial fails the
                                        // !IsDisposalTransit test used in both loops, so it cannot
                                        // be put on another order through this action.
                                        db.Entry(sn).State = EntityState.Modified;
                                        await db.SaveChangesAsync();

                                        // The transaction records the shared id, the Dispose
                                        // Transit label and type, and the serial's package count
                                        // if it is a pallet, otherwise 0. It also records the
                                        // serial's quantity, the warehouse, the user and the new
                                        // DisposalSerialId. Packages.Value throws
                                        // InvalidOperationException for a pallet whose Packages is
                                        // null.
                                        InventoryHelper.UpdateSerialTransaction(transactionId, "Dispose Transit", sn.ItemSerialId, sn.IsPallet ? sn.Packages.Value : 0, sn.Qty, wareHouse.WarehouseId, _userService.GetUserId(), String.Empty,
                                                                    TransactionType.DisposeTransit, disposalSerial.DisposalSerialId);
                                        // This per-serial log line and the order-created line
                                        // below are written whatever the debug setting is.
                                        Logger.Log(compId, "Disposal", "Serial Dispose [Serial: " + sn.Serial + "; Qty: " + sn.Qty.ToString() + "; SKU: " + sn.a_item_master.Code + "; UOM: " + sn.a_item_uom.Code + "; Disposal Order: " + order.RefNo + "]");
                                    }
                                    else
                                    {
                                        // Reached only when a serial that passed the first check
                                        // can no longer be found, as with a repeated serial. Lines
                                        // saved for earlier serials stay in place.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                                        return new JsonResult(resp);
                                    }
                                }
                            }
                            else
                            {
                                resp.Success = false;
                                resp.Message = "Reason: " + disposalList.Reason + " not found";
                                if (_userService.GetUserCompany().EnableDebugMode)
                                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                                return new JsonResult(resp);
                            }

                            // Notification depends on a Disposal entry in a_notification for the
                            // warehouse's company. Without one, no email is sent and the request
                            // still succeeds.
                            var need_to_email = db.a_notification.FirstOrDefault(s => s.Name == "Disposal" && s.CompanyId == compId);
                            if (need_to_email != null)
                            {
                                var email = new ModelEmailTask { Subject = "Disposal Created [Doc No:" + order.RefNo + "]" };
                                email.Operation = "Disposal";
                                // Recipients are users subscribed to that notification who also
                                // have a mapping to this order's warehouse through
                                // a_user_warehouse_map1. Subscribers without that mapping are
                                // skipped, and repeated addresses are not removed.
                                var a_user_infos = db.a_user_notification.Where(s => s.NotificationId == need_to_email.NotificationId).ToList();
                                foreach (var itm in a_user_infos)
                                {
                                    var a_user_info = itm.a_user.a_user_warehouse_map1.FirstOrDefault(s => s.WarehouseId == wareHouse.WarehouseId);
                                    if (a_user_info != null)
                                    {
                                        email.ReceiverList.Add(itm.a_user.Email);
                                    }
                                }
                                email.Body = "Hi All,<br /><br />Disposal [Doc No: " + order.RefNo + " ] has been created.<br /><br />Regards,<br />Cyrivel IMS";
                                // The email is awaited, so the response waits for it. Any
                                // exception it throws reaches the catch after every disposal row
                                // is already saved.
                                await EmailHelper.SendEmail(email, wareHouse.a_entity.a_entity_group.CompanyId);
                            }
                            Logger.Log(compId, "Disposal", "Disposal Order Created [Order No: " + order.RefNo + "]");

                            resp.Success = true;
                            resp.Message = "Disposal submitted successfully";
                        }
                        else
                        {
                            // Only a null ItemSerialList reaches this branch.
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
            }

            return new JsonResult(resp);
        }


        /// <summary>
        /// API to Update disposal order
        /// </summary>
        [Authorize]
        [Route("UpdateDisposalOrder")]
        [HttpPost]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> UpdateDisposalOrder(JsonItemSerialList disposalList)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper { Controller = "Disposal", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateDisposalOrder" };


            try
            {
                if (AclHelper.hasApiAccess(
                     _userService.GetUsername(),
                     _userService.GetUserCompanyId(),
                     ActionType.NormalAccess.ToString(),
                     ControllerType.Disposal.ToString(),
                     HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    using (var db = new CyrivelDataEntities())
                    {
                        var serialList = disposalList.ItemSerialList;
                        // As in the create path, all item serial rows are loaded once, and each
                        // requested serial is matched in memory.
                        var serials = await db.a_item_serial.ToListAsync();
                        var wareHouse = StandardHelper.GetWarehouse(disposalList.Warehouse);
                        // Unlike the create path, a missing warehouse here returns without writing
                        // a debug log.
                        if (wareHouse == null)
                        {
                            resp.Success = false;
                            resp.Message = "Warehouse: " + disposalList.Warehouse.Code + " not found";
                            return new JsonResult(resp);
                        }
                        var compId = wareHouse.a_entity.a_entity_group.CompanyId;

                        if (serialList != null)
                        {
                            // The order is found by RefNo among active, uncancelled orders, with
                            // no condition on approval, rejection or warehouse. When no order
                            // matches, no branch sets Success or Message, so the response goes
                            // back in its initial state.
                            var order = await db.a_disposal.FirstOrDefaultAsync(x => x.RefNo == disposalList.OrderNo && x.IsActive && !x.IsCancelled);
                            if (order != null)
                            {
                                foreach (JsonItemSerial serial in serialList)
                                {
                                    // Unlike the create path, this predicate has no
                                    // disposal-transit condition, so serials already in disposal
                                    // transit still match. FirstOrDefault picks the first matching
                                    // row in the loaded list.
                                    var sn = serials.FirstOrDefault(x =>
                                        x.a_bin.a_zone.WarehouseId == wareHouse.WarehouseId &&
                                        (x.Serial == serial.SerialNo || (serial.EpcNo != null && x.EncodedEPC == serial.EpcNo)) &&
                                        x.IsActive && x.IsReceived && !x.IsPicked && !x.IsDisposed && !x.IsTransferTransit && !x.IsMissing);
                                    if (sn != null)
                                    {
                                        // Only serials that already have an active line on this
                                        // order are updated. A serial that is found in the
                                        // warehouse but is not on the order is skipped without
                                        // error, so this action never adds lines.
                                        var disposalSerial = order.a_disposal_serial.FirstOrDefault(x => x.ItemSerialId == sn.ItemSerialId && x.IsActive);
                                        if (disposalSerial != null)
                                        {
                                            // New images are added next to any the line already
                                            // has; existing images are not replaced or removed.
                                            if (serial.Images != null && serial.Images.Count > 0)
                                            {
                                                foreach (String base64 in serial.Images)
                                                {
                                                    a_disposal_serial_image img = new a_disposal_serial_image
                                                    {
                                                        DisposalSerialId = disposalSerial.DisposalSerialId,
                                                        IsActive = true,
                                                        CreatedBy = _userService.GetUserId(),
                                                        CreatedDate = DateTime.Now,
                                                        Image = Convert.FromBase64String(base64)
                                                    };
                                                    db.a_disposal_serial_image.Add(img);
                                                    await db.SaveChangesAsync();
                                                }
                                            }
                                            //Set serial to Disposal Transit
                                            sn.IsDisposalTransit = true;
                                            // The flag is set and saved even when it is already
                                            // true. Unlike creation, no inventory transaction is
                                            // recorded here.
                                            db.Entry(sn).State = EntityState.Modified;
                                            await db.SaveChangesAsync();
                                            Logger.Log(compId, "Disposal", "Serial Dispose Transit [Serial: " + sn.Serial + "]");
                                        }
                                    }
                                    else
                                    {
                                        // An unknown serial stops the loop, but images and flags
                                        // already saved for earlier serials remain.
                                        resp.Success = false;
                                        resp.Message = "Serial: " + serial.SerialNo + " not found";
                                        if (_userService.GetUserCompany().EnableDebugMode)
                                            Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                                        return new JsonResult(resp);
                                    }
                                }
                                // Reached only after every listed serial was found in the
                                // warehouse. Serials skipped because they were not on the order
                                // still count toward success.
                                resp.Success = true;
                                resp.Message = "Disposal submitted successfully";
                            }
                        }
                        else
                        {
                            resp.Success = false;
                            resp.Message = "No items found";
                            if (_userService.GetUserCompany().EnableDebugMode)
                                Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                        }
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                    if (_userService.GetUserCompany().EnableDebugMode)
                        Logger.Log(_userService.GetUserCompanyId(), "Disposal", "Error: [" + resp.Message + "]");
                }
            }
            catch (Exception e)
            {
                // This catch writes no log entry, unlike the one in the create action.
                resp.Success = false;
                resp.Message = e.Message;
            }
            return new JsonResult(resp);
        }
    }
}
