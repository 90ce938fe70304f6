/*
 * Accepts a consignment through an authenticated POST, checks that the caller has API access for
 * the consignment update action, and passes the payload to RegisterConsignment. Every outcome ends
 * as a JsonDefaultResponse with Success and Message and is written to the company log under the
 * "Create" category: an integration result, an access denial, a missing body or an exception.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class ConsignmentController : Controller
    {
        private readonly IUserService _userService;
        public ConsignmentController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// The two route attributes combine into api/Consignment/RegisterConsignment, and the
        /// method name plays no part in the URL. A JsonResult is returned on every path with the
        /// default status, so callers tell failure apart only by Success.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Regiter Consignment")]
        [Route("RegisterConsignment")]
        [HttpPost]
        public async Task<JsonResult> UpdateConsignment(ConsignmentFormat data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            // The logger is built before the try block, so the client IP and username are read
            // outside the exception handler, and every log call below shares these fields.
            LogHelper Logger = new LogHelper
            {
                Controller = "Consignment API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Register Consignment"
            };
            try
            {
                
                // In debug mode the whole request body is serialized and logged before the access
                // check, so the body is recorded even for callers who are then rejected.
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "ApiInbound", "Request Body:" + JsonConvert.SerializeObject(data));

                // Access depends on the username, the company, the UpdateAPI action, the
                // ConsignmentAPI controller and the client IP together.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.UpdateAPI.ToString(), ControllerType.ConsignmentAPI.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null)
                    {
                        var result = await OracleNetSuiteAPI.RegisterConsignment(data, _userService.GetUserId());

                        // The integration's response replaces resp entirely, so its Success and
                        // Message reach the caller unchanged.
                        resp = result;
                        Logger.Log(_userService.GetUserCompanyId(), "Create", result.Message);
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), "Create", resp.Message);
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Create", resp.Message);
                }
            }
            catch (Exception em)
            {
                resp.Success = false;
                // Any exception from the access check or the integration becomes a failed response
                // carrying the exception text instead of an error status.
                resp.Message = LogHelper.GetExceptionMessage(em);
                Logger.Log(_userService.GetUserCompanyId(), "Create", resp.Message);
            }

            return new JsonResult(resp);
        }
    }
}
