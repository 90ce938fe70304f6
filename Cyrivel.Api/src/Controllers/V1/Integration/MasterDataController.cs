/*
 * Exposes HTTP endpoints under api/v1/Integration/MasterData that list raw RFID readings, create,
 * list, update and delete bins and brands, and create countries. Every action runs the same
 * sequence: build a LogHelper stamped with the controller label, client IP and username;
 * optionally log the incoming request when the caller's company has debug mode on; ask AclHelper
 * whether this user, company and IP hold the needed right; then hand the work to a MasterData*
 * static class. Each outcome, whether success, denial, empty input or exception, is written to the
 * log and to the JSON body. Write endpoints answer with one detail entry per record, and read
 * endpoints return the listing object produced by the logic class.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using JsonDataClass.Standard;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using SwaggerTagAttribute = Cyrivel.Api.Middleware.SwaggerTagAttribute;
using System;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    /// <summary>
    /// Operations about Masterdata
    /// </summary>
    [Route("api/v1/Integration/[controller]")]
    [ApiController]
    [SwaggerTag(2)]
    public partial class MasterDataController : ControllerBase
    {

        #region Constructors
        /// <summary>
        /// Request-scoped source of the caller's identity. Each action calls it repeatedly for the
        /// username, company, company id and user id, rather than caching these values in locals.
        /// </summary>
        private readonly IUserService _userService;

        /// <summary>
        /// Receives the user service through ASP.NET Core dependency injection; no other state is
        /// set here.
        /// </summary>
        public MasterDataController(IUserService userService)
        {
            _userService = userService;
        }
        #endregion

        #region RFID Raw
        /// <summary>
        /// Read
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("RawData")]
        [SwaggerOperation(Summary = "Read")]
        public async Task<JsonResult> ReadRfidRaw()
        {
            // Stays as the response when access is denied or an exception is thrown before the
            // read returns. In those cases only Success and Message are set on it.
            JsonRfidRawListing resp = new JsonRfidRawListing();
            // The controller label, IP, username and action given here are used by every Log call
            // in this method, so each call only supplies the company id, action name and message.
            LogHelper Logger = new LogHelper()
            {
                Controller = "Rfid Raw API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Read.ToString()
            };
            try
            {
                // The ACL lookup takes username, company id, action type, controller type and
                // client IP. The right it checks is passed as enum names turned into strings, so
                // renaming an enum member changes the key being checked.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.API.ToString(), ControllerType.Rfid_Raw_API.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Replaces the empty listing created above with the object built by
                    // MasterDataRfidRaw.Read. Success and Message then come from that call.
                    resp = await MasterDataRfidRaw.Read();
                    // The read's own Message is what gets logged, so the log shows whatever
                    // outcome text the logic layer chose.
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
                }
                else
                {
                    // A denied caller still receives a JSON body rather than an HTTP error.
                    // Success is false and the message is fixed text.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
                }
            }
            catch (Exception exc)
            {
                resp.Success = false;
                // The exception is converted to text by LogHelper.GetExceptionMessage. The same
                // text goes to the caller and to the log.
                resp.Message = LogHelper.GetExceptionMessage(exc);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
            }
            // JsonResult is created without a status code, so the caller reads success or failure
            // from the Success and Message fields in the body, not from the HTTP status.
            return new JsonResult(resp);
        }
        #endregion
        #region Bins
        /// <summary>
        /// Create
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("Bins")]
        [SwaggerOperation(Summary = "Create")]
        public async Task<JsonResult> CreateBins(JsonDataClass.HHT.JsonBin data)
        {
            // Collects one DetailedResponseFormat per outcome in responseDetail. It is created
            // before the try, so entries added before an exception remain in the returned body.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            // This first instance is never added to the list. Every path below assigns a fresh
            // object before filling it in.
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Bin API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Create.ToString()
            };
            try
            {
                // Reads the company record for the current user. Its EnableDebugMode flag decides
                // whether the request itself is logged before any access check runs.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only the number of bins is logged, not their contents. A batch of 3 bins
                    // logs "Incoming API [Total Data Count: 3]".
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), $"Incoming API [Total Data Count: {data.Bin.Count}]", null);
                }

                // The writes in this file (bins, brands, countries) check the MasterData Update
                // right; its reads (bins, brands, raw readings) check the Rfid_Raw_API right.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A missing body and an empty Bin list both lead to the single "No data!"
                    // entry below.
                    if ((data != null) && (data.Bin.Count > 0))
                    {
                        // Records are awaited one after another, so responseDetail keeps the same
                        // order as the request's Bin list and entries can be matched to records by
                        // position as well as by Code.
                        foreach (var record in data.Bin)
                        {
                            // Bin creation receives only the caller's user id. Unlike brand
                            // creation, no company id is passed.
                            var process = await MasterDataBin.Create(record, _userService.GetUserId());

                            // A new object is made for each record. Reusing one instance would
                            // make every list entry point to the same object and show only the
                            // last record's result.
                            respDetails = new DetailedResponseFormat();
                            // The bin Code is echoed as the identifier so the caller can tell
                            // which record each Success and Message belong to.
                            respDetails.Identifier = record.Code;
                            respDetails.Success = process.Success;
                            respDetails.Message = process.Message;
                            resp.responseDetail.Add(respDetails);

                            // Writes one log entry per record, so a batch of N bins produces N log
                            // lines plus the optional debug line.
                            Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), process.Message, null);
                        }
                    }
                    else
                    {
                        // This entry has no Identifier because there is no record to point to. The
                        // response then holds exactly one entry.
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "No data!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    // A denied request gets a single entry and no record is processed, whatever
                    // the batch size.
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // The exception entry is added after the entries for records already handled. If
                // the second of three bins throws, the body holds the first bin's result followed
                // by the exception message, and the third bin is never attempted.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
            }
            // Partial success is possible: some entries may have Success true and others false in
            // the same response.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Read
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("Bins")]
        [SwaggerOperation(Summary = "Read")]
        public async Task<JsonResult> ReadBins(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // Returned unchanged on denial or exception apart from Success and Message. Any
            // listing data it holds comes only from MasterDataBin.Read.
            JsonBinListing resp = new JsonBinListing();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Bin API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Read.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // A null isactive prints as an empty string, because Nullable<bool>.ToString
                    // returns "" when there is no value. For example, code "B1" with no filter
                    // logs "Code: B1 isactive:  offset: 0 limit: 0".
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), $"Incoming API [Code: {code} isactive: {isactive.ToString()} offset: {offset.ToString()} limit: {limit.ToString()}]", null);
                }

                // The same right guards the raw RFID listing, so a caller allowed to read raw data
                // can also list bins and brands.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.API.ToString(), ControllerType.Rfid_Raw_API.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // code, isactive, offset and limit are forwarded unchanged. When the caller
                    // omits offset and limit, both arrive as 0, and MasterDataBin.Read decides
                    // what that means.
                    resp = await MasterDataBin.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
                }
            }
            catch (Exception exc)
            {
                // If Read succeeded but the log call after it threw, the listing returned by Read
                // is kept and only its Success and Message are overwritten here.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(exc);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Update
        /// </summary>
        [Authorize]
        [HttpPut]
        [Route("Bins")]
        [SwaggerOperation(Summary = "Update")]
        public async Task<JsonResult> UpdateBins(JsonDataClass.HHT.JsonBin data)
        {
            // The flow matches CreateBins, but each record goes to MasterDataBin.Update, and the
            // debug and outcome logs are tagged with the Update action.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Bin API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Update.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs only the batch size, as in create. A batch of 5 bins logs "Total Data
                    // Count: 5".
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), $"Incoming API [Total Data Count: {data.Bin.Count}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Again, a null body and an empty list are handled the same way, with one "No
                    // data!" entry.
                    if ((data != null) && (data.Bin.Count > 0))
                    {
                        foreach (var record in data.Bin)
                        {
                            // Each bin update receives the record and the caller's user id, and is
                            // awaited before the next record starts.
                            var process = await MasterDataBin.Update(record, _userService.GetUserId());

                            respDetails = new DetailedResponseFormat();
                            // The bin Code identifies which record each result belongs to in a
                            // response that may hold many results.
                            respDetails.Identifier = record.Code;
                            respDetails.Success = process.Success;
                            respDetails.Message = process.Message;
                            resp.responseDetail.Add(respDetails);

                            Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), process.Message, null);
                        }
                    }
                    else
                    {
                        // No Identifier is set here because no record exists to reference.
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "No data!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    // A denial adds a single entry and skips every record.
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // Entries for bins updated before the exception stay ahead of this one in
                // responseDetail.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), respDetails.Message, null);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Delete
        /// </summary>
        [Authorize]
        [HttpDelete]
        [Route("Bins")]
        [SwaggerOperation(Summary = "Delete")]
        public async Task<JsonResult> DeleteBins(string code, string warehouse, string entity)
        {
            // Deletes a single bin per call. code, warehouse and entity come from the query
            // string, not from a body.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Bin API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Delete.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Only code goes into the debug line. The warehouse and entity values are not
                    // logged.
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), $"Incoming API [Code: {code}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only code is required. IsNullOrEmpty rejects null and "", but a value of
                    // spaces such as "  " passes on to the logic layer.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // warehouse and entity are passed exactly as received, including null when
                        // the caller leaves them out. MasterDataBin.Delete decides how they narrow
                        // the match.
                        var process = await MasterDataBin.Delete(code, warehouse, entity, _userService.GetUserId());

                        respDetails = new DetailedResponseFormat();
                        // Echoes the requested code, so the single entry shows which bin the
                        // outcome refers to.
                        respDetails.Identifier = code;
                        respDetails.Success = process.Success;
                        respDetails.Message = process.Message;
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), process.Message, null);
                    }
                    else
                    {
                        // This entry carries no Identifier, since code was empty or missing.
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    // The denial entry is the only entry in the response, and nothing is deleted.
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // At most one entry precedes this one: the delete result, if the exception came
                // from the log call after it.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), respDetails.Message, null);
            }
            return new JsonResult(resp);
        }
        #endregion
        #region Brands
        /// <summary>
        /// Create
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("Brands")]
        [SwaggerOperation(Summary = "Create")]
        public async Task<JsonResult> CreateBrands(JsonBrand data)
        {
            // Same batch pattern as bins, but it reads the Brands list of a JsonBrand body and
            // logs under the "Brands API" label.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Brands API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Create.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the brand count before the access check, so denied requests are also
                    // recorded when debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), $"Incoming API [Total Data Count: {data.Brands.Count}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A missing body or an empty Brands list produces one "No data!" entry and no
                    // calls to MasterDataBrand.
                    if ((data != null) && (data.Brands.Count > 0))
                    {
                        foreach (var record in data.Brands)
                        {
                            // Brand creation is the only write here that also passes the caller's
                            // company id alongside the user id.
                            var process = await MasterDataBrand.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            respDetails = new DetailedResponseFormat();
                            // The brand Code is copied as the identifier of each result entry.
                            respDetails.Identifier = record.Code;
                            respDetails.Success = process.Success;
                            respDetails.Message = process.Message;
                            resp.responseDetail.Add(respDetails);

                            Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), process.Message, null);
                        }
                    }
                    else
                    {
                        // This single failure entry has no Identifier.
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "No data!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // Results for brands created before the exception remain in the response, followed
                // by this entry.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Read
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("Brands")]
        [SwaggerOperation(Summary = "Read")]
        public async Task<JsonResult> ReadBrands(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // Filled by MasterDataBrand.Read on success. Otherwise only Success and Message are
            // set on this empty listing.
            JsonBrandListing resp = new JsonBrandListing();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Brands API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Read.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Same debug format as the bin listing. A request with isactive=true, offset
                    // 10 and limit 20 logs "isactive: True offset: 10 limit: 20".
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), $"Incoming API [Code: {code} isactive: {isactive.ToString()} offset: {offset.ToString()} limit: {limit.ToString()}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.API.ToString(), ControllerType.Rfid_Raw_API.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The query values go to the logic layer unchanged. Brand filtering and paging
                    // are done there, not in this controller.
                    resp = await MasterDataBrand.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
                }
            }
            catch (Exception exc)
            {
                // Overwrites Success and Message even when Read had already produced a listing.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(exc);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Read.ToString(), resp.Message, null);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Update
        /// </summary>
        [Authorize]
        [HttpPut]
        [Route("Brands")]
        [SwaggerOperation(Summary = "Update")]
        public async Task<JsonResult> UpdateBrands(JsonBrand data)
        {
            // Mirrors CreateBrands but calls MasterDataBrand.Update for each record.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Brands API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Update.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), $"Incoming API [Total Data Count: {data.Brands.Count}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if ((data != null) && (data.Brands.Count > 0))
                    {
                        foreach (var record in data.Brands)
                        {
                            // Unlike brand creation, the update receives only the user id and no
                            // company id.
                            var process = await MasterDataBrand.Update(record, _userService.GetUserId());

                            respDetails = new DetailedResponseFormat();
                            // The brand Code identifies each result, in the same order as the
                            // request list.
                            respDetails.Identifier = record.Code;
                            respDetails.Success = process.Success;
                            respDetails.Message = process.Message;
                            resp.responseDetail.Add(respDetails);

                            Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), process.Message, null);
                        }
                    }
                    else
                    {
                        // One "No data!" entry with no Identifier.
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "No data!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // The exception entry is appended after any per-record results already collected.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Update.ToString(), respDetails.Message, null);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Delete
        /// </summary>
        [Authorize]
        [HttpDelete]
        [Route("Brands")]
        [SwaggerOperation(Summary = "Delete")]
        public async Task<JsonResult> DeleteBrands(string code)
        {
            // Deletes one brand per call by code, which comes from the query string.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Brands API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Delete.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), $"Incoming API [Code: {code}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Spaces-only codes pass this check, because IsNullOrEmpty does not trim.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // Only the code and the caller's user id reach MasterDataBrand.Delete.
                        var process = await MasterDataBrand.Delete(code, _userService.GetUserId());

                        respDetails = new DetailedResponseFormat();
                        // The requested code is echoed so the single result can be matched to the
                        // request.
                        respDetails.Identifier = code;
                        respDetails.Success = process.Success;
                        respDetails.Message = process.Message;
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), process.Message, null);
                    }
                    else
                    {
                        // No Identifier is set, since no usable code was given.
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // The exception text becomes the last entry and is also logged.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Delete.ToString(), respDetails.Message, null);
            }
            return new JsonResult(resp);
        }
        #endregion
        #region Countries
        /// <summary>
        /// Create
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("Countries")]
        [SwaggerOperation(Summary = "Create")]
        public async Task<JsonResult> CreateCountries(JsonCountry data)
        {
            // Batch creation for the Countries list of a JsonCountry body, logged under the
            // "Countries API" label. This controller has no read, update or delete endpoints for
            // countries.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat respDetails = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper()
            {
                Controller = "Countries API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = LogHelper.SUBMIT_ACTION.Create.ToString()
            };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs only the number of countries received, before access is checked.
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), $"Incoming API [Total Data Count: {data.Countries.Count}]", null);
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A missing body or an empty Countries list gives the single "No data!" entry.
                    if ((data != null) && (data.Countries.Count > 0))
                    {
                        foreach (var record in data.Countries)
                        {
                            // Country creation receives the record and the user id, with no
                            // company id, and each call is awaited in list order.
                            var process = await MasterDataCountry.Create(record, _userService.GetUserId());

                            respDetails = new DetailedResponseFormat();
                            // The country Code identifies each result entry.
                            respDetails.Identifier = record.Code;
                            respDetails.Success = process.Success;
                            respDetails.Message = process.Message;
                            resp.responseDetail.Add(respDetails);

                            Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), process.Message, null);
                        }
                    }
                    else
                    {
                        respDetails = new DetailedResponseFormat();
                        respDetails.Success = false;
                        respDetails.Message = "No data!";
                        resp.responseDetail.Add(respDetails);
                        Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
                    }
                }
                else
                {
                    // The denial entry is the only one returned, and no country is created.
                    respDetails = new DetailedResponseFormat();
                    respDetails.Success = false;
                    respDetails.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(respDetails);
                    Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
                }
            }
            catch (Exception exc)
            {
                // If the third of four countries throws, the body holds two country results and
                // then this exception entry, and the fourth country is not processed.
                respDetails = new DetailedResponseFormat();
                respDetails.Success = false;
                respDetails.Message = LogHelper.GetExceptionMessage(exc);
                resp.responseDetail.Add(respDetails);
                Logger.Log(_userService.GetUserCompanyId(), LogHelper.SUBMIT_ACTION.Create.ToString(), respDetails.Message, null);
            }
            // The body's responseDetail always contains at least one entry on the paths shown: a
            // per-record result, "No data!", a denial or an exception message.
            return new JsonResult(resp);
        }
        #endregion
    }
}
