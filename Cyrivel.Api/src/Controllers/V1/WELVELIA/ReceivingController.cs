/*
 * Receives a batch of receiving orders, checks that the caller may create receiving records, and
 * creates each order in turn through Receiving.Create. One DetailedResponseFormat is collected per
 * order, keyed by its RefNo. An access denial, a missing body and an exception are also reported
 * as entries in the same responseDetail list instead of as an HTTP error. Per-order results are
 * always logged, while the error entries are logged only when the company has debug mode enabled.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using JsonDataClass.Standard;
using Microsoft.Extensions.Configuration;

namespace Cyrivel.Api.Controllers.V1.WELVELIA
{
    [Route("api/[controller]")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class ReceivingController : ControllerBase
    {
        private readonly IConfiguration _configuration;
        private readonly IJwtService _JwtUtility;
        private readonly IUserService _userService;

        public ReceivingController(
            IConfiguration configuration,
            IUserService userService,
            IJwtService JwtUtility)
        {
            _configuration = configuration;
            _userService = userService;
            _JwtUtility = JwtUtility;
        }

        [Authorize]
        [Route("CreateOrders")]
        [ProducesResponseType(201)]
        [ProducesResponseType(400)]
        [HttpPost]
        public async Task<JsonDetailedResponse> Create(JsonReceiving orders)
        {
            var resp = new JsonDetailedResponse();
            var result_resp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper
            {
                Controller = "Receiving",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CreateOrders"
            };

            try
            {
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.Receiving.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (orders != null)
                    {
                        // Orders are awaited one after another, so entries follow request order.
                        // For example, if the second of three orders throws, the catch appends an
                        // error entry with no Identifier after the first order's entry. The third
                        // order is never attempted, and the first creation is not undone here.
                        foreach (var order in orders.Orders)
                        {
                            var result = await Receiving.Create(order, _userService.GetUserId());

                            // Identifier carries the caller's RefNo so that each result can be
                            // matched to the order that produced it.
                            result_resp = new DetailedResponseFormat { Identifier = order.RefNo, Success = result.Success, Message = result.Message };
                            resp.responseDetail.Add(result_resp);
                            Logger.Log(_userService.GetUserCompanyId(), "Create", result.Message);
                        }
                       
                    }
                    else
                    {
                        // This entry has no Identifier because there is no order to key it on.
                        result_resp = new DetailedResponseFormat { Success = false, Message = "Order information not found" };
                        resp.responseDetail.Add(result_resp);
                        if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + result_resp.Message + "]");
                    }
                }
                else
                {
                    result_resp = new DetailedResponseFormat { Success = false, Message = "Not authenticated!" };
                    resp.responseDetail.Add(result_resp);
                    if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + result_resp.Message + "]");
                }
            }
            catch (Exception em)
            {
                // The exception entry is added to any entries already collected, so a partial
                // batch's results are still returned.
                result_resp = new DetailedResponseFormat { Success = false, Message = LogHelper.GetExceptionMessage(em) };
                resp.responseDetail.Add(result_resp);
                if (_userService.GetUserCompany().EnableDebugMode) Logger.Log(_userService.GetUserCompanyId(), "Receiving", "Error: [" + result_resp.Message + "]");
            }

            return resp;
        }

    }
}
