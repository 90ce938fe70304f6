/*
 * A single API-key-protected action that posts a goods receiving by id through
 * XilnexApi.PostGoodsReceiving. It uses the caller's company, user and debug flag, and turns any
 * exception into a failed JsonResponse logged under "UpdateError".
 */
using System;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V1.Logics.Integration.STK;
using JsonDataClass.stk;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.V1.stk.Receiving
{
    [Route("api/v1/stk/Receiving/[controller]")]
    [ApiController]
    public class GoodsReceivingController : Controller
    {
        private readonly IUserService _userService;

        public GoodsReceivingController(IUserService userService)
        {
            this._userService = userService;
        }

        [Route("CreateGoodsReceiving")]
        [ApiKeyAuthorize]
        [HttpPost]
        public async Task<IActionResult> CreateGoodsReceiving(int receiveId)
        {
            int compId = this._userService.GetUserCompanyId();
            int userId = this._userService.GetUserId();
            string username = this._userService.GetUsername();
            string ipAddress = Request.HttpContext.Connection.RemoteIpAddress.ToString();
            bool isDebug = this._userService.GetUserCompany().EnableDebugMode;
            JsonResponse resp = new JsonResponse();
            LogHelper Logger = new LogHelper()
            {
                Controller = "GoodsReceivingController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "CreateGoodsReceiving"
            };

            try
            {
                resp = await XilnexApi.PostGoodsReceiving(userId, username, compId, receiveId, isDebug, Logger);
            }
            catch (Exception ex)
            {
                // If PostGoodsReceiving throws, the empty initial response is marked failed and
                // the exception text is logged for this company.
                resp.Success = false;
                resp.Message = "Update error!";
                Logger.Log(compId, "UpdateError", LogHelper.GetExceptionMessage(ex));
            }
            return new JsonResult(resp);
        }
    }
}
