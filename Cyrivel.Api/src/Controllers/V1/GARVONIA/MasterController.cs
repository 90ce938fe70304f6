/*
 * Receives master-data payloads on three authorized POST endpoints and forwards each one to a
 * static registration call on the integration logic class, returning its JsonDefaultResponse
 * inside a JsonResult. Every action runs the same sequence: build a per-request LogHelper, log the
 * serialized body when the caller's company has EnableDebugMode set, check API access for POST on
 * API_MASTERS, reject a null payload, then await the registration call and log its message. The
 * injected IUserService is the only shared state and supplies the username, user id, company id
 * and company settings at each step. Errors raised inside the try block are not propagated; they
 * become Success = false with the exception text.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using JsonDataClass;
using JsonDataClass.Garvonia;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    /// <summary>
    /// IgnoreApi hides these actions from API explorer output such as Swagger. The [controller]
    /// token makes the base route api/Master, so the full paths are api/Master/RegisterEntity,
    /// api/Master/RegisterWarehouse and api/Master/RegisterItemMaster.
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    [Route("api/[controller]")]
    public class MasterController : Controller
    {
        /// <summary>
        /// Per-request view of the authenticated caller; every log entry, ACL check and
        /// registration call reads identity from here rather than from the request body.
        /// </summary>
        private readonly IUserService _userService;

        public MasterController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// POST api/Master/RegisterEntity passes an EntityFormat body and the caller's user id to
        /// the entity registration call, and the returned response replaces the local default one
        /// whole.
        /// </summary>
        [Authorize]
        [Route("RegisterEntity")]
        [HttpPost]
        [SwaggerOperation(Summary = "Regiter Entity")]
        public async Task<JsonResult> CreateEntities(EntityFormat data)
        {
            // Starts as a default response; the failure branches set Success and Message on it,
            // while the success path discards it for the integration result.
            JsonDefaultResponse resp = new JsonDefaultResponse();
            // A fresh logger per request carries the controller label, remote IP and username, so
            // each Log call below only supplies the company, title and message.
            LogHelper Logger = new LogHelper() { Controller = "Subsidiary API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create Entities" };

            try
            {
                // Debug logging runs before the access check, so bodies from callers who are later
                // refused are still recorded when the company has debug mode on.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), LogTitleType.ApiInbound.ToString(), "Request Body:" + JsonConvert.SerializeObject(data), null);
                }

                // Access is checked against username, company id, the POST action, the API_MASTERS
                // controller type and the remote IP; a false result skips the integration call
                // entirely.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.POST.ToString(), ControllerType.API_MASTERS.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null payload is answered with "No data!" rather than forwarded.
                    if (data != null)
                    {
                        resp = await OracleNetSuiteAPI.RegisterEntity(data: data, userid: _userService.GetUserId());

                        Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                // The client receives the text from LogHelper.GetExceptionMessage, and the same
                // text is written to the log under the Create info type.
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// POST api/Master/RegisterWarehouse follows the same flow as CreateEntities with a
        /// WarehouseFormat body; only the log labels and the registration call differ.
        /// </summary>
        [Authorize]
        [Route("RegisterWarehouse")]
        [HttpPost]
        [SwaggerOperation(Summary = "Register Warehouse")]
        public async Task<JsonResult> CreateWarehouses(WarehouseFormat data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper Logger = new LogHelper() { Controller = "Location API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create Warehouses" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), LogTitleType.ApiInbound.ToString(), "Request Body:" + JsonConvert.SerializeObject(data), null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.POST.ToString(), ControllerType.API_MASTERS.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null)
                    {
                        resp = await OracleNetSuiteAPI.RegisterWarehouse(data: data, userid: _userService.GetUserId());

                        Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// POST api/Master/RegisterItemMaster follows the same flow again, except that the
        /// registration call also receives the caller's company id alongside the user id.
        /// </summary>
        [Authorize]
        [Route("RegisterItemMaster")]
        [HttpPost]
        [SwaggerOperation(Summary = "Regiter Item Master")]
        public async Task<JsonResult> CreateItemMaster(ItemMasterFormat data)
        {
            JsonDefaultResponse resp = new JsonDefaultResponse();
            LogHelper Logger = new LogHelper() { Controller = "MasterAPI", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create Item Master" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), LogTitleType.ApiInbound.ToString(), "Request Body:" + JsonConvert.SerializeObject(data), null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.POST.ToString(), ControllerType.API_MASTERS.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null)
                    {
                        resp = await OracleNetSuiteAPI.RegisterItemMaster(data: data, userid: _userService.GetUserId(), compid: _userService.GetUserCompanyId());

                        Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                    }
                    else
                    {
                        resp.Success = false;
                        resp.Message = "No data!";
                        Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                    }
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), LogInfoType.Create.ToString(), resp.Message, null);
            }

            return new JsonResult(resp);
        }
    }
}
