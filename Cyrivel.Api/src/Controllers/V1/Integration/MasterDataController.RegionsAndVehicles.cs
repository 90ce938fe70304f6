/*
 * Exposes HTTP endpoints on the MasterData controller that create, read, update and delete regions
 * and vehicles, and create and read vendors. Every action follows one template. It builds a
 * LogHelper tagged with a controller label, the client IP, the username and the action, and logs
 * the incoming request when the caller's company has EnableDebugMode set. It then checks API
 * access through AclHelper.hasApiAccess and hands the work to a static MasterDataRegion,
 * MasterDataVehicle or MasterDataVendor method. Write actions collect one DetailedResponseFormat
 * per record or failure in a JsonDetailedResponse, while read actions return the listing object
 * produced by the logic class. Exceptions inside the try are caught and reported in the body, so
 * those paths still return a JSON result.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Threading.Tasks;


namespace Cyrivel.Api.Controllers.V1.Integration
{
    public partial class MasterDataController : ControllerBase
    {
        /// <summary>
        /// POST Regions creates each region in the body in turn, awaiting one
        /// MasterDataRegion.Create call per record with the caller's user id and company id. A
        /// record that fails inside Create only marks its own entry, and the loop goes on to the
        /// next one. An exception stops the remaining records instead. For example, three regions
        /// where the second is rejected produce three entries, and only the middle one has Success
        /// false.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("Regions")]
        [HttpPost]
        public async Task<JsonResult> CreateRegions(JsonRegion data)
        {
            // The outcomes travel in resp.responseDetail, one entry per processed record or one
            // entry for a rejection, so clients read that list rather than a single flag.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // This first instance is never added to the list. Each branch assigns a fresh object
            // before adding it, so no two entries share one reference.
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            // The logger is built outside the try, so a failure while reading the connection or
            // the user service here is not turned into a response entry by the catch below.
            LogHelper Logger = new LogHelper() { Controller = "Regions API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                // The request is logged up front only for companies with debug mode on, and this
                // happens before the access check, so denied calls are recorded too.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Regions.Count + "]", null);
                }

                // Access is decided from the username, company id, the "Access" action name, a
                // controller type name and the client IP. A false result adds a single
                // "Unauthenticated access!" entry and creates nothing.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty Regions list gives a single "No data!" entry with no
                    // Identifier, and Create is never called.
                    if (data != null && data.Regions.Count > 0)
                    {
                        foreach (RegionFormat record in data.Regions)
                        {
                            // Records are awaited one after another, so they are created in the
                            // order they appear in the request body.
                            JsonDefaultResponse sResp = await MasterDataRegion.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            // A new entry is needed for every record. Reusing detResp would add
                            // the same object several times, and every entry would show the last
                            // record's result.
                            detResp = new DetailedResponseFormat();
                            // The record's Code is echoed as Identifier so the caller can match
                            // each result to the record it sent.
                            detResp.Identifier = record.Code;
                            detResp.Success = sResp.Success;
                            detResp.Message = sResp.Message;
                            resp.responseDetail.Add(detResp);

                            // Per-record outcomes are logged whether or not debug mode is on.
                            Logger.Log(_userService.GetUserCompanyId(), "Create", sResp.Message, null);

                        }
                    }
                    else
                    {
                        // This entry carries no Identifier because there is no record to attribute
                        // it to.
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        detResp.Message = "No data!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
                    }
                }
                else
                {
                    // Denial is reported in the body only. The returned JsonResult carries no
                    // special status code.
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // Entries already added for earlier records stay in the list, so a mid-batch
                // exception returns the partial results followed by one error entry built from
                // LogHelper.GetExceptionMessage.
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
            }

            // No StatusCode is set on the JsonResult, so ASP.NET Core answers 200 on every path
            // that reaches this line, and clients must inspect Success in each entry.
            return new JsonResult(resp);
        }

        /// <summary>
        /// GET Regions passes the optional code and isactive filters and the offset and limit
        /// paging values to MasterDataRegion.Read, and that method's listing becomes the response.
        /// Offset and limit default to 0, and Read decides what a zero limit means. For example,
        /// Regions?isactive=true&amp;offset=20&amp;limit=10 calls Read(null, true, 20, 10).
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("Regions")]
        [HttpGet]
        public async Task<JsonResult> ReadRegions(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // The empty listing exists so the denial and exception branches have an object to set
            // Success and Message on. On success it is replaced by the object Read returns.
            JsonRegionListing resp = new JsonRegionListing();
            LogHelper Logger = new LogHelper() { Controller = "Regions API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Missing query values are concatenated as empty text, because a null string
                    // and a null bool? both add nothing in string concatenation.
                    Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Whatever Read returns, including its own Success and Message, is passed to
                    // the client as-is.
                    resp = await MasterDataRegion.Read(code, isactive, offset, limit);

                    // The Message of the listing returned by Read is what gets logged for a
                    // successful access.
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // The catch overwrites Success and Message on whatever resp holds at that moment,
                // leaving any other fields of that object untouched.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT Regions mirrors CreateRegions record for record, but it calls
        /// MasterDataRegion.Update with only the caller's user id. One entry is returned per
        /// record, keyed by its Code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("Regions")]
        [HttpPut]
        public async Task<JsonResult> UpdateRegions(JsonRegion data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper() { Controller = "Regions API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // As in the create action, this debug count is written before the access check
                    // and the empty-body check.
                    Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Regions.Count + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty list is rejected the same way as a null body, so a PUT with zero
                    // regions reports "No data!" rather than an empty success.
                    if (data != null && data.Regions.Count > 0)
                    {
                        foreach (RegionFormat record in data.Regions)
                        {
                            // Unlike Create, Update receives no company id. Any company scoping of
                            // the update happens inside MasterDataRegion.
                            JsonDefaultResponse sResp = await MasterDataRegion.Update(record, _userService.GetUserId());

                            detResp = new DetailedResponseFormat();
                            // Code is both the identifier echoed back and a field of the record
                            // passed to Update.
                            detResp.Identifier = record.Code;
                            detResp.Success = sResp.Success;
                            detResp.Message = sResp.Message;
                            resp.responseDetail.Add(detResp);

                            // One log line is written per updated record, carrying the message
                            // Update returned.
                            Logger.Log(_userService.GetUserCompanyId(), "Update", sResp.Message, null);

                        }
                    }
                    else
                    {
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        detResp.Message = "No data!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Update", detResp.Message, null);
                    }
                }
                else
                {
                    // Nothing is updated when access is denied. The response holds only this
                    // entry.
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Update", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // An exception from one Update call skips all later records. Their codes do not
                // appear in the response.
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Update", detResp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// DELETE Regions removes a single region named by the code query parameter and returns a
        /// one-entry JsonDetailedResponse in the same shape as the batch actions.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("Regions")]
        [HttpDelete]
        public async Task<JsonResult> DeleteRegions(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper() { Controller = "Regions API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The raw code is logged, and a missing value appears as empty text.
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // String.IsNullOrEmpty rejects only null and "", so a whitespace-only code is
                    // still passed to MasterDataRegion.Delete.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // Delete receives the code and the caller's user id. Whether the region
                        // exists is reported back through sResp.Success and sResp.Message.
                        JsonDefaultResponse sResp = await MasterDataRegion.Delete(code, _userService.GetUserId());

                        detResp = new DetailedResponseFormat();
                        // The requested code becomes the Identifier, matching how the batch
                        // actions use record.Code.
                        detResp.Identifier = code;
                        detResp.Success = sResp.Success;
                        detResp.Message = sResp.Message;
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Delete", sResp.Message, null);
                    }
                    else
                    {
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        // This message is distinct from "No data!" so clients can tell a missing
                        // delete key apart from an empty batch body.
                        detResp.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Delete", detResp.Message, null);
                    }
                }
                else
                {
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Delete", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // As in the other write actions, an exception becomes a single entry with no
                // Identifier.
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Delete", detResp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// POST Vehicles follows the region create flow record for record, calling
        /// MasterDataVehicle.Create with the caller's user id and company id. The log label is
        /// "Vehicles API".
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("Vehicles")]
        [HttpPost]
        public async Task<JsonResult> CreateVehicles(JsonVehicle data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper() { Controller = "Vehicles API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The count comes from data.Vehicles and is logged only in debug mode, before
                    // any access or content check.
                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Vehicles.Count + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty Vehicles list yields one "No data!" entry and no
                    // Create calls.
                    if (data != null && data.Vehicles.Count > 0)
                    {
                        foreach (VehicleFormat record in data.Vehicles)
                        {
                            // Each vehicle is awaited in request order. A failed record is
                            // reported in its entry, and the remaining records are still
                            // attempted.
                            JsonDefaultResponse sResp = await MasterDataVehicle.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            detResp = new DetailedResponseFormat();
                            // Each vehicle's Code is echoed so results can be matched to the
                            // input.
                            detResp.Identifier = record.Code;
                            detResp.Success = sResp.Success;
                            detResp.Message = sResp.Message;
                            resp.responseDetail.Add(detResp);

                            // Per-record results are logged on every call, independent of debug
                            // mode.
                            Logger.Log(_userService.GetUserCompanyId(), "Create", sResp.Message, null);

                        }
                    }
                    else
                    {
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        detResp.Message = "No data!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
                    }
                }
                else
                {
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // Vehicles processed before an exception keep their entries, and one error entry
                // is appended after them.
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// GET Vehicles forwards code, isactive, offset and limit unchanged to
        /// MasterDataVehicle.Read and returns that listing as the body.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("Vehicles")]
        [HttpGet]
        public async Task<JsonResult> ReadVehicles(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // This placeholder listing only survives on the denial and exception paths. A
            // successful read replaces it.
            JsonVehicleListing resp = new JsonVehicleListing();
            LogHelper Logger = new LogHelper() { Controller = "Vehicles API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Paging and filtering are applied entirely by MasterDataVehicle.Read. This
                    // action does not validate offset or limit, so negative values are passed
                    // through.
                    resp = await MasterDataVehicle.Read(code, isactive, offset, limit);

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
                }
                else
                {
                    // The access check only sets Success and Message. Every other listing field
                    // keeps whatever the new JsonVehicleListing holds.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // The exception text is placed in Message with Success false.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT Vehicles updates each vehicle in turn through MasterDataVehicle.Update, passing only
        /// the caller's user id, and returns one entry per record keyed by Code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("Vehicles")]
        [HttpPut]
        public async Task<JsonResult> UpdateVehicles(JsonVehicle data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper() { Controller = "Vehicles API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Vehicles.Count + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.Vehicles.Count > 0)
                    {
                        foreach (VehicleFormat record in data.Vehicles)
                        {
                            // The calls are sequential, so a later record in the same request sees
                            // the effect of earlier updates.
                            JsonDefaultResponse sResp = await MasterDataVehicle.Update(record, _userService.GetUserId());

                            detResp = new DetailedResponseFormat();
                            // The Code from the request body is reported as the Identifier for
                            // this vehicle's result.
                            detResp.Identifier = record.Code;
                            detResp.Success = sResp.Success;
                            detResp.Message = sResp.Message;
                            resp.responseDetail.Add(detResp);

                            Logger.Log(_userService.GetUserCompanyId(), "Update", sResp.Message, null);

                        }
                    }
                    else
                    {
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        // An empty or missing list is answered with a single "No data!" entry.
                        detResp.Message = "No data!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Update", detResp.Message, null);
                    }
                }
                else
                {
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Update", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // Vehicles after the one that threw are not attempted and do not appear in
                // responseDetail.
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Update", detResp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// DELETE Vehicles removes one vehicle by its code query parameter and reports the outcome
        /// as a single entry.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("Vehicles")]
        [HttpDelete]
        public async Task<JsonResult> DeleteVehicles(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper() { Controller = "Vehicles API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only null or empty codes are blocked here. Any other string, including
                    // whitespace, goes to MasterDataVehicle.Delete.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // The caller's user id is passed along with the code. Success and Message
                        // come straight from the logic class.
                        JsonDefaultResponse sResp = await MasterDataVehicle.Delete(code, _userService.GetUserId());

                        detResp = new DetailedResponseFormat();
                        // The requested code is echoed even when the delete fails, so the client
                        // sees which code was refused.
                        detResp.Identifier = code;
                        detResp.Success = sResp.Success;
                        detResp.Message = sResp.Message;
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Delete", sResp.Message, null);
                    }
                    else
                    {
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        // A rejected code is logged like every other outcome.
                        detResp.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Delete", detResp.Message, null);
                    }
                }
                else
                {
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Delete", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Delete", detResp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// POST Vendors applies the batch-create pattern to vendors, calling
        /// MasterDataVendor.Create per record with the caller's user id and company id. It returns
        /// one entry per vendor, keyed by its Code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("Vendors")]
        [HttpPost]
        public async Task<JsonResult> CreateVendors(JsonVendors data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat detResp = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper() { Controller = "Vendors API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The incoming vendor count is logged in debug mode before validation.
                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Vendors.Count + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty Vendors list yields a single "No data!" entry.
                    if (data != null && data.Vendors.Count > 0)
                    {
                        foreach (VendorFormat record in data.Vendors)
                        {
                            // Vendors are created one at a time in request order. A record-level
                            // failure does not stop the loop.
                            JsonDefaultResponse sResp = await MasterDataVendor.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            detResp = new DetailedResponseFormat();
                            // Each vendor's Code is reported back as the Identifier of its entry.
                            detResp.Identifier = record.Code;
                            detResp.Success = sResp.Success;
                            detResp.Message = sResp.Message;
                            resp.responseDetail.Add(detResp);

                            Logger.Log(_userService.GetUserCompanyId(), "Create", sResp.Message, null);

                        }
                    }
                    else
                    {
                        detResp = new DetailedResponseFormat();
                        detResp.Success = false;
                        detResp.Message = "No data!";
                        resp.responseDetail.Add(detResp);

                        Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
                    }
                }
                else
                {
                    detResp = new DetailedResponseFormat();
                    detResp.Success = false;
                    detResp.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(detResp);

                    Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // An exception keeps the entries already added and appends one entry holding the
                // exception message.
                detResp = new DetailedResponseFormat();
                detResp.Success = false;
                detResp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(detResp);

                Logger.Log(_userService.GetUserCompanyId(), "Create", detResp.Message, null);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// GET Vendors returns the listing from MasterDataVendor.Read for the given code, isactive,
        /// offset and limit. Failures are reported through Success and Message on a
        /// JsonVendorListing.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("Vendors")]
        [HttpGet]
        public async Task<JsonResult> ReadVendors(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // The placeholder listing is replaced on a successful read and kept only on the denial
            // and exception paths.
            JsonVendorListing resp = new JsonVendorListing();
            LogHelper Logger = new LogHelper() { Controller = "Vendors API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Access.ToString(), ControllerType.MasterDataRegion.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Filters and paging go unchanged to MasterDataVendor.Read, which decides how
                    // a zero limit or a null isactive is handled.
                    resp = await MasterDataVendor.Read(code, isactive, offset, limit);

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
                }
            }
            catch (Exception ex)
            {
                // Success false with the exception text in Message is returned in the vendor
                // listing shape, so clients parse one body type on every path.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message, null);
            }

            return new JsonResult(resp);
        }


    }
}
