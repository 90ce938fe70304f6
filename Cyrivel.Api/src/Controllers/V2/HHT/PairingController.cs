/*
 * Returns pairing item details for one order to handheld clients after an access check. The check
 * combines the caller's username and company, the Import action on the Pairing controller and the
 * remote IP address. Denials and exceptions are reported in the JSON body with Success false
 * rather than through the HTTP status.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.HHT
{
    [Route("api/v2/hht/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class PairingController : ControllerBase
    {
        private readonly IUserService _userService;

        public PairingController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [Route("GetPairingDetailsByOrder")]
        [SwaggerOperation(Summary = "Get pairing details based on order ID")]
        [HttpGet]
        public async Task<JsonResult> GetPairingDetailsByOrder(ulong OrderId)
        {
            JsonItemDetailsResponse resp = new JsonItemDetailsResponse();
            int userCompanyId = _userService.GetUserCompanyId();

            // Any exception from the access check or the pairing lookup is caught, and its message
            // is returned to the client. The company ID is read before this block, so an exception
            // there is not caught.
            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), userCompanyId, JsonDataClass.ActionType.Import.ToString(), JsonDataClass.ControllerType.Pairing.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    resp.Details =  await Pairing.GetPairingDetailsHHT(OrderId).ConfigureAwait(false);
                    resp.Success = true;
                }
                else
                {
                    // A denied request still returns a normal result carrying this message, and no
                    // status code is set here.
                    resp.Success = false;
                    resp.Message = "Not authenticated!";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;
            }

            return new JsonResult(resp);
        }
    }
}
