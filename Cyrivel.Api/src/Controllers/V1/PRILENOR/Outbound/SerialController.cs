/*
 * Receives serial status updates as a POST body, logs the raw payload, and passes it to
 * PetabytesApi.UpdateSerialStatus together with the caller's company id, user id, username and the
 * company's debug flag from the user service. Whatever response that call builds, or a failure
 * response if it throws, is returned as JSON.
 */
namespace Cyrivel.Api.Controllers.V1.PRILENOR.Outbound
{
    using Cyrivel.Api.Middleware;
    using Cyrivel.Api.Services;
    using Cyrivel.Core.Helpers;
    using Cyrivel.Core.V1.Logics.Integration.PRILENOR;
    using JsonDataClass.PRILENOR;
    using Microsoft.AspNetCore.Mvc;
    using Newtonsoft.Json;
    using Serilog;
    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Controller for receiving serial status updates
    /// </summary>
    [Route("api/v1/PRILENOR/Outbound/[controller]")]
    [ApiController]
    public class SerialController : Controller
    {
        private readonly IUserService _userService;

        /// <summary>
        /// Constructor for SerialController
        /// </summary>
        /// <param name="userService"></param>
        public SerialController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Serial status update from Petabytes
        /// </summary>
        /// <param name="items"></param>
        /// <returns></returns>
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> Post(JsonPostSerialBody items)
        {
            // Identity values come from the injected user service for the current request and are
            // forwarded to the update logic.
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            var clientIpAddress = HttpContext.Connection.RemoteIpAddress.ToString();
            var debugMode = _userService.GetUserCompany().EnableDebugMode;

            // Created up front so the catch block still has a response object to mark as failed.
            var resp = new JsonResponse<JsonPostSerialBody>();

            LogHelper Logger = new LogHelper
            {
                Controller = "SerialController",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "Post"
            };

            var jsonIncomingBody = JsonConvert.SerializeObject(items);
            var requestType = "Incoming";
            var apiName = "Petabytes";
            // The serialized body is attached as a destructured property so the full incoming
            // payload appears in the log event.
            Log.ForContext("RequestType", requestType).ForContext("Response", jsonIncomingBody, true).Information("[Incoming] POST Serial Status From Petabytes");

            try
            {
                // On success this replaces the placeholder response entirely.
                resp = await PetabytesApi.UpdateSerialStatus(items, userId, username, compId, debugMode, Logger);
            }
            catch (Exception ex)
            {
                // Reached only when the update throws, so resp is still the empty response from
                // above.
                resp.Success = false;
                resp.Message = "Create error!";

                Logger.Log(compId, "CreateError", LogHelper.GetExceptionMessage(ex));
            }

            // Failures are reported through Success and Message in the body, not through an error
            // status code.
            return new JsonResult(resp);
        }
    }
}
