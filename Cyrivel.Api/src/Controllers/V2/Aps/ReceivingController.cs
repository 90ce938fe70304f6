/*
 * Handles receiving, palletizing and putaway endpoints, forwarding each one to the static
 * Receiving or General logic and returning the result as a JsonResult. The lookup actions call the
 * logic directly. Bin suggestion, pallet generation and the Update actions first call
 * AclHelper.hasApiAccess with the Receiving or Putaway controller name and the caller's IP, and a
 * refusal returns Success false with a fixed message. Every Update action runs its logic in a loop
 * that allows three attempts, waits a random 500 to 2000 ms after each of the first two exceptions
 * and rethrows the third. A response with Success false is never retried, though some actions log
 * its message.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ReceivingController : ControllerBase
    {
        /// <summary>
        /// Supplies username, company id, user id and the user's warehouse id for the ACL checks,
        /// the logic calls and the log entries.
        /// </summary>
        private readonly IUserService _userService;

        public ReceivingController(IUserService userService)
        {
            _userService = userService;
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckSerial")]
        [HttpGet]
        public async Task<JsonResult> CheckSerial(string SerialNum)
        {
            JsonSerialResponse resp = new();
            // The serial string goes to the logic as given, and the logic's response is returned
            // unchanged.
            resp = await Receiving.CheckSerialAps(SerialNum).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckPallet")]
        [HttpGet]
        public async Task<JsonResult> CheckPallet(string PalletSerial)
        {
            JsonSerialResponse resp = new();
            resp = await Receiving.CheckPalletAps(PalletSerial).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("QueryPalletContent")]
        [HttpGet]
        public async Task<JsonResult> QueryPalletContent(ulong PalletSerialId)
        {
            JsonSkuResponse resp = new();
            // Takes a numeric pallet id, unlike CheckPallet, which takes the serial string.
            resp = await Receiving.QueryPalletContentAps(PalletSerialId).ConfigureAwait(false);
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckStagingBin")]
        [HttpGet]
        public async Task<JsonResult> CheckStagingBin(string WarehouseCode, string Type)
        {
            JsonBinResponse resp = new();
            // Staging bins are looked up through General rather than Receiving, keyed by the
            // warehouse code and type strings.
            resp = await General.CheckStagingBin(WarehouseCode, Type);
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("GetPutawayBinSuggestion")]
        [HttpGet]
        public async Task<JsonResult> GetPutawayBinSuggestion(int ItemSerialId, int WarehouseId, bool IsPallet)
        {
            JsonBinResponse resp = new();
            // Access for this GET is checked under the Putaway controller with the PUT action.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp = await Receiving.GetPutawayBinSuggestionAps(ItemSerialId, WarehouseId, IsPallet);
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("CheckEpcReceivingStatus")]
        [HttpGet]
        public async Task<JsonResult> CheckEpcReceivingStatus(List<string> EpcList)
        {
            // Success is set to true whatever the logic returns, and the logic's result is carried
            // in Details.
            JsonSkuResponse resp = new()
            {
                Details = await Receiving.CheckEpcReceivingStatusAps(EpcList).ConfigureAwait(false),
                Success = true
            };
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateTagRegister")]
        [HttpPost]
        public async Task<JsonResult> UpdateTagRegister(JsonSerialGeneratePosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            // Tag registration is checked as a POST on the Receiving controller.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // A WarehouseId of 0 is replaced by the caller's own warehouse before any attempt,
                // so every retry posts the same warehouse. For example, 0 becomes the user's
                // warehouse, while 7 stays 7.
                requestBody.WarehouseId = requestBody.WarehouseId==0?_userService.GetUserWarehouseId():requestBody.WarehouseId;
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Company id precedes user id here, the opposite of the argument order
                        // used by GeneratePallet.
                        resp = await Receiving.UpdateTagRegisterAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        // A normal return ends the loop even when the response reports Success
                        // false.
                        retryCount = 0;
                    }
                    catch (System.Exception e)
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayMs = 500;
                            System.Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateTagRegister", e.Message + ": " + e.StackTrace);
                            // The random multiplier of 1 to 4 gives a pause of 500 to 2000 ms
                            // before the next attempt.
                            await Task.Delay(r.Next(1, 5) * delayMs);
                        }
                        else
                        {
                            // The third failure is rethrown without logging; only the first two
                            // are written to the log.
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

        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePalletize")]
        [HttpPut]
        public async Task<JsonResult> UpdatePalletize(JsonPalletizePosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Only the user id is passed; palletizing receives no company id.
                        resp = await Receiving.UpdatePalletizeAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        // Zeroing the counter stops the loop after the first attempt that does not
                        // throw.
                        retryCount = 0;
                    }
                    catch (System.Exception e)
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayMs = 500;
                            System.Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdatePalletize", e.Message + ": " + e.StackTrace);
                            await Task.Delay(r.Next(1, 5) * delayMs);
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

        [ApiKeyOrTokenAuthorize]
        [Route("UpdateDePalletize")]
        [HttpPut]
        public async Task<JsonResult> UpdateDePalletize(JsonPalletizePosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Uses the same posting type and ACL check as UpdatePalletize but calls
                        // UpdateDePalletizeAps.
                        resp = await Receiving.UpdateDePalletizeAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (System.Exception e)
                    {
                        if (retryCount > 1)
                        {
                            // As in the other loops, three attempts at most are made: the counter
                            // goes 3 to 2 to 1, and the attempt made at 1 rethrows.
                            retryCount -= 1;
                            int delayMs = 500;
                            System.Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateDePalletize", e.Message + ": " + e.StackTrace);
                            await Task.Delay(r.Next(1, 5) * delayMs);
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

        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePutaway")]
        [HttpPut]
        public async Task<JsonResult> UpdatePutaway(JsonPutawayPosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            // Putaway access is checked as PUT on the Putaway controller, and the same check
            // guards the other two putaway actions below.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Company id and user id go to the logic; the posted body is passed
                        // unchanged.
                        resp = await Receiving.UpdatePutawayAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception e)
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayMs = 500;
                            Random r = new();
                            Logger.Log(_userService.GetUserCompanyId(), "UpdatePutaway", e.Message + ": " + e.StackTrace);
                            await Task.Delay(r.Next(1, 5) * delayMs);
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

        [ApiKeyOrTokenAuthorize]
        [Route("UpdateReceivingPutaway")]
        [HttpPut]
        public async Task<JsonResult> UpdateReceivingPutaway(JsonPutawayPosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            // A denied caller returns here early, so the retry loop below runs only for permitted
            // calls; the reply has the same shape as in the if/else actions.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }
            int retryCount = 3;
            while (retryCount > 0)
            {
                try
                {
                    // A result from the logic replaces the empty response and is what the final
                    // return sends.
                    resp = await Receiving.UpdateReceivingPutawayAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                    // A failure that does not throw is logged with its message once and returned
                    // without a retry.
                    if (!resp.Success)
                        Logger.Log(_userService.GetUserCompanyId(), "UpdateReceivingPutaway", resp.Message);
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    if (retryCount > 1)
                    {
                        retryCount -= 1;
                        int delayMs = 500;
                        Random r = new();
                        Logger.Log(_userService.GetUserCompanyId(), "UpdateReceivingPutaway", e.Message + ": " + e.StackTrace);
                        await Task.Delay(r.Next(1, 5) * delayMs);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return new JsonResult(resp);
        }

        [ApiKeyOrTokenAuthorize]
        [Route("UpdateIssuancePutaway")]
        [HttpPut]
        public async Task<JsonResult> UpdateIssuancePutaway(JsonPutawayPosting requestBody)
        {
            LogHelper Logger = new();
            JsonResponse resp = new();
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.PUT.ToString(), ControllerType.Putaway.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
                return new JsonResult(resp);
            }
            int retryCount = 3;
            while (retryCount > 0)
            {
                try
                {
                    // Unlike the receiving putaway, only the user id is passed to this logic.
                    resp = await Receiving.UpdateIssuancePutawayAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                    if (!resp.Success)
                        Logger.Log(_userService.GetUserCompanyId(), "UpdateReceivingPutaway", resp.Message);
                    retryCount = 0;
                }
                catch (Exception e)
                {
                    // The first two exceptions are logged and followed by a pause; the third
                    // leaves the action through the rethrow below.
                    if (retryCount > 1)
                    {
                        retryCount -= 1;
                        int delayMs = 500;
                        Random r = new();
                        Logger.Log(_userService.GetUserCompanyId(), "UpdateReceivingPutaway", e.Message + ": " + e.StackTrace);
                        await Task.Delay(r.Next(1, 5) * delayMs);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// This action and GeneratePallet carry ApiKeyAuthorize rather than the
        /// ApiKeyOrTokenAuthorize used by the other actions.
        /// </summary>
        [ApiKeyAuthorize]
        [Route("QueryBarcode")]
        [HttpGet]
        public async Task<JsonResult> QueryBarcode(string barcode)
        {
            JsonSkuResponse resp = new();
            // The barcode string goes to the logic as given, with no ACL check inside the action.
            resp = await Receiving.QueryBarcode(barcode);
            return new JsonResult(resp);
        }

        [ApiKeyAuthorize]
        [Route("GeneratePallet")]
        [HttpPost]
        public async Task<JsonResult> GeneratePallet(JsonPalletizePosting requestBody)
        {
            JsonResponse resp = new();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(),
                    ActionType.POST.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Runs once with no retry loop, so any exception propagates on the first failure.
                resp = await Receiving.GeneratePallet(requestBody, _userService.GetUserId(), _userService.GetUserCompanyId());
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
