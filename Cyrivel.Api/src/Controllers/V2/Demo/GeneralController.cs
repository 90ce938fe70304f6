/*
 * Exposes two demo endpoints under api/v2/demo/General. Each passes its input straight to the
 * General logic class and wraps the returned response object in a JsonResult. Serial existence
 * checks need no sign-in, while putaway updates by bin code require authorization. The controller
 * is excluded from the generated API description.
 */
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data;
using Cyrivel.Data.Model;
using JsonDataClass.HHT;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V2.Demo
{
    [Route("api/v2/demo/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class GeneralController : ControllerBase
    {
        private readonly IUserService _userService;

        public GeneralController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Open to anonymous callers, this passes the list of EPC strings unchanged to
        /// General.CheckSerialExist and serializes its response as it comes back.
        /// </summary>
        [AllowAnonymous]
        [Route("CheckSerialExist")]
        [HttpGet]
        public async Task<JsonResult> CheckSerialExist(List<string> EpcList)
        {
            JsonSerialResponse resp = new JsonSerialResponse();
            resp = await General.CheckSerialExist(EpcList).ConfigureAwait(false); ;

            return new JsonResult(resp);
        }

        [Authorize]
        [Route("UpdatePutawayByBinCode")]
        [HttpPut]
        public async Task<JsonResult> UpdatePutawayByBinCode(JsonPutawayPosting requestBody)
        {
            JsonResponse resp = new JsonResponse();
            resp = await General.UpdatePutawayByBinCode(requestBody).ConfigureAwait(false);

            return new JsonResult(resp);
        }
    }
}
