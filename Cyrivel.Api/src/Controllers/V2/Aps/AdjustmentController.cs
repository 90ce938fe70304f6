/*
 * Exposes HTTP endpoints that read dispose reasons and post serial stock adjustments: disposals,
 * transfers to production, adjust-in and adjust-out, in full, partial or loose forms. Every
 * endpoint first passes the caller's username, company id, an action and controller category, and
 * the remote IP to AclHelper.hasApiAccess. A denied check returns a JSON body with Success false
 * instead of an error status. Each Update endpoint hands the request body, company id and user id
 * to a matching static Adjustment method. It allows up to three attempts, with a random 500 to
 * 2000 ms wait between them, and rethrows the third failure. The only state shared across actions
 * is the injected user service.
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using JsonDataClass;
using JsonDataClass.HHT;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V2.Aps
{
    /// <summary>
    /// The [controller] token resolves to the class name without its Controller suffix, so each
    /// action's own Route segment is appended to api/v2/aps/Adjustment. ApiController makes the
    /// complex request-body parameters bind from the body and answers invalid model state with 400
    /// before an action runs. IgnoreApi keeps these actions out of generated API descriptions.
    /// </summary>
    [Route("api/v2/aps/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class AdjustmentController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's username, company id and user id. Each action queries it at call
        /// time rather than the controller caching any of these values.
        /// </summary>
        private readonly IUserService _userService;
        
        /// <summary>
        /// Filled by dependency injection. The controller is created per request and keeps no state
        /// besides this reference.
        /// </summary>
        public AdjustmentController(IUserService userService)
        {
            _userService = userService;
        }

        #region General
        /// <summary>
        /// Returns the dispose reason list from General.GetDisposeReason. Unlike the Update actions
        /// it takes no body and has no retry loop, so any exception from the lookup leaves the
        /// action directly. Access is checked against the Adjustment action and controller
        /// categories.
        /// </summary>
        [ApiKeyOrTokenAuthorize]
        [Route("GetDisposeReason")]
        [HttpGet]
        public async Task<JsonResult> GetDisposeReason()
        {
            JsonDisposeReasonResponse resp = new JsonDisposeReasonResponse();
            // Enum values are passed by name via ToString, together with the connection's remote
            // IP. The boolean result alone decides between calling the logic layer and building a
            // failure body.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // The response built at the top is replaced wholesale by the object the logic
                // layer returns, so nothing set on the initial instance survives this path.
                resp = await General.GetDisposeReason().ConfigureAwait(false);
            }
            else
            {
                // A denied caller still receives HTTP 200, because JsonResult sets no status code
                // here. Clients must read Success rather than the status to detect the refusal.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            // Both branches end here, so the response shape is the same whether access was granted
            // or denied.
            return new JsonResult(resp);
        }
        #endregion

        #region Disposal
        /// <summary>
        /// Update disposal to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateDisposal")]
        [HttpPost]
        public async Task<JsonResult> UpdateDisposal(JsonSerialAdjustPosting requestBody)
        {
            // Used only inside the catch block. It records failures that will be retried, but not
            // the final one, which is rethrown instead.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            // Disposal and loose-disposal actions check the Adjustment categories. The transfer,
            // adjust-in and adjust-out actions further down check the TransferToProduction
            // categories instead.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                // retryCount counts the attempts still allowed. Trace: at 3 the first failure
                // leaves 2 and waits, and the second failure leaves 1 and waits. The third failure
                // finds 1, which is not greater than 1, and rethrows, so there are at most three
                // attempts and two waits.
                int retryCount = 3;
                // The loop ends only by success setting the counter to zero or by the rethrow
                // below. Nothing else exits it.
                while (retryCount > 0)
                {
                    try
                    {
                        // Each attempt calls the posting method again with the same body, company
                        // id and user id. The controller undoes nothing that an earlier, failed
                        // attempt may have written.
                        resp = await Adjustment.UpdateDisposalAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        // Zeroing the counter on success is what stops the loop. Without it a
                        // successful posting would be sent again.
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        // Only failures with attempts still left are logged and delayed. On the
                        // last one, the bare throw rethrows with the original stack trace, and the
                        // request produces no JsonResult from this action.
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            // A new Random is created for each failure to supply the jitter.
                            // Next(1, 5) yields 1 to 4 because its upper bound is exclusive.
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateDisposal", ex.Message + ": " + ex.StackTrace, null);
                            // The wait is 1 to 4 times 500 ms: 500, 1000, 1500 or 2000 ms. Across
                            // the two possible waits, the added delay before the final attempt
                            // ranges from 1000 to 4000 ms.
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
                    }
                }
            }
            else
            {
                // On the denied path the posting method is never called and no retry happens. The
                // body carries a fixed message.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            // A returned body with Success false still counts as success for the loop, because
            // only exceptions trigger another attempt.
            return new JsonResult(resp);
        }
        
        /// <summary>
        /// Update partial disposal to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePartialDisposal")]
        [HttpPost]
        public async Task<JsonResult> UpdatePartialDisposal(JsonSerialAdjustPosting requestBody)
        {
            // Follows the same flow and Adjustment access categories as UpdateDisposal. Only the
            // logic call and the log tag differ, so a change to the retry policy has to be
            // repeated in each action.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdatePartialDisposalAps. A thrown exception
                        // leads to the retry path below, while a failure reported inside the
                        // returned response is passed back to the client as is.
                        resp = await Adjustment.UpdatePartialDisposalAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        // Same counting as the disposal action: failures at 3 and 2 remaining are
                        // retried, and the failure at 1 is rethrown.
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdatePartialDisposal", ex.Message + ": " + ex.StackTrace, null);
                            // For example, if Next returns 3 the request pauses 1500 ms before the
                            // next attempt.
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
                    }
                }
            }
            else
            {
                // A denied request gets this body without the partial disposal being attempted.
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            return new JsonResult(resp);
        }
        #endregion Disposal
        
        #region Loose Disposal
        /// <summary>
        /// Update loose disposal to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateLooseDisposal")]
        [HttpPost]
        public async Task<JsonResult> UpdateLooseDisposal(JsonSerialAdjustPosting requestBody)
        {
            // Loose disposal still checks the Adjustment categories, like the two disposal actions
            // above, and shares their three-attempt retry loop.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Adjustment.ToString(), ControllerType.Adjustment.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateLooseDisposalAps with the caller's company
                        // id and user id from the user service, not from the request body.
                        resp = await Adjustment.UpdateLooseDisposalAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            // The tag written to the log is the action name, so entries from the
                            // three disposal actions can be told apart.
                            Logger.Log(1, "UpdateLooseDisposal", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        #endregion Loose Disposal

        #region Transfer To Production
        /// <summary>
        /// Update transfer to production to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateTransferToProduction")]
        [HttpPost]
        public async Task<JsonResult> UpdateTransferToProduction(JsonSerialAdjustPosting requestBody)
        {
            // From this action on, access is checked against the TransferToProduction categories.
            // A caller allowed Adjustment alone reaches only the dispose-reason and disposal
            // actions above.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            // Both the action and the controller category passed here are TransferToProduction.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateTransferToProductionAps. Its returned
                        // response becomes the body unchanged.
                        resp = await Adjustment.UpdateTransferToProductionAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            // Message and stack trace are concatenated into a single log text,
                            // separated by a colon.
                            Logger.Log(1, "UpdateTransferToProduction", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update partial transfer to production to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdatePartialTransfer")]
        [HttpPost]
        public async Task<JsonResult> UpdatePartialTransfer(JsonSerialAdjustPosting requestBody)
        {
            // Partial transfer uses the TransferToProduction check and the same retry loop as the
            // full transfer.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdatePartialTransferAps. Each retry sends the
                        // same request body again.
                        resp = await Adjustment.UpdatePartialTransferAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdatePartialTransfer", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        #endregion Transfer To Production
        
        #region Loose Transfer
        /// <summary>
        /// Update loose transfer to production to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateLooseTransfer")]
        [HttpPost]
        public async Task<JsonResult> UpdateLooseTransfer(JsonSerialAdjustPosting requestBody)
        {
            // Loose transfer: same TransferToProduction check and three-attempt loop as the other
            // transfer actions.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateLooseTransferAps. On success the counter
                        // drops to zero and the loop exits.
                        resp = await Adjustment.UpdateLooseTransferAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateLooseTransfer", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update disposal loose transfer to production to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateDisposalLooseTransfer")]
        [HttpPost]
        public async Task<JsonResult> UpdateDisposalLooseTransfer(JsonSerialAdjustPosting requestBody)
        {
            // Despite the disposal in its name, this action sits in the transfer group and checks
            // the TransferToProduction categories, not Adjustment.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateDisposalLooseTransferAps.
                        resp = await Adjustment.UpdateDisposalLooseTransferAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            // The log tag here carries the Aps suffix of the logic method rather
                            // than the route name UpdateDisposalLooseTransfer, so log searches
                            // must use this form.
                            Logger.Log(1, "UpdateDisposalLooseTransferAps", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        #endregion Loose Transfer

        #region Adjust In 
        /// <summary>
        /// Update adjust in to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateAdjustInFull")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdjustInFull(JsonSerialAdjustPosting requestBody)
        {
            // Adjust-in actions also check the TransferToProduction categories and use the same
            // retry loop.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            // The access categories are TransferToProduction, the same pair the transfer actions
            // use.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateAdjustInFullAps with the caller's company
                        // id and user id.
                        resp = await Adjustment.UpdateAdjustInFullAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateAdjustInFull", ex.Message + ": " + ex.StackTrace, null);
                            // The jittered wait between 500 and 2000 ms applies only to the first
                            // two failures.
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update partial adjust in to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateAdjustInPartial")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdjustInPartial(JsonSerialAdjustPosting requestBody)
        {
            // Partial adjust-in: same access categories and retry policy as the full adjust-in.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateAdjustInPartialAps. Its exceptions, not its
                        // returned status, drive the retries.
                        resp = await Adjustment.UpdateAdjustInPartialAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateAdjustInPartial", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update loose adjust in to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateAdjustInLoose")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdjustInLoose(JsonSerialAdjustPosting requestBody)
        {
            // Loose adjust-in: same TransferToProduction check and three-attempt loop.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateAdjustInLooseAps.
                        resp = await Adjustment.UpdateAdjustInLooseAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateAdjustInLoose", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        #endregion Adjust In

        #region Adjust Out
        /// <summary>
        /// Update adjust out to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateAdjustOutFull")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdjustOutFull(JsonSerialAdjustPosting requestBody)
        {
            // Adjust-out actions check the TransferToProduction categories as well, and repeat the
            // three-attempt loop with 500 ms jitter steps.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            // A denied caller gets the same fixed failure body as every other action in this
            // controller.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateAdjustOutFullAps.
                        resp = await Adjustment.UpdateAdjustOutFullAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateAdjustOutFull", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update partial adjust out to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateAdjustOutPartial")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdjustOutPartial(JsonSerialAdjustPosting requestBody)
        {
            // Partial adjust-out: same access check and retry loop as the full adjust-out.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateAdjustOutPartialAps. If all three attempts
                        // throw, the exception leaves the action and the client gets no JSON body
                        // from here.
                        resp = await Adjustment.UpdateAdjustOutPartialAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateAdjustOutPartial", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update loose adjust out to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateAdjustOutLoose")]
        [HttpPost]
        public async Task<JsonResult> UpdateAdjustOutLoose(JsonSerialAdjustPosting requestBody)
        {
            // Loose adjust-out: same TransferToProduction check and retry policy.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateAdjustOutLooseAps.
                        resp = await Adjustment.UpdateAdjustOutLooseAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            Logger.Log(1, "UpdateAdjustOutLoose", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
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
        
        /// <summary>
        /// Update disposal loose adjust out to the serial table
        /// </summary>
        /// <param name="requestBody">JsonSerialAdjustPosting</param>
        /// <returns><see cref="JsonResponse"/></returns>
        [ApiKeyOrTokenAuthorize]
        [Route("UpdateDisposalAdjustOutLoose")]
        [HttpPost]
        public async Task<JsonResult> UpdateDisposalAdjustOutLoose(JsonSerialAdjustPosting requestBody)
        {
            // Although disposal is in its name, this action checks the TransferToProduction
            // categories like the other adjust-out actions.
            LogHelper Logger = new LogHelper();
            JsonResponse resp = new JsonResponse();
            // Same action and controller categories as the three adjust-out actions above.
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.TransferToProduction.ToString(), ControllerType.TransferToProduction.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Forwards to Adjustment.UpdateDisposalAdjustOutLooseAps.
                        resp = await Adjustment.UpdateDisposalAdjustOutLooseAps(requestBody, _userService.GetUserCompanyId(), _userService.GetUserId()).ConfigureAwait(false);
                        retryCount = 0;
                    }
                    catch (Exception ex)
                    {
                        if (retryCount > 1)
                        {
                            retryCount--;
                            int delay = 500;
                            Random jitter = new Random();
                            // As with the disposal loose-transfer action, the tag uses the logic
                            // method's name with its Aps suffix rather than the route name.
                            Logger.Log(1, "UpdateDisposalAdjustOutLooseAps", ex.Message + ": " + ex.StackTrace, null);
                            await Task.Delay(jitter.Next(1, 5) * delay);
                        }
                        else throw;
                    }
                }
            }
            else
            {
                resp.Success = false;
                resp.Message = "Not authenticated!";
            }

            // The returned body is the logic layer's response on success, or the fixed failure
            // body when access is denied.
            return new JsonResult(resp);
        }
        #endregion Adjust Out
    }
}
