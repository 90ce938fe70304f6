/*
 * Exposes issuance endpoints that forward each request to the static Issuance logic and wrap its
 * result in a JsonResult. The three truck-loading actions first call AclHelper.hasApiAccess with
 * the caller's username, company id, the Query action, the Receiving controller name and the
 * remote IP. When access is refused, they send back a fresh response with Success false and a
 * fixed message, and the logic is not called. The delivery-order actions call the logic directly.
 * The injected user service supplies identity values both for the ACL check and for the update
 * calls.
 */
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    [Route("api/v2/aps/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class IssuanceController : ControllerBase
    {
        /// <summary>
        /// Read on every call for the caller's username, company id and user id; the controller
        /// stores nothing else from it.
        /// </summary>
        private readonly IUserService _userService;

        public IssuanceController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPendingDeliveryOrderTruck")]
        [HttpGet]
        public async Task<JsonResult> GetPendingDeliveryOrderTruck(int WarehouseId)
        {
            var resp = new JsonDataClass.HHT.JsonOrdersResponse();
            // The action and controller are passed as enum name strings. Only a true result
            // reaches the logic call; otherwise the preset failure response below is returned.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Query.ToString(), ControllerType.Receiving.ToString(), Request.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Issuance.GetPendingDeliveryOrderTruckAps(WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!"; 
            }
            
            return new JsonResult(resp);            
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("GetTruckLoadingDetails")]
        [HttpGet]
        public async Task<JsonResult> GetTruckLoadingDetails(int VehicleId, int WarehouseId)
        {
            var resp = new JsonDataClass.HHT.JsonSerialResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Query.ToString(), ControllerType.Receiving.ToString(), Request.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Issuance.GetTruckLoadingDetailsAps(VehicleId, WarehouseId).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!"; 
            }
            
            return new JsonResult(resp);            
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateTruckLoading")]
        [HttpPost]
        public async Task<JsonResult> UpdateTruckLoading(JsonDataClass.HHT.JsonTruckLoadingPosting requestBody)
        {
            var resp = new JsonDataClass.HHT.JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                ActionType.Query.ToString(), ControllerType.Receiving.ToString(), Request.HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // User id and company id come from the authenticated caller, not from the posted
                // body.
                resp = await Issuance.UpdateTruckLoadingAps(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId()).ConfigureAwait(false);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!"; 
            }
            
            return new JsonResult(resp);            
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("GetDeliveryOrders")]
        [HttpGet]
        public async Task<JsonResult> GetDeliveryOrders()
        {
            var resp = new JsonDataClass.V2.JsonOrderResponse();
            resp = await Issuance.GetAPSDeliveryOrders_V2().ConfigureAwait(false);
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("GetDeliveryOrderSerials")]
        [HttpGet]
        public async Task<JsonResult> GetDeliveryOrderSerials(object orderIds)
        {
            var resp = new JsonDataClass.V2.JsonSerialResponse();
            // The cast to dynamic makes the Deserialize overload be chosen at run time from the
            // bound value's actual type. For example, a JSON array text "[101,102]" yields a list
            // holding 101 and 102.
            var orderIdsList = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<long>>((dynamic)orderIds);
            // This call is not awaited and its result is held as dynamic, so the conversion to
            // JsonSerialResponse is checked only at run time. The async method therefore finishes
            // synchronously.
            dynamic response = Issuance.GetAPSDeliveryOrderSerials(orderIdsList);
            resp = response;
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateDeliveryOrders")]
        [HttpPost]
        public async Task<JsonResult> UpdateDeliveryOrders(JsonDataClass.V2.JsonSerialPosting request)
        {
            var resp = new JsonPostingResponse();
            // Passes user id, username, company id and remote IP, in that order, ahead of the
            // posted serials.
            resp = await Issuance.UpdateAPSDeliveryOrders(_userService.GetUserId(), _userService.GetUsername(), _userService.GetUserCompanyId(), Request.HttpContext.Connection.RemoteIpAddress.ToString(), request);
            return new JsonResult(resp);
        }
    }
}
