/*
 * Suggests a putaway bin for an item serial in a warehouse, optionally as a pallet. The Receiving
 * logic is called only after an access check for the ReceiveAdd action on the Receiving
 * controller, using the caller's username, company and remote IP.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.HHT
{
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PutawayController : ControllerBase
    {
        private readonly IUserService _userService;

        public PutawayController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPutawayBinSuggestion")]
        [HttpGet]
        public async Task<JsonResult> GetPutawayBinSuggestion(int ItemSerialId, int WarehouseId, bool IsPallet)
        {
            JsonBinResponse resp = new JsonBinResponse();

            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.ReceiveAdd.ToString(), JsonDataClass.ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The response comes entirely from the Receiving logic. There is no try/catch, so
                // its exceptions reach the framework instead of becoming a failed JSON body.
                resp = await Receiving.GetPutawayBinSuggestion(ItemSerialId, WarehouseId, IsPallet);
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
