/*
 * Provides an anonymous GET that returns the user list from the core General logic, turning any
 * exception into a failed response whose message is also logged.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Http.Features;
using System.Net.Http;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using JsonDataClass.Obrinor;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Cyrivel.Api.Controllers.V2.Obrinor
{
    [Route("api/v2/obrinor/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AuthenticateController : ControllerBase
    {
        [AllowAnonymous]
        [Route("GetUserList")]
        [HttpGet]
        public async System.Threading.Tasks.Task<JsonResult> GetUserList()
        {
            JsonUserListResponse resp = new JsonUserListResponse();
            LogHelper Logger = new LogHelper();

            // Exceptions never reach the client as errors. The formatted exception text becomes
            // the response message and is logged with type 0 under the GetUserList tag.
            try
            {
                resp = await General.GetUserListObrinor().ConfigureAwait(false);
            }
            catch (System.Exception e)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(e);
                await Logger.LogAsync(0, "GetUserList", resp.Message);
            }

            return new JsonResult(resp);
        }
    }
}
