/*
 * Serves a pull-style sync feed with twelve GET actions on the partial RemoteController, one each
 * for price types, user groups, users, user actions, user extensions, group assignments, sessions,
 * tokens, warehouse maps, system admins, vendors and vendor extensions. Each action passes
 * lastSyncDate and fullSync unchanged to its SyncDatabase method and copies the returned rows into
 * a typed response with Success set. If nothing comes back or the call throws, Success is false
 * and a message is set instead. Failures are logged only when the caller's company has debug mode
 * on. The response is wrapped by CompressionHelper.CompressJson when
 * SyncDatabase.CompressedTransmission is set, otherwise it is returned as plain JSON.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Serilog;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// IgnoreApi keeps this action out of the generated API description, so it is reached only
        /// by its route. lastSyncDate and fullSync arrive from the query string and go straight to
        /// SyncDatabase.GetPriceTypes, which decides which rows they select.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetPriceType")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetPriceType(DateTime lastSyncDate, bool fullSync)
        {
            // The response object is created before the try so that the success path, the empty
            // path and the catch block all fill the same instance, and the single return at the
            // end sends whatever state it reached.
            JsonSyncPriceType resp = new JsonSyncPriceType();
            // The logger is built before the try, so controller, client IP, username and action
            // name are ready if the catch block needs them. It is used only on the error path.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPriceType" };
            try
            {
                //Delta Sync
                var jPriceTypes = await SyncDatabase.GetPriceTypes(lastSyncDate, fullSync);
                // The null test comes first so ToList is never called on null. An empty result is
                // reported as a failure rather than an empty list: with zero rows the client gets
                // Success false and "No price type found".
                if (jPriceTypes != null && jPriceTypes.ToList().Count != 0)
                {
                    // Each row's audit user ids are rewritten before sending. CreatedBy is set to
                    // 1 unconditionally. DeactivatedBy and UpdatedBy become 1 only when they
                    // already hold a value and otherwise stay null. For example, UpdatedBy 57 with
                    // DeactivatedBy null goes out as UpdatedBy 1 with DeactivatedBy null.
                    foreach (var jPriceType in jPriceTypes)
                    {
                        jPriceType.CreatedBy = 1;
                        jPriceType.DeactivatedBy = (jPriceType.DeactivatedBy != null) ? 1 : default(int?);
                        jPriceType.UpdatedBy = (jPriceType.UpdatedBy != null) ? 1 : default(int?);
                    }

                    // The list is taken after the loop, so the rewritten audit ids are the values
                    // that reach the client.
                    resp.PriceTypes = jPriceTypes.ToList();
                    resp.Success = true;
                }
                else
                {
                    // Only the no-rows branch reaches here. Success false plus this message is
                    // what lets a client tell "nothing to sync" apart from an exception, whose
                    // message is the exception text.
                    resp.Success = false;
                    resp.Message = "No price type found";
                }
            }
            catch (Exception e)
            {
                // The exception text is returned to the caller whether or not debug mode is on.
                // Only the server-side log entry depends on the company setting.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The compression choice comes from SyncDatabase, not from the request. It applies to
            // success, empty and error responses alike, so a client must handle both shapes
            // according to the same server setting.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Without compression, the response object itself is serialized by JsonResult.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Same flow as GetPriceType, fed by SyncDatabase.GetUserGroups with the query values
        /// passed through unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserGroup")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserGroup(DateTime lastSyncDate, bool fullSync)
        {
            // The typed response carries a UserGroups list together with Success and Message.
            JsonSyncUserGroup resp = new JsonSyncUserGroup();
            // Action is set to "GetUserGroup" so that log entries from this endpoint can be told
            // apart from those of the other actions sharing the "RemoteApi" controller name.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserGroup" };
            try
            {
                //Delta Sync
                var jUserGrps = await SyncDatabase.GetUserGroups(lastSyncDate, fullSync);
                // Zero or null rows become Success false with "No user group found" instead of an
                // empty list.
                if (jUserGrps != null && jUserGrps.ToList().Count != 0)
                {
                    // User group rows get the same audit rewrite as price types. CreatedBy is
                    // always 1, and DeactivatedBy and UpdatedBy keep null or become 1; for
                    // instance UpdatedBy 12 is sent as 1.
                    foreach (var jUserGrp in jUserGrps)
                    {
                        jUserGrp.CreatedBy = 1;
                        jUserGrp.DeactivatedBy = (jUserGrp.DeactivatedBy != null) ? 1 : default(int?);
                        jUserGrp.UpdatedBy = (jUserGrp.UpdatedBy != null) ? 1 : default(int?);
                    }

                    // The list is built after the loop, so the edited audit ids are what go out.
                    resp.UserGroups = jUserGrps.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user group found";
                }
            }
            catch (Exception e)
            {
                // An exception from the sync call or the rewrite loop lands here. Its message
                // replaces any partial result, because UserGroups is assigned only after the loop
                // finishes.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // Whether the payload is compressed is decided by the SyncDatabase flag, not by
            // anything this action sets.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // The uncompressed path returns the response object directly.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Users are served from SyncDatabase.GetUsers. Unlike price types and user groups, no
        /// audit ids are rewritten here, so rows go out exactly as returned.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUser")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUser(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a Users list together with Success and Message.
            JsonSyncUser resp = new JsonSyncUser();
            // The logger is prepared up front and written to only inside the catch block.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUser" };
            try
            {
                //Delta Sync
                var jUsers = await SyncDatabase.GetUsers(lastSyncDate, fullSync);
                // An empty or null result yields Success false and "No user found" instead of an
                // empty Users list.
                if (jUsers != null && jUsers.ToList().Count != 0)
                {
                    // The rows are copied unchanged into the response.
                    resp.Users = jUsers.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user found";
                }
            }
            catch (Exception e)
            {
                // The exception message is sent to the client, and a log entry is added only under
                // debug mode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The same compression switch as in the other actions applies.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Plain JSON is returned when compression is off.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// User actions come from SyncDatabase.GetUserActions and pass through without any field
        /// changes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserAction")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserAction(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a UserActions list.
            JsonSyncUserAction resp = new JsonSyncUserAction();
            // The Action name is logged only on failure, together with the caller's IP and
            // username.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserAction" };
            try
            {
                //Delta Sync
                var jUserActions = await SyncDatabase.GetUserActions(lastSyncDate, fullSync);
                // No rows means Success false with "No user action found".
                if (jUserActions != null && jUserActions.ToList().Count != 0)
                {
                    // The rows are materialized into a list for serialization.
                    resp.UserActions = jUserActions.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user action found";
                }
            }
            catch (Exception e)
            {
                // Any exception becomes a failed response carrying its message rather than an HTTP
                // error status.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The compressed form is produced by CompressionHelper.CompressJson from the whole
            // response object.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // The response is returned uncompressed here.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// User extension rows come from SyncDatabase.GetUserExts and are returned unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserExt(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a UserExts list.
            JsonSyncUserExt resp = new JsonSyncUserExt();
            // The logger is built before the try, so its values are captured even when the sync
            // call fails.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserExt" };
            try
            {
                //Delta Sync
                var jUserExts = await SyncDatabase.GetUserExts(lastSyncDate, fullSync);
                // Zero rows gives Success false with "No user extension found".
                if (jUserExts != null && jUserExts.ToList().Count != 0)
                {
                    // The rows are copied to the response as returned.
                    resp.UserExts = jUserExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user extension found";
                }
            }
            catch (Exception e)
            {
                // The exception message goes back to the caller, and logging depends on the
                // company's EnableDebugMode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The same server-wide compression switch applies.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // The uncompressed JSON path.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Group assignment rows come from SyncDatabase.GetUserGroupAssigns and are returned
        /// without edits.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserGroupAssign")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserGroupAssign(DateTime lastSyncDate, bool fullSync)
        {
            // The response field for this data is named UserGrpAssigns.
            JsonSyncUserGroupAssign resp = new JsonSyncUserGroupAssign();
            // The logger is only used if the call below throws.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserGroupAssign" };
            try
            {
                //Delta Sync
                var jUserGrpAsss = await SyncDatabase.GetUserGroupAssigns(lastSyncDate, fullSync);
                // Null or empty results produce Success false with "No user group assign found".
                if (jUserGrpAsss != null && jUserGrpAsss.ToList().Count != 0)
                {
                    // The rows are stored unchanged in UserGrpAssigns.
                    resp.UserGrpAssigns = jUserGrpAsss.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user group assign found";
                }
            }
            catch (Exception e)
            {
                // On exception the response keeps no rows and carries the exception message.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // Compression follows SyncDatabase.CompressedTransmission.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Plain JSON is returned when compression is off.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Session rows come from SyncDatabase.GetUserSessions and pass through unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserSession")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserSession(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a UserSessions list.
            JsonSyncUserSession resp = new JsonSyncUserSession();
            // The logger context is set for the error path only.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserSession" };
            try
            {
                //Delta Sync
                var jUserSessions = await SyncDatabase.GetUserSessions(lastSyncDate, fullSync);
                // No sessions means Success false with "No user session found".
                if (jUserSessions != null && jUserSessions.ToList().Count != 0)
                {
                    // The rows are copied as returned.
                    resp.UserSessions = jUserSessions.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user session found";
                }
            }
            catch (Exception e)
            {
                // The exception text is returned, and a log entry is written only in debug mode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The same compression choice as the other actions.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // The uncompressed path.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Token rows come from SyncDatabase.GetUserToken, singular, and are returned without
        /// changes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserToken")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserToken(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a UserTokens list.
            JsonSyncUserToken resp = new JsonSyncUserToken();
            // The logger is prepared before the try and used only on failure.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserToken" };
            try
            {
                //Delta Sync
                var jUserTokens = await SyncDatabase.GetUserToken(lastSyncDate, fullSync);
                // An empty or null result gives Success false with "No user token found".
                if (jUserTokens != null && jUserTokens.ToList().Count != 0)
                {
                    // The token rows are placed into the response as returned.
                    resp.UserTokens = jUserTokens.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user token found";
                }
            }
            catch (Exception e)
            {
                // The exception message is copied into the response, and logging is gated by debug
                // mode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // Compression follows the SyncDatabase setting.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Plain JSON is returned otherwise.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// User warehouse map rows come from SyncDatabase.GetUserWarehouseMap and are sent
        /// unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetUserWarehouseMap")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetUserWarehouseMap(DateTime lastSyncDate, bool fullSync)
        {
            // The response field for this data is UserWhMaps.
            JsonSyncUserWarehouseMap resp = new JsonSyncUserWarehouseMap();
            // The logger is used only in the catch block.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetUserWarehouseMap" };
            try
            {
                //Delta Sync
                var jUserWhMaps = await SyncDatabase.GetUserWarehouseMap(lastSyncDate, fullSync);
                // No rows yields Success false with "No user warehouse map found".
                if (jUserWhMaps != null && jUserWhMaps.ToList().Count != 0)
                {
                    // The rows are copied into UserWhMaps.
                    resp.UserWhMaps = jUserWhMaps.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No user warehouse map found";
                }
            }
            catch (Exception e)
            {
                // The exception message is returned, with optional logging under debug mode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The same compression switch applies.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // The uncompressed response.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// System admin rows come from SyncDatabase.GetSystemAdmin and go out unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetSystemAdmin")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetSystemAdmin(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a SystemAdmins list.
            JsonSyncSystemAdmin resp = new JsonSyncSystemAdmin();
            // The logger context is prepared for the error path.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetSystemAdmin" };
            try
            {
                //Delta Sync
                var jUserSysAdmins = await SyncDatabase.GetSystemAdmin(lastSyncDate, fullSync);
                // Zero rows produces Success false with "No system admin found".
                if (jUserSysAdmins != null && jUserSysAdmins.ToList().Count != 0)
                {
                    // The rows are copied as returned.
                    resp.SystemAdmins = jUserSysAdmins.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No system admin found";
                }
            }
            catch (Exception e)
            {
                // The exception message goes back in the response, and logging happens only in
                // debug mode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // Compression follows SyncDatabase.CompressedTransmission.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Plain JSON otherwise.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Vendor rows come from SyncDatabase.GetVendors and pass through unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetVendor")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetVendor(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a Vendors list.
            JsonSyncVendor resp = new JsonSyncVendor();
            // The logger is only written to if the sync call throws.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetVendor" };
            try
            {
                //Delta Sync
                var jVendors = await SyncDatabase.GetVendors(lastSyncDate, fullSync);
                // Null or empty results give Success false with "No vendor found".
                if (jVendors != null && jVendors.ToList().Count != 0)
                {
                    // The vendor rows are copied as returned.
                    resp.Vendors = jVendors.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No vendor found";
                }
            }
            catch (Exception e)
            {
                // On failure the exception text is returned and optionally logged.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // The same compression switch applies here.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // The uncompressed path.
                return new JsonResult(resp);
            }

        }

        /// <summary>
        /// Vendor extension rows come from SyncDatabase.GetVendorExts and are returned unchanged,
        /// following the same path as GetVendor.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetVendorExt")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetVendorExt(DateTime lastSyncDate, bool fullSync)
        {
            // The response carries a VendorExts list.
            JsonSyncVendorExt resp = new JsonSyncVendorExt();
            // The logger is prepared before the try for use in the catch block.
            LogHelper Logger = new LogHelper() { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetVendorExt" };
            try
            {
                //Delta Sync
                var jVendorExts = await SyncDatabase.GetVendorExts(lastSyncDate, fullSync);
                // No rows yields Success false with "No vendor extension found".
                if (jVendorExts != null && jVendorExts.ToList().Count != 0)
                {
                    // The rows are copied as returned.
                    resp.VendorExts = jVendorExts.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No vendor extension found";
                }
            }
            catch (Exception e)
            {
                // The exception message is returned, and a log entry is written only under debug
                // mode.
                resp.Success = false;
                resp.Message = e.Message;
                //Logger
                if (_userService.GetUserCompany().EnableDebugMode)
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
            }
            // Compression is decided by SyncDatabase.CompressedTransmission, as in every action in
            // this controller part.
            if (SyncDatabase.CompressedTransmission)
            {
                //Compressed Transmit
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                // Plain JSON is returned when compression is off.
                return new JsonResult(resp);
            }
        }
    }
}
