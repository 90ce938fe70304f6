/*
 * Exposes HTTP endpoints under api/v2/aps/Conversion that pass conversion queries and postings to
 * the static Adjustment logic and return each result as a JsonResult. The two GET actions forward
 * their query parameters straight to the logic layer. The two POST actions first check the
 * caller's API access for an Update on the Adjustment controller type, using the current user,
 * company and remote IP from the injected user service and HTTP context. They then call the update
 * logic with the current user id inside a retry loop that logs each failed attempt and waits a
 * random interval before trying again.
 */
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.Sync;
using Microsoft.AspNetCore.Mvc;
using JsonBinResponse = JsonDataClass.HHT.JsonBinResponse;
using JsonResponse = JsonDataClass.HHT.JsonResponse;
using JsonSkuResponse = JsonDataClass.HHT.JsonSkuResponse;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    /// <summary>
    /// The [controller] token resolves to Conversion, so each action is reached at
    /// api/v2/aps/Conversion/ plus its own route, and IgnoreApi keeps these actions out of API
    /// explorer output such as generated docs.
    /// </summary>
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ConversionController : ControllerBase
    {
        /// <summary>
        /// Identity of the calling user, supplying the username, company id and user id for the
        /// access checks, log entries and posting calls.
        /// </summary>
        private readonly IUserService _userService;

        public ConversionController(IUserService userService)
        {
            _userService = userService;
        }
        
        /// <summary>
        /// Guarded by the ApiKeyOrTokenAuthorize attribute, and whatever the logic layer returns is
        /// serialized as is.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("GetConversionBinSuggestion")]
        [HttpGet]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public async Task<JsonResult> GetConversionBinSuggestion(ulong ItemMasterId, ulong ItemUomId, int WarehouseId)
        {
            var resp = new JsonBinResponse();
            // The suggestion is looked up by item master and warehouse, and the awaited result
            // replaces the empty response created above.
            resp = await Core.V2.Logics.Adjustment.GetConversionBinSuggestionAps(ItemMasterId, WarehouseId).ConfigureAwait(false);
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("QueryQuarConversionSkuByBarcode")]
        [HttpGet]
        [SuppressMessage("ReSharper", "InconsistentNaming")]
        public async Task<JsonResult> QueryQuarConversionSkuByBarcode(string Barcode, int WarehouseId)
        {
            var resp = new JsonSkuResponse();
            resp = await Core.V2.Logics.Adjustment.QueryQuarConversionSkuByBarcodeAps(Barcode, WarehouseId).ConfigureAwait(false);
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateEcommConversion")]
        [HttpPost]
        public async Task<JsonResult> UpdateEcommConversion(JsonDataClass.HHT.JsonDetailPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            // Access is checked for the Update action on the Adjustment controller type for this
            // user, company and remote IP, and a refused check skips the posting entirely.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Allows up to three attempts: the first and second failures lower the counter to
                // 2 and then 1 and wait, while the third failure rethrows to the caller.
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Core.V2.Logics.Adjustment.UpdateEcommConversionAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        // Setting the counter to zero ends the loop after a successful call.
                        retryCount = 0;
                    }
                    catch (System.Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            // Next(1, 5) returns 1 to 4, so the wait before the next attempt is
                            // 500, 1000, 1500 or 2000 ms.
                            var delayMs = 500;
                            var delayRandom = new System.Random();
                            
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateEcommConversion", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(delayRandom.Next(1, 5) * delayMs);
                        }
                        else
                        {
                            // A bare throw keeps the original stack trace, and this last failure
                            // is not written to the log before it propagates.
                            throw;
                        }
                    }
                }
            }
            else
            {
                // Denied callers get an ordinary JSON body with Success false rather than an
                // exception.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }
            
            return new JsonResult(resp);
        }
        
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateQuarConversion")]
        [HttpPost]
        public async Task<JsonResult> UpdateQuarConversion(JsonDataClass.HHT.JsonSerialAdjustPosting requestBody)
        {
            var Logger = new LogHelper();
            var resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // Uses the same three-attempt retry and random wait as UpdateEcommConversion, but
                // calls the quarantine conversion update with the serial adjust posting.
                var retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        resp = await Core.V2.Logics.Adjustment.UpdateQuarantineConversionAps(requestBody, _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (System.Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            var delayMs = 500;
                            var delayRandom = new System.Random();
                            
                            Logger.Log(_userService.GetUserCompanyId(), "UpdateEcommConversion", ex.Message + ": " + ex.StackTrace);
                            await Task.Delay(delayRandom.Next(1, 5) * delayMs);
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
