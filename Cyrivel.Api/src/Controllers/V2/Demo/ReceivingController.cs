/*
 * Handles demo factory receiving updates, both for a factory and for its outlets. Each update sits
 * behind an ACL check on the caller's username, company, action, controller and remote IP. When
 * access is granted, the request goes to the Receiving logic with the caller's user id, and failed
 * calls are retried up to three attempts in total with a randomized pause between them. Denied
 * callers get a failure JsonResponse rather than an error status. The two actions differ in the
 * logic method they call, the name they log under and whether the company id is passed.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.Dorvanix.V2;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Demo
{
    [Route("api/v2/demo/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        private readonly IUserService _userService;
        private ILocalDataService _localDataService;

        public ReceivingController(IUserService userService, ILocalDataService localDataService)
        {
            _userService = userService;
            _localDataService = localDataService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "Update factory receiving details")]
        [Route("UpdateFactoryReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateFactoryReceiving(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
            ActionType.CreateOrUpdate.ToString(), ControllerType.Receiving.ToString(),
            HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Counts the remaining attempts: failures at 3 and 2 decrement and retry, while a
                // failure at 1 is rethrown, so the call runs at most three times.
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Receiving.UpdateDorvanixFactoryReceiving(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId(), true).ConfigureAwait(false);
                        // Setting this to zero ends the loop after a successful call, so the
                        // response is not overwritten.
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        // Only non-final failures are logged and followed by a delay; the last
                        // failure propagates from this method without being logged here.
                        if (retryCount > 1)
                        {
                            retryCount--;

                            int exponentialBackoff = 500;
                            Random rand = new Random();

                            Logger.Log(_userService.GetUserCompanyId(), "UpdateFactoryReceiving", ex.Message + ": " + ex.StackTrace);

                            // Random.Next(1, 5) yields 1 to 4, so the pause is 500, 1000, 1500 or
                            // 2000 ms, with the same range on every retry.
                            await Task.Delay(rand.Next(1, 5) * exponentialBackoff);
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
                // Denied requests still return a normal JSON body with Success set to false
                // instead of throwing.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Update outlet's factory receiving details")]
        [Route("UpdateOutletFactoryReceiving")]
        [HttpPut]
        public async Task<JsonResult> UpdateOutletFactoryReceiving(JsonFactoryReceivingPosting requestBody)
        {
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
            ActionType.CreateOrUpdate.ToString(), ControllerType.Receiving.ToString(),
            HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Unlike UpdateFactoryReceiving, only the user id is passed here; the
                        // retry and logging loop otherwise behaves the same, with at most three
                        // attempts.
                        resp = await Receiving.UpdateDorvanixOutletFactoryReceiving(requestBody, _userService.GetUserId(), true).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;

                            int exponentialBackoff = 500;
                            Random rand = new Random();

                            Logger.Log(_userService.GetUserCompanyId(), "UpdateOutletFactoryReceiving", ex.Message + ": " + ex.StackTrace);

                            await Task.Delay(rand.Next(1, 5) * exponentialBackoff);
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
