/*
 * Serves inventory data over HTTP: item, warehouse, zone and bin summaries, per-serial listings,
 * disposal and write-off order listings, and batch updates to serials and to those orders. Most
 * actions follow one path: build a LogHelper for the request, check AclHelper.hasApiAccess for the
 * caller's user, company and client IP, delegate to the static Inventory logic class, then log the
 * returned message. In the actions wrapped in try/catch, failures come back inside the response
 * body with Success false, so callers must read Success or each responseDetail entry rather than
 * rely on the HTTP status. The only shared state is the injected IUserService, which each action
 * queries again for the current user, company and user id.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using static JsonDataClass.DataClass;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// The [controller] token makes the base path api/v1/Integration/Inventory, and each action's
    /// Route adds its own segment. Because actions are reached by route, the several overloads
    /// named Read can coexist, each bound to a different path.
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag((int)Modules.INVENTORY)]
    public class InventoryController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's identity for every action: username for logging and ACL checks,
        /// company id for logs and ACL, the company object for the debug flag, and user id for
        /// updates.
        /// </summary>
        private readonly IUserService _userService;

        public InventoryController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// GetSummary is guarded by ApiKeyAuthorize and, unlike the other read actions here, makes
        /// no AclHelper.hasApiAccess call, so any caller that passes the attribute gets the
        /// listing. Query values bind by name, and limit and offset fall back to 0 when absent.
        /// </summary>
        [ApiKeyAuthorize]
        [Route("GetSummary")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, bool? isactive, int limit = 0, int offset = 0)
        {
            JsonInventorySummaryListing resp = new JsonInventorySummaryListing();
            // The logger holds the context fields (controller label, client IP, username, action)
            // once, so each later Log call only supplies company id, an operation label and the
            // message.
            LogHelper Logger = new LogHelper { Controller = "Inventory", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetSummary" };

            try
            {
                // The value is discarded, but reading the property still dereferences the company
                // returned by GetUserCompany; if that is null, the NullReferenceException is
                // raised inside the try and comes back as an error response.
                _ = _userService.GetUserCompany().EnableDebugMode;

                // Offset is passed ahead of limit in this call. The whole listing, including its
                // Success and Message, comes from Inventory.Read, and that message is what gets
                // logged.
                resp = await Inventory.Read(itemmastercode, itemuomcode, isactive, offset, limit);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            catch (Exception ex)
            {
                // The response object created before the try is reused here, so the caller still
                // receives a JsonInventorySummaryListing, now with Success false and the text
                // built by LogHelper.GetExceptionMessage.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Same summary listing as GetSummary, narrowed further by warehouse, zone and bin codes,
        /// and guarded by Authorize plus a per-company ACL check instead of an API key.
        /// </summary>
        [Authorize]
        [Route("GetBinSummary")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, string warehousecode, string zonecode, string bincode, bool? isactive, int limit = 0, int offset = 0)
        {
            JsonInventorySummaryListing resp = new JsonInventorySummaryListing();
            LogHelper Logger = new LogHelper { Controller = "Inventory", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetBinSummary" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                // Access is granted per user and company for the GET action on the INVENTORY
                // controller type, with the client IP also passed in. A refusal does not change
                // the HTTP status; it only sets Success false and the message below.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Offset again goes ahead of limit; the returned listing replaces the empty
                    // one built above.
                    resp = await Inventory.Read(itemmastercode, itemuomcode, warehousecode, zonecode, bincode, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // A denied call is logged like a normal read, so the log shows the refusal
                    // message against the caller's company.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Zone-level variant of the summary: the same ACL check and error handling as
        /// GetBinSummary, with no bin filter.
        /// </summary>
        [Authorize]
        [Route("GetZoneSummary")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, string warehousecode, string zonecode, bool? isactive, int limit = 0, int offset = 0)
        {
            JsonInventorySummaryListing resp = new JsonInventorySummaryListing();
            LogHelper Logger = new LogHelper { Controller = "Inventory", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetZoneSummary" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp = await Inventory.Read(itemmastercode, itemuomcode, warehousecode, zonecode, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Warehouse-level variant of the summary, filtering only by item, unit of measure,
        /// warehouse and active flag.
        /// </summary>
        [Authorize]
        [Route("GetWarehouseSummary")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonInventorySummaryListing> Read(string itemmastercode, string itemuomcode, string warehousecode, bool? isactive, int limit = 0, int offset = 0)
        {
            JsonInventorySummaryListing resp = new JsonInventorySummaryListing();
            LogHelper Logger = new LogHelper { Controller = "Inventory", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetWarehouseSummary" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp = await Inventory.Read(itemmastercode, itemuomcode, warehousecode, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Lists individual inventory serials. Each nullable flag left out of the query string
        /// stays null, so callers filter only on the states they name, for example isqc=true alone.
        /// </summary>
        [Authorize]
        [Route("GetInventorySerials")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonInventorySerialListing> Read(string serial, string itemmastercode, string itemuomcode, string bincode, string zonecode, string warehousecode, bool? ispallet, bool? isreceived, bool? isqc, bool? isreserved, bool? ispicked, bool? isissued, bool? istransfertransit, bool? ismissing, bool? isdisposaltransit, bool? isdisposed, bool? iswriteofftransit, bool? iswriteoff, bool? isloantransit, bool? isactive, int limit = 0, int offset = 0)
        {
            JsonInventorySerialListing resp = new JsonInventorySerialListing();
            LogHelper Logger = new LogHelper { Controller = "Inventory", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetInventorySerials" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Unlike the summary calls above, this call passes limit before offset,
                    // matching the order of the action's own parameters.
                    resp = await Inventory.Read(serial, itemmastercode, itemuomcode, bincode, zonecode, warehousecode, ispallet, isreceived, isqc, isreserved, ispicked, isissued, istransfertransit, ismissing, isdisposaltransit, isdisposed, iswriteofftransit, iswriteoff, isloantransit, isactive, limit, offset);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Applies a batch of serial updates and reports one responseDetail entry per update, so a
        /// caller can see which items in the batch succeeded.
        /// </summary>
        [Authorize]
        [Route("UpdateInventorySerials")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPut]
        public async Task<JsonDetailedResponse> Update(JsonInventory updates)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Inventory", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateInventorySerials" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                // Writes need the Update action type on INVENTORY, not GET, so a user with read
                // access alone is refused.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Updates run one after another, each awaited before the next starts. An empty
                    // Updates list adds no entries, leaving responseDetail empty; a null body or
                    // list throws and is reported by the catch.
                    foreach (InventoryUpdateFormat update in updates.Updates)
                    {
                        // The current user's id is passed so the logic layer can record who made
                        // each change.
                        var res = await Inventory.Update(update, _userService.GetUserId());
                        // A new entry is created for every update because each one is stored in
                        // the list; reusing a single object would make all list entries share the
                        // last result.
                        item = new DetailedResponseFormat();
                        item.Success = res.Success;
                        item.Message = res.Message;
                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                    }
                }
                else
                {
                    // When access is denied, the batch yields a single entry with no per-item
                    // results, so the caller sees one failure, not one per update.
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception stops the loop and appends one error entry after those already
                // added. For a batch of three where the second throws, responseDetail holds the
                // first result and then the exception entry, and the third update is never
                // attempted.
                item = new DetailedResponseFormat();
                item.Success = false;
                item.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Read", item.Message);
            }

            return resp;
        }

        /// <summary>
        /// Lists disposal orders filtered by order number and state flags. includedetail defaults
        /// to true, and unlike the other reads, offset comes before limit in this action's own
        /// parameters.
        /// </summary>
        [Authorize]
        [Route("GetDisposalOrders")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonDisposalListing> Read(string orderno, bool? isactive, bool? isapproved, bool? isdisposed, bool? iscancelled, bool? isposted, bool includedetail = true, int offset = 0, int limit = 0)
        {
            JsonDisposalListing resp = new JsonDisposalListing();
            LogHelper Logger = new LogHelper { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetOrders" };

            try
            {
                // Only when the company has debug mode on, the incoming filters are logged before
                // the ACL check. A null isactive concatenates as an empty string, so orderno D1
                // with offset 0 and limit 10 logs "Incoming API [Disposal Order: D1 isactive:
                // offset: 0 limit: 10]".
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Disposal Order: " + orderno + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");

                // Disposal listings use the same GET on INVENTORY permission as the other
                // inventory reads.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.GET.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp = await Inventory.ReadDisposal(orderno, isactive, isapproved, isdisposed, iscancelled, isposted, includedetail, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Write-off orders share the disposal response type and filter set, but reading them needs
        /// a different permission.
        /// </summary>
        [Authorize]
        [Route("GetWriteOffOrders")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpGet]
        public async Task<JsonDisposalListing> ReadWriteOff(string orderno, bool? isactive, bool? isapproved, bool? isdisposed, bool? iscancelled, bool? isposted, bool includedetail = true, int offset = 0, int limit = 0)
        {
            JsonDisposalListing resp = new JsonDisposalListing();
            LogHelper Logger = new LogHelper { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetOrders" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Disposal Order: " + orderno + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");

                // Access here is checked for the OVERRIDE action on WRITEOFFORDER, not GET on
                // INVENTORY, so inventory read rights alone do not allow this listing.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.OVERRIDE.ToString(), ControllerType.WRITEOFFORDER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp = await Inventory.ReadWriteOff(orderno, isactive, isapproved, isdisposed, iscancelled, isposted, includedetail, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return resp;
        }

        /// <summary>
        /// Returns every write-off order wrapped in a JsonResult. This action has no ACL check, no
        /// logging and no try/catch, so exceptions from Inventory.GetAllWriteOffOrder propagate out
        /// of the action.
        /// </summary>
        [Authorize]
        [Route("GetAllWriteOffOrder")]
        [HttpGet]
        public async Task<JsonResult> GetAllWriteOffOrder()
        {
            // The empty instance is replaced by the awaited result straight away; only the type
            // declaration matters here.
            JsonDisposalListing result = new JsonDisposalListing();
            result = await Inventory.GetAllWriteOffOrder();
            return new JsonResult(result);
        }

        /// <summary>
        /// Takes a JSON array of order ids in the body, for example [12, 15], and processes the
        /// whole list in one logic call.
        /// </summary>
        [Authorize]
        [Route("UpdateWriteOffOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateWriteOffOrder([FromBody] List<long> OrderIdList)
        {
            JsonDefaultResponse result = new JsonDefaultResponse();
            // This uses the same OVERRIDE on WRITEOFFORDER permission as the write-off listing. A
            // refusal returns at once with Success false, before any order is touched.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.OVERRIDE.ToString(), ControllerType.WRITEOFFORDER.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                result.Success = false;
                result.Message = "Unauthenticated access!";
                return new JsonResult(result);
            }
            // One JsonDefaultResponse covers the whole list, with no per-id breakdown. Exceptions
            // are not caught in this action and leave it unhandled here.
            result = await Inventory.UpdateWriteOffOrder(OrderIdList, _userService.GetUserId()).ConfigureAwait(false);
            return new JsonResult(result);
        }

        /// <summary>
        /// Returns every disposal order wrapped in a JsonResult, with no ACL check, logging or
        /// exception handling in the action itself.
        /// </summary>
        [Authorize]
        [Route("GetAllDisposalOrder")]
        [HttpGet]
        public async Task<JsonResult> GetAllDisposalOrder()
        {
            JsonDisposalListing result = new JsonDisposalListing();
            result = await Inventory.GetAllDisposalOrder();
            return new JsonResult(result);
        }

        /// <summary>
        /// Same body shape as UpdateWriteOffOrder, a JSON array of order ids, but guarded by Update
        /// on INVENTORY rather than the write-off permission.
        /// </summary>
        [Authorize]
        [Route("UpdateDisposalOrder")]
        [HttpPost]
        public async Task<JsonResult> UpdateDisposalOrder([FromBody] List<long> OrderIdList)
        {
            JsonDefaultResponse result = new JsonDefaultResponse();
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                result.Success = false;
                result.Message = "Unauthenticated access!";
                return new JsonResult(result);
            }
            // The list and the current user id go to the logic layer together, and its single
            // result is returned unchanged as JSON.
            result = await Inventory.UpdateDisposalOrder(OrderIdList, _userService.GetUserId()).ConfigureAwait(false);
            return new JsonResult(result);
        }

        /// <summary>
        /// Updates disposal orders one by one from a JsonDisposalUpdate body and reports a result
        /// per order, tagged with its order number.
        /// </summary>
        [Authorize]
        [Route("UpdateDisposalOrderWELVELIA")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPut]
        public async Task<JsonDetailedResponse> UpdateDisposalOrderWELVELIA(JsonDisposalUpdate orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateOrder" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Orders are processed in the order received; an exception on one stops the
                    // loop, keeps the entries already added and appends one error entry.
                    foreach (DisposalUpdateOrderFormat order in orders.Orders)
                    {
                        var res = await Inventory.UpdateDisposalWELVELIA(order, _userService.GetUserId());
                        item = new DetailedResponseFormat();
                        // Setting Identifier to the order number lets the caller match each result
                        // to its order, since entries are otherwise positional.
                        item.Identifier = order.OrderNo;
                        item.Success = res.Success;
                        item.Message = res.Message;
                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                    }
                }
                else
                {
                    // A denied call produces a single entry with no Identifier, because no order
                    // was examined.
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                item.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Read", item.Message);
            }

            return resp;
        }

        /// <summary>
        /// Write-off counterpart of UpdateDisposalOrderWELVELIA, taking the same body type and
        /// returning the same per-order detail.
        /// </summary>
        [Authorize]
        [Route("UpdateWriteOffOrderWELVELIA")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPut]
        public async Task<JsonDetailedResponse> UpdateWriteOffOrderWELVELIA(JsonDisposalUpdate orders)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "UpdateOrder" };

            try
            {
                _ = _userService.GetUserCompany().EnableDebugMode;

                // Unlike UpdateWriteOffOrder, this per-order write-off update is checked against
                // Update on INVENTORY, not OVERRIDE on WRITEOFFORDER.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.INVENTORY.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    foreach (DisposalUpdateOrderFormat order in orders.Orders)
                    {
                        // Each order is handed to the write-off logic with the current user id,
                        // and its Success and Message are copied into the entry tagged with
                        // OrderNo.
                        var res = await Inventory.UpdateWriteOffWELVELIA(order, _userService.GetUserId());
                        item = new DetailedResponseFormat();
                        item.Identifier = order.OrderNo;
                        item.Success = res.Success;
                        item.Message = res.Message;
                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", res.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                }
            }
            catch (Exception ex)
            {
                // As in the other batch actions, the exception text becomes the last entry, after
                // any per-order results already collected.
                item = new DetailedResponseFormat();
                item.Success = false;
                item.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Read", item.Message);
            }

            return resp;
        }
    }
}
