/*
 * Accepts item master records posted by an external system, validates them and passes them to
 * ApsItemMasterService to create or update. The user id, name and company id come from
 * IUserService on each request and go to the service along with a LogHelper. The request is logged
 * before validation, with credential-like headers masked, so rejected and failing calls are
 * recorded too. A validation failure returns 400 with the model state errors. Any exception inside
 * the try returns 500 with a generic message, and the exception itself goes only to the log.
 */
namespace Cyrivel.Api.Controllers.V1.APS
{
    using Cyrivel.Api.Middleware;
    using Cyrivel.Api.Models;
    using Cyrivel.Api.Services;
    using Cyrivel.Core.Helpers;
    using Cyrivel.Core.V1.Helpers;
    using Cyrivel.Core.V1.Logics.Integration.APS;
    using Cyrivel.Data.Model;
    using JsonDataClass.APS;
    using Microsoft.AspNetCore.Http;
    using Microsoft.AspNetCore.Mvc;
    using Serilog;
    using System;
    using System.Data.Entity;
    using System.Linq;
    using System.Reflection.Metadata.Ecma335;
    using System.Threading.Tasks;

    /// <summary>
    /// Requests resolve to api/v1/aps/ItemMaster/Create, and ApiExplorerSettings hides this
    /// controller from generated API descriptions.
    /// </summary>
    [Route("api/v1/aps/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class ItemMasterController : ControllerBase
    {
        private readonly IUserService _userService;
        private readonly ApsItemMasterService _itemMasterService;

        public ItemMasterController(IUserService userService, ApsItemMasterService itemMasterService)
        {
            _userService = userService;
            _itemMasterService = itemMasterService;
        }

        [ApiKeyAuthorize]
        [HttpPost("Create")]
        public async Task<IActionResult> CreateItemMaster([FromBody] ApsItemMasterListJson model)
        {
            var userid = _userService.GetUserId();
            var username = _userService.GetUsername();
            var companyId = _userService.GetUserCompanyId();

            var logHelper = new LogHelper
            {
                Controller = "DeliveryOrderController",
                ClientIP = HttpContext.Connection.RemoteIpAddress?.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateItemMaster",
            };

            var logStatus = "Incoming";
            var logUsername = username;
            var requestMessage = new
            {
                RemoteIpAddress = HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpContext.Request.Method,
                HttpContext.Request.Path,
                HttpContext.Request.QueryString,
                RequestHeaders = HttpContext.Request.Headers.ToDictionary(h => h.Key, h => IsCredentialHeader(h.Key) ? "***" : h.Value.ToString()),
                Body = model
            };
            var log = SerilogHelper.CreateLogContext(logStatus, logUsername, username, requestMessage);

            try
            {
                log.ForContext("RequestMessage", requestMessage, destructureObjects: true)
                   .Information("[Incoming] POST Item Master Creation Request From APS LMS");

                using (var _context = new CyrivelDataEntities().Database.Connection)
                {
                    // An empty Details list is added as a model error so that it joins any binding
                    // errors in one 400 response; a null Details throws here and ends in the 500
                    // branch.
                    if (!model.Details.Any())
                    {
                        ModelState.AddModelError("Details", "Details is empty.");
                    }

                    if (!ModelState.IsValid)
                    {
                        var errors = new ValidationProblemDetails(ModelState);

                        // errors.Errors maps each field name to its messages, for example
                        // "Details" to "Details is empty.".
                        var badRequestErrorRes = new BadRequestResponse("", "One or more validation errors occurred.", errors.Errors);

                        log.ForContext("Response", badRequestErrorRes, destructureObjects: true)
                           .Error("[Incoming] POST Item Master Creation Response To APS LMS");

                        return BadRequest(badRequestErrorRes);
                    }

                    // The service result is passed back unchanged as the payload of the
                    // OkResponse.
                    var res = await _itemMasterService.CreateItemMasterAsync(companyId, userid, model, logHelper);

                    var mList = res;

                    var okRes = new OkResponse("", "Item Master created/updated successfully.", mList);

                    log.ForContext("Response", okRes, destructureObjects: true).Information("[Incoming] POST Item Master Creation Response To APS LMS");

                    return Ok(okRes);
                }
            }
            catch (Exception ex)
            {
                var internalServerErrorRes = new InternalServerErrorResponse("", "Item Master Creation hit an exception error! Please contact the administrator.", null);

                log.ForContext("Response", internalServerErrorRes, destructureObjects: true)
                   .Error(ex, "[Incoming] POST Item Master Creation hit an exception error");

                return StatusCode(500, internalServerErrorRes);
            }
        }

        /// <summary>
        /// Names are compared case-insensitively, either against three exact names or by checking
        /// whether they contain "key", "token" or "secret". For example, "X-Api-Key" and
        /// "authorization" match, while "Content-Type" does not.
        /// </summary>
        private static bool IsCredentialHeader(string name)
        {
            return name.Equals("Authorization", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Proxy-Authorization", StringComparison.OrdinalIgnoreCase)
                || name.Equals("Cookie", StringComparison.OrdinalIgnoreCase)
                || name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("token", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("secret", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
