/*
 * Handles HTTP create, read, update and delete calls for disposal reasons and entities, plus
 * create and read for entity groups. Each action builds a LogHelper tagged with client IP,
 * username and action. If the caller's company has debug mode on, it logs the incoming request. It
 * then runs an API access check through AclHelper and only afterwards hands the work to the
 * matching MasterData logic class. Write actions return a JsonDetailedResponse whose
 * responseDetail list holds either one DetailedResponseFormat per processed record or a single
 * failure entry; read actions return the listing object built by the logic layer. Exceptions
 * raised inside each try block become a failed entry in the returned JSON rather than escaping the
 * method.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Services;
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Core.Logics;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Api.Middleware;
using Cyrivel.Core.Helpers;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    public partial class MasterDataController : ControllerBase
    {
        //Disposal Reasons
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("DisposalReasons")]
        [HttpPost]
        public async Task<JsonResult> CreateDisposalReasons(JsonDisposalReason data)
        {
            // resp gathers one result row per record. item is reassigned before every Add, so the
            // instance created here is never itself added to the response.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            // The logger's controller name, IP, username and action are fixed here for every log
            // line of this request. Because it is built outside the try, an exception while
            // building it leaves the method instead of becoming a failed row.
            LogHelper Logger = new LogHelper { Controller = "Disposal Reasons API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                // Debug logging is switched per company: only when EnableDebugMode is set is the
                // incoming record count written, for example "Incoming API [Total Data Count: 3]"
                // for a body with three reasons.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", string.Concat("Incoming API [Total Data Count: ", data.DisposalReasons.Count.ToString(), "]")); }

                // AclHelper decides access from username, company id, action name, controller name
                // and client IP; the two enum values are passed as their ToString names.
                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // An empty list is handled like a missing body: it yields a single failed "No
                    // data!" row instead of an empty responseDetail, so callers can tell nothing
                    // was processed.
                    if ((data != null) && (data.DisposalReasons.Count > 0))
                    {
                        // Records are created one at a time, each awaited before the next. A
                        // record whose Create returns a failure gets its own row, and the loop
                        // goes on. If Create throws, the loop stops and the catch appends one
                        // error row. For example, with three records where the second throws, the
                        // response has the first record's row followed by the exception row, and
                        // the third record is never attempted.
                        foreach (var record in data.DisposalReasons)
                        {
                            // Create here takes both the acting user's id and the company id; the
                            // logic layer's result supplies the Success flag and Message copied
                            // below.
                            JsonDefaultResponse rec = await MasterDataDisposalReason.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            item = new DetailedResponseFormat();
                            // The input record's Code becomes the row identifier so the caller can
                            // match each result to its input; the failure rows built outside this
                            // loop carry no identifier.
                            item.Identifier = record.Code;
                            item.Success = rec.Success;
                            item.Message = rec.Message;

                            resp.responseDetail.Add(item);
                            // Each record's outcome message is logged whether or not debug mode is
                            // on, so the log gets one line per processed record.
                            Logger.Log(_userService.GetUserCompanyId(), "Create", rec.Message);
                        }
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        // This row has no Identifier because there is no record to name; Success
                        // false marks the whole request as rejected.
                        item.Message = "No data!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    // Denied access still returns through the normal path with a failed row; this
                    // method sets no HTTP error status of its own.
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                // LogHelper.GetExceptionMessage turns the exception into the text that is both
                // returned to the caller and written to the log.
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
            }

            // JsonResult serializes whichever rows the branches above added; the response body has
            // the same shape on success, denial and error.
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("DisposalReasons")]
        [HttpGet]
        public async Task<JsonResult> ReadDisposalReasons(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // resp starts as an empty listing so the denial and exception branches have an object
            // to mark as failed. On success it is replaced entirely by the logic layer's result.
            JsonDisposalReasonListing resp = new JsonDisposalReasonListing();

            LogHelper Logger = new LogHelper { Controller = "Disposal Reasons API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };

            try
            {
                // isactive is nullable, so when no filter is given it logs as an empty value; a
                // missing code also concatenates as empty, and offset and limit log as 0 when not
                // given in the query string.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", string.Concat("Incoming API [Code: ", code, " isactive: ", isactive.ToString(), " offset: ", offset.ToString(), " limit: ", limit.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // code, isactive, offset and limit pass straight to
                    // MasterDataDisposalReason.Read; what a null filter or a limit of 0 means is
                    // decided there.
                    resp = await MasterDataDisposalReason.Read(code, isactive, offset, limit);

                    // The logged text is whatever message the logic layer set on the listing it
                    // returned.
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // If Read threw, resp is still the empty listing created at the start, because the
                // assignment never ran; only Success and Message are set on it.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("DisposalReasons")]
        [HttpPut]
        public async Task<JsonResult> UpdateDisposalReasons(JsonDisposalReason data)
        {
            // Update follows the same flow as create: one row per submitted record, or a single
            // failure row for an empty body, denial or exception.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Disposal Reasons API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };

            try
            {
                // This uses the same per-company debug switch as create; the logged count is the
                // number of records submitted for update.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", string.Concat("Incoming API [Total Data Count: ", data.DisposalReasons.Count.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // This follows create's rule for an empty list: zero records give exactly one
                    // "No data!" row and no call to the logic layer.
                    if ((data != null) && (data.DisposalReasons.Count > 0))
                    {
                        // Updates run in sequence in input order, so row n of responseDetail
                        // belongs to record n unless an exception cut the loop short.
                        foreach (var record in data.DisposalReasons)
                        {
                            // Update receives only the acting user's id; unlike create for this
                            // kind, no company id is passed.
                            JsonDefaultResponse rec = await MasterDataDisposalReason.Update(record, _userService.GetUserId());

                            item = new DetailedResponseFormat();
                            // As in create, Code is echoed back so the caller can tell which of
                            // several updates failed.
                            item.Identifier = record.Code;
                            item.Success = rec.Success;
                            item.Message = rec.Message;

                            resp.responseDetail.Add(item);
                            Logger.Log(_userService.GetUserCompanyId(), "Update", rec.Message);
                        }
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        // "No data!" here means the update body contained no disposal reasons to
                        // process.
                        item.Message = "No data!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    // The denial row is added before any record is touched, so a denied update
                    // changes nothing.
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                // If an exception comes partway through the loop, the rows already added stay in
                // resp ahead of this error row.
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("DisposalReasons")]
        [HttpDelete]
        public async Task<JsonResult> DeleteDisposalReasons(string code)
        {
            // Delete handles a single code per call, so every path inside the try adds exactly one
            // row to responseDetail.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Disposal Reasons API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };

            try
            {
                // Delete takes a code from the query rather than a body, so the debug line logs
                // that code instead of a count.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", string.Concat("Incoming API [Code: ", code, "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // IsNullOrEmpty rejects both a missing and an empty code; a whitespace-only
                    // code such as " " passes this check and reaches the logic layer.
                    if (!string.IsNullOrEmpty(code))
                    {
                        // Delete takes the code and the acting user's id; the logic layer's
                        // Success and Message are copied into the single row.
                        JsonDefaultResponse rec = await MasterDataDisposalReason.Delete(code, _userService.GetUserId());

                        item = new DetailedResponseFormat();
                        // The identifier is the requested code itself, since there is no record
                        // object for delete.
                        item.Identifier = code;
                        item.Success = rec.Success;
                        item.Message = rec.Message;

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", rec.Message);
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        // This row reports a missing code before any delete is attempted.
                        item.Message = "Code cannot be empty!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                // Any exception from the delete call or the debug log ends up here as the single
                // returned row.
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", item.Message);
            }

            return new JsonResult(resp);
        }

        //Entities
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("Entities")]
        [HttpPost]
        public async Task<JsonResult> CreateEntities(JsonEntity data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            // The "Entities API" controller name separates these log lines from the
            // disposal-reason ones; the request flow matches the disposal-reason create.
            LogHelper Logger = new LogHelper { Controller = "Entities API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                // The entity create writes the same debug line as the disposal-reason create,
                // counting data.Entities.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", string.Concat("Incoming API [Total Data Count: ", data.Entities.Count.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // Zero entities produce a single "No data!" row, as for the other write
                    // actions.
                    if ((data != null) && (data.Entities.Count > 0))
                    {
                        // Entities are created one by one in input order, and each awaited result
                        // becomes one row.
                        foreach (var record in data.Entities)
                        {
                            // Entity create passes only the acting user's id, whereas
                            // disposal-reason and entity-group create also pass the company id.
                            JsonDefaultResponse rec = await MasterDataEntity.Create(record, _userService.GetUserId());

                            item = new DetailedResponseFormat();
                            // The entity's Code is echoed as the row identifier for matching
                            // results to inputs.
                            item.Identifier = record.Code;
                            item.Success = rec.Success;
                            item.Message = rec.Message;

                            resp.responseDetail.Add(item);
                            Logger.Log(_userService.GetUserCompanyId(), "Create", rec.Message);
                        }
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        item.Message = "No data!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                // An exception in the loop leaves earlier entity rows in place and appends this
                // error row after them.
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("Entities")]
        [HttpGet]
        public async Task<JsonResult> ReadEntities(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // The empty JsonEntityListing serves the denial and exception branches; a successful
            // read replaces it with the logic layer's listing.
            JsonEntityListing resp = new JsonEntityListing();

            LogHelper Logger = new LogHelper { Controller = "Entities API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", string.Concat("Incoming API [Code: ", code, " isactive: ", isactive.ToString(), " offset: ", offset.ToString(), " limit: ", limit.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // The filters and paging values go unchanged to MasterDataEntity.Read, which
                    // decides how a null code, a null isactive or a limit of 0 is applied.
                    resp = await MasterDataEntity.Read(code, isactive, offset, limit);

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // A failed read returns the empty starting listing with only Success and Message
                // set.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("Entities")]
        [HttpPut]
        public async Task<JsonResult> UpdateEntities(JsonEntity data)
        {
            // Entity update has the same shape as entity create, calling Update in place of Create
            // for each record.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Entities API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", string.Concat("Incoming API [Total Data Count: ", data.Entities.Count.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // An empty Entities list returns a single "No data!" row, and no update is
                    // attempted.
                    if ((data != null) && (data.Entities.Count > 0))
                    {
                        foreach (var record in data.Entities)
                        {
                            // Each entity update takes only the acting user's id and is awaited
                            // before the next record.
                            JsonDefaultResponse rec = await MasterDataEntity.Update(record, _userService.GetUserId());

                            item = new DetailedResponseFormat();
                            // The row identifier comes from the submitted record's Code, so
                            // results line up with inputs in order.
                            item.Identifier = record.Code;
                            item.Success = rec.Success;
                            item.Message = rec.Message;

                            resp.responseDetail.Add(item);
                            Logger.Log(_userService.GetUserCompanyId(), "Update", rec.Message);
                        }
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        item.Message = "No data!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                // Rows for entities updated before an exception stay in the response, followed by
                // this error row.
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Update", item.Message);
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("Entities")]
        [HttpDelete]
        public async Task<JsonResult> DeleteEntities(string code)
        {
            // Entity delete acts on one code per call, so the response holds one row on every path
            // inside the try.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Entities API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", string.Concat("Incoming API [Code: ", code, "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // Both a null and an empty code are rejected here; any other string,
                    // whitespace included, goes to MasterDataEntity.Delete.
                    if (!string.IsNullOrEmpty(code))
                    {
                        // The logic layer's outcome for this code becomes the single row, with the
                        // code as its identifier.
                        JsonDefaultResponse rec = await MasterDataEntity.Delete(code, _userService.GetUserId());

                        item = new DetailedResponseFormat();
                        item.Identifier = code;
                        item.Success = rec.Success;
                        item.Message = rec.Message;

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", rec.Message);
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        // This rejection happens before the logic layer is called, so nothing is
                        // deleted.
                        item.Message = "Code cannot be empty!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", item.Message);
            }

            return new JsonResult(resp);
        }

        //Entity Groups
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("EntityGroups")]
        [HttpPost]
        public async Task<JsonResult> CreateEntityGroups(JsonEntityGroups data)
        {
            // Entity-group create repeats the per-record flow: one row per group, or a single
            // failure row.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat item = new DetailedResponseFormat();
            LogHelper Logger = new LogHelper { Controller = "Entity Groups API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                // The debug line counts data.EntityGroups for the caller's company when debug mode
                // is on.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", string.Concat("Incoming API [Total Data Count: ", data.EntityGroups.Count.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // An empty EntityGroups list yields one "No data!" row instead of an empty
                    // result.
                    if ((data != null) && (data.EntityGroups.Count > 0))
                    {
                        foreach (var record in data.EntityGroups)
                        {
                            // Entity-group create passes both the user id and the company id, as
                            // disposal-reason create does.
                            JsonDefaultResponse rec = await MasterDataEntityGroup.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            item = new DetailedResponseFormat();
                            // Each group's Code is returned as its row identifier.
                            item.Identifier = record.Code;
                            item.Success = rec.Success;
                            item.Message = rec.Message;

                            resp.responseDetail.Add(item);
                            Logger.Log(_userService.GetUserCompanyId(), "Create", rec.Message);
                        }
                    }
                    else
                    {
                        item = new DetailedResponseFormat();
                        item.Success = false;
                        item.Message = "No data!";

                        resp.responseDetail.Add(item);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
                    }
                }
                else
                {
                    item = new DetailedResponseFormat();
                    item.Success = false;
                    item.Message = "Unauthenticated access!";

                    resp.responseDetail.Add(item);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
                }
            }
            catch (Exception ex)
            {
                item = new DetailedResponseFormat();
                item.Success = false;
                // Groups created before an exception keep their rows, and this error row comes
                // after them.
                item.Message = LogHelper.GetExceptionMessage(ex);

                resp.responseDetail.Add(item);
                Logger.Log(_userService.GetUserCompanyId(), "Create", item.Message);
            }

            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("EntityGroups")]
        [HttpGet]
        public async Task<JsonResult> ReadEntityGroups(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // The empty JsonEntityGroupListing is what denial and exception branches return; on
            // success the logic layer's listing replaces it.
            JsonEntityGroupListing resp = new JsonEntityGroupListing();

            LogHelper Logger = new LogHelper { Controller = "Entity Groups API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", string.Concat("Incoming API [Code: ", code, " isactive: ", isactive.ToString(), " offset: ", offset.ToString(), " limit: ", limit.ToString(), "]")); }

                bool hasAccess = AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Create.ToString(), ControllerType.MasterDataController_DisposalReasons.ToString(), HttpContext.Connection.RemoteIpAddress.ToString());

                if (hasAccess)
                {
                    // code, isactive, offset and limit go straight to MasterDataEntityGroup.Read;
                    // paging and filter meaning are set there.
                    resp = await MasterDataEntityGroup.Read(code, isactive, offset, limit);

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // If Read threw, only Success and Message change on the initial empty listing
                // before it is returned.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return new JsonResult(resp);
        }
    }
}
