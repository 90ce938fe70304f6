/*
 * Serves read-only sync endpoints that let a remote caller pull sub-warehouse, zone, vehicle,
 * module, action, printer and printing-template records, plus zone and vehicle extensions. Every
 * action follows the same path: query SyncDatabase with the caller's lastSyncDate and fullSync,
 * overwrite audit user ids on the returned rows where the type has them, and place the list in a
 * type-specific response object. An empty or null result, or any exception from the query or the
 * rewrite, ends with Success false and a Message. The finished response is then sent as JSON,
 * compressed through CompressionHelper whenever SyncDatabase.CompressedTransmission is set.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        /// <summary>
        /// Returns sub-warehouse rows for the sync window given by lastSyncDate and fullSync, which
        /// go to SyncDatabase unchanged; this method is the template that the other actions in this
        /// class repeat with a different query and response type.
        /// </summary>
        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetSubWarehouse")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetSubWarehouse(DateTime lastSyncDate, bool fullSync)
        {
            // The response object is created before the try so that the success path, the empty
            // path and the catch all fill the same instance, which is always returned at the end.
            var resp = new JsonSyncSubWarehouse();
            // The logger is built outside the try, so an exception while reading the remote
            // address, username or user service escapes the catch below and this action returns no
            // JsonResult.
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetSubWarehouse" };

            try
            {
                // The caller's lastSyncDate and fullSync go to the query unchanged; how the sync
                // window is chosen is decided entirely inside SyncDatabase.
                var data = await SyncDatabase.GetSubWarehouses(lastSyncDate, fullSync);

                // A null result and an empty result are handled alike, so the caller cannot tell
                // "nothing changed" from "no data at all"; both come back with Success false.
                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // Every row's creator is reported as user id 1 no matter who created it,
                        // so the caller never sees the server's own user ids.
                        d.CreatedBy = 1;
                        // The nullable audit fields keep their null-ness and lose their value: for
                        // example DeactivatedBy 42 becomes 1, while a null DeactivatedBy stays
                        // null, so "was deactivated" still shows.
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // The rows are copied into a list so the response holds a concrete collection
                    // for serialisation rather than the query's enumerable.
                    resp.SubWarehouses = data.ToList();

                    // Success is set only after the rows are attached, so any exception thrown
                    // during the rewrite loop leaves Success false and the catch fills Message.
                    resp.Success = true;
                }
                else
                {
                    // Success false here is not an error; the caller must read Message to tell an
                    // empty result from a failure.
                    resp.Success = false;
                    resp.Message = "No sub warehouse found";
                }
            }
            catch (Exception ex)
            {
                // The exception's message text is returned to the caller as Message, whether or
                // not debug mode is on.
                resp.Success = false;
                resp.Message = ex.Message;

                // The error is written to the log only when the user's company has EnableDebugMode
                // set; otherwise the Message in the response is the only trace of the failure.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // The compression switch is checked after the try/catch, so success, empty and error
            // responses are all encoded in the same way for a given setting.
            if (SyncDatabase.CompressedTransmission)
            {
                // With compression on, the body is whatever CompressionHelper.CompressJson
                // produces from the response, not the response object, so the caller has to match
                // this setting to decode it.
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetZone")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetZone(DateTime lastSyncDate, bool fullSync)
        {
            // Zones use their own response type with a Zones list; the flow otherwise matches
            // GetSubWarehouse.
            var resp = new JsonSyncZone();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetZone" };

            try
            {
                // The same lastSyncDate and fullSync pair decides which zones are sent, so a
                // caller that syncs several tables in turn can use one window for all of them.
                var data = await SyncDatabase.GetZones(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // Zone audit fields get the same rewrite: CreatedBy is always 1, and
                        // UpdatedBy and DeactivatedBy become 1 only where they held a value.
                        d.CreatedBy = 1;
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // Only the list of zones is sent back; no count or sync timestamp is added by
                    // this action.
                    resp.Zones = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    // This message is the only thing that marks which table came back empty when
                    // several sync calls fail together.
                    resp.Success = false;
                    resp.Message = "No zone found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // The compression decision comes from SyncDatabase, not from the request, so a caller
            // cannot ask for one form or the other.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetZoneExt")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetZoneExt(DateTime lastSyncDate, bool fullSync)
        {
            // Zone extensions are fetched into their own response type with a ZoneExts list.
            var resp = new JsonSyncZoneExt();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetZoneExt" };

            try
            {
                // Extension rows use the same sync window parameters as the zones they extend.
                var data = await SyncDatabase.GetZoneExts(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    // Unlike the zone rows, extension rows go out as returned, with no audit-id
                    // rewrite, so any such fields they carry reach the caller unchanged.
                    resp.ZoneExts = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    // An empty extension set is reported as Success false even when the matching
                    // zones exist.
                    resp.Success = false;
                    resp.Message = "No zone extension found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetVehicle")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetVehicle(DateTime lastSyncDate, bool fullSync)
        {
            // Vehicles follow the GetSubWarehouse flow with their own response type and a Vehicles
            // list.
            var resp = new JsonSyncVehicle();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetVehicle" };

            try
            {
                // Vehicle rows come from SyncDatabase.GetVehicles using the caller's window
                // unchanged.
                var data = await SyncDatabase.GetVehicles(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // Vehicle audit ids are rewritten to 1 in the same way, with null
                        // UpdatedBy and DeactivatedBy kept as null.
                        d.CreatedBy = 1;
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // The rewritten rows are copied into the Vehicles list that the caller
                    // receives.
                    resp.Vehicles = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No vehicle found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // The vehicle response is encoded by the same compression rule as every other action
            // here.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetVehicleExt")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetVehicleExt(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncVehicleExt();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetVehicleExt" };

            try
            {
                // Vehicle extensions are read with the same window, separately from the vehicles
                // themselves.
                var data = await SyncDatabase.GetVehicleExts(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    // As with zone extensions, no audit-id rewrite happens, so rows are attached
                    // exactly as the query returned them.
                    resp.VehicleExts = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No vehicle extension found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // Encoding follows the same CompressedTransmission setting.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetParentModule")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetParentModule(DateTime lastSyncDate, bool fullSync)
        {
            // Parent modules and plain modules share the JsonSyncModule response type, so the
            // caller tells them apart only by which endpoint it called.
            var resp = new JsonSyncModule();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetParentModule" };

            try
            {
                // Parent modules come from their own query, GetParentModules, not from GetModules.
                var data = await SyncDatabase.GetParentModules(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // The audit rewrite here matches the other tables: CreatedBy is set to 1,
                        // and UpdatedBy and DeactivatedBy become 1 only when they are not null.
                        d.CreatedBy = 1;
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // Parent modules go into the same Modules property that GetModule fills.
                    resp.Modules = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    // This message is the only part of the response that shows the request was for
                    // parent modules rather than modules.
                    resp.Message = "No parent module found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetModule")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetModule(DateTime lastSyncDate, bool fullSync)
        {
            // Builds the same JsonSyncModule response as GetParentModule, filled from a different
            // query.
            var resp = new JsonSyncModule();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetModule" };

            try
            {
                // GetModules supplies the module rows; together with GetParentModule this gives
                // the caller both module sets through one response shape.
                var data = await SyncDatabase.GetModules(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        d.CreatedBy = 1;
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // The module rows, with rewritten audit ids, fill the Modules list.
                    resp.Modules = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No module found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetAction")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetAction(DateTime lastSyncDate, bool fullSync)
        {
            // Actions use their own response type with an Actions list.
            var resp = new JsonSyncAction();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetAction" };

            try
            {
                // Action rows come from GetActions using the caller's window unchanged.
                var data = await SyncDatabase.GetActions(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // Only CreatedBy and UpdatedBy are rewritten for actions; DeactivatedBy is
                        // left as returned.
                        d.CreatedBy = 1;
                        // A non-null UpdatedBy becomes 1, so for example an action last updated by
                        // user 17 is sent with UpdatedBy 1, while a null stays null.
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    resp.Actions = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No action found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }

        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetPrinter")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetPrinter(DateTime lastSyncDate, bool fullSync)
        {
            // Printers follow the same pattern with their own response type and a Printers list.
            var resp = new JsonSyncPrinter();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPrinter" };

            try
            {
                // Printer rows come from GetPrinters with the caller's lastSyncDate and fullSync.
                var data = await SyncDatabase.GetPrinters(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // Printer audit ids get the same rewrite as the other tables, keeping null
                        // for rows never updated or deactivated.
                        d.CreatedBy = 1;
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // The rewritten printer rows fill the Printers list.
                    resp.Printers = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No printer found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // Printer responses are encoded by the same compression rule.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Cyrivel.Api.Middleware.Authorize]
        [Swashbuckle.AspNetCore.Annotations.SwaggerOperation(Summary = "API to login and retrieve token")]  //The label the API explorer will display
        [Route("GetPrintingTemplate")]  //Incoming request API route
        [ApiExplorerSettings(IgnoreApi = IgnoreApi)]    //Exclude from API explorer
        [HttpGet]
        public async Task<JsonResult> GetPrintingTemplate(DateTime lastSyncDate, bool fullSync)
        {
            // Printing templates are read through GetPrinterTemplates and returned in the
            // PrintTemplates list of their own response type.
            var resp = new JsonSyncPrintingTemplate();
            LogHelper Logger = new LogHelper { Controller = "RemoteApi", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "GetPrintingTemplate" };

            try
            {
                // The query name differs from the route name; this action reads from
                // GetPrinterTemplates.
                var data = await SyncDatabase.GetPrinterTemplates(lastSyncDate, fullSync);

                if (data != null && data.ToList().Count != 0)
                {
                    foreach (var d in data)
                    {
                        // Template audit ids are rewritten like the other tables: CreatedBy is
                        // always 1, and the nullable fields are 1 or null.
                        d.CreatedBy = 1;
                        d.DeactivatedBy = d.DeactivatedBy == null ? null : 1;
                        d.UpdatedBy = d.UpdatedBy == null ? null : 1;
                    }

                    // Templates are attached under PrintTemplates, the property the caller must
                    // read for this endpoint.
                    resp.PrintTemplates = data.ToList();

                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No printing template found";
                }
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + ex.Message + "]");
                }
            }

            // As with every other action here, success, empty and error responses alike pass
            // through the same compression check before being returned.
            if (SyncDatabase.CompressedTransmission)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }
    }
}
