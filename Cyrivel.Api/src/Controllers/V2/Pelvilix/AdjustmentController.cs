/*
 * Serves two authenticated endpoints under the v2 pelvilix route, both answering with a JSON body
 * whose Success and Message fields carry the outcome, including access refusals.
 * GetAdjustmentTypes checks view access on the warehouse area, reads the active adjustment types
 * and maps each to a JsonReason. CreateStockAdjustment checks adjustment access on the stock area
 * and hands the posted item list to the V2 adjustment logic, which builds the response. When the
 * caller's company has debug mode on, each method also writes log entries; the posting method logs
 * the request payload before and after processing without waiting for those writes.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using AclHelper = Cyrivel.Core.Helpers.AclHelper;
using DataLogHelper = Cyrivel.Core.V2.Helpers.LogHelper;
using Logic = Cyrivel.Core.V2.Logics;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    [Route("api/v2/pelvilix/[controller]")]
    [ApiController]
    public class AdjustmentController : ControllerBase
    {
        /// <summary>
        /// Supplies the caller's username, company id, company settings and user id; every access
        /// check and log entry in this controller is keyed on these values.
        /// </summary>
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;
        public AdjustmentController(IUserService userService)
        {
            _userService = userService;
            _localDataService = new LocalDataService();
        }

        [Authorize]
        [SwaggerOperation(
           Summary = "API to login and retrieve token")]
        [Route("GetAdjustmentTypes")]
        [HttpGet]
        public async Task<JsonResult> GetAdjustmentTypes()
        {
            JsonReasonListResp resp = new JsonReasonListResp();
            // Built before the access check so the failure branches below can log with the
            // caller's identity and IP already filled in.
            var Logger = new LogHelper
            {
                Controller = "Adjustment",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetAdjustmentTypes"
            };
            // Access is decided per call from username, company, action, area and client IP. A
            // refusal still produces an HTTP 200 JSON result, with Success false and the message
            // set below.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.View.ToString(), ControllerType.Warehouse.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                {
                    // Inactive types are filtered out in the query, so a table holding only
                    // inactive rows takes the "not found" branch.
                    List<a_adjustment_type> reasons = await db.a_adjustment_type.Where(x => x.IsActive).ToListAsync();
                    if (reasons != null && reasons.Count > 0)
                    {
                        List<JsonReason> ReasonLists = new List<JsonReason>();
                        foreach (a_adjustment_type reason in reasons)
                        {
                            // Copies the id, direction flag (AdjustIn), code and description of
                            // each type; no other columns reach the client.
                            JsonReason rlist = new JsonReason
                            {
                                ReasonId = reason.AdjustmentTypeId,
                                AdjustIn = reason.IsAdjustIn,
                                Code = reason.Code,
                                Description = reason.Description,
                            };

                            ReasonLists.Add(rlist);
                        }
                        resp.Success = true;
                        resp.ReasonLists = ReasonLists;
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "Adjustment type not found";
                        if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Adjustment", "Error: [" + resp.Message + "]"); }
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Adjustment", "Error: [" + resp.Message + "]"); }
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(
           Summary = "API to login and retrieve token")]
        [Route("CreateStockAdjustment")]
        [HttpPost]
        public async Task<JsonResult> CreateStockAdjustment(JsonItemSerialList adjustmentList)
        {
            JsonBatchResponse resp = new JsonBatchResponse();
            // LogHelper writes the failure-side messages, while LoggerV2 also carries the company
            // id and writes the payload snapshots through LogWithConnAsync.
            var Logger = new LogHelper
            {
                Controller = "Adjustment",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateStockAdjustment"
            };
            var LoggerV2 = new DataLogHelper
            {
                Controller = "Adjustment",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateStockAdjustment",
                CompId = _userService.GetUserCompanyId()
            };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                // Fire-and-forget: the request does not wait for this write, and an exception
                // thrown inside the task never reaches the caller.
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Adjustment.ToString(), new List<string> { "Pelvilix HHT Incoming Adjustment " + JsonConvert.SerializeObject(adjustmentList) });
                });
            }

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Stock.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // User id, company id, client IP and username are passed explicitly, so the logic
                // layer does not depend on the HTTP context; its result replaces the empty
                // response created above.
                resp = await Logic.Adjustment.CreateStockAdjustmentAsync(_userService.GetUserId(), _userService.GetUserCompanyId(),
                                                HttpContext.Connection.RemoteIpAddress.ToString(), _userService.GetUsername(), adjustmentList);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                // Also serializes the request list, not resp, and runs without being awaited, so
                // it may finish after the response has been sent.
                _ = Task.Run(async () =>
                {
                    await LoggerV2.LogWithConnAsync(TransactionType.Adjustment.ToString(), new List<string> { "Pelvilix HHT Outgoing Adjustment " + JsonConvert.SerializeObject(adjustmentList) });
                });
            }
            return new JsonResult(resp);
        }
    }
}
