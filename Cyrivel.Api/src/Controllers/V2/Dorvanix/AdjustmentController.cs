/*
 * Exposes an authenticated PUT endpoint that posts a write-off adjustment through the core
 * adjustment logic, retrying when it throws. The caller's identity from the user service feeds
 * both the access check and the posting call. A failed access check returns a response with
 * Success false rather than an error.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.Dorvanix.V2;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Dorvanix
{
    [Route("api/v2/dorvanix/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AdjustmentController : ControllerBase
    {
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;

        public AdjustmentController(IUserService userService, ILocalDataService localDataService)
        {
            _userService = userService;
            _localDataService = localDataService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "Create Write Off Order")]
        [Route("UpdateWriteOff")]
        [HttpPut]
        public async Task<JsonResult> UpdateWriteOff(JsonSerialAdjustPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();

            // Access depends on the username, the company id, the Update action on the WriteOff
            // controller and the caller's IP. A denied check skips the retry loop entirely.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.WriteOff.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3; // Number of maximum retry count.
                // At most three attempts are made. Failures at retryCount 3 and 2 are logged,
                // count down and wait. A failure at 1 rethrows, so that last exception leaves the
                // action without being logged here.
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Cyrivel.Core.V2.Logics.Adjustment.UpdateDorvanixWriteOff(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0; // when successfully updated, retryCount = 0 will break the loop
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount = retryCount - 1;

                            var delayInMs = 500;
                            var random = new Random();
                            Logger.Log((int)LogMessageType.Error, "UpdateWriteOff", ex.Message + ": " + ex.StackTrace);

                            // random.Next(1, 5) yields 1 to 4, so the wait is 500, 1000, 1500 or
                            // 2000 ms, which spreads out repeated attempts.
                            await Task.Delay(random.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                }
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
