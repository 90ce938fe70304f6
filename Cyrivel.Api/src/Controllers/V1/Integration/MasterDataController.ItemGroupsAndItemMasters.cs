/*
 * Exposes HTTP endpoints that update and delete entity groups, and create, read, update and delete
 * item groups and item masters, handing each operation to the static logic classes
 * MasterDataEntityGroup, MasterDataItemGroup and MasterDataItemMaster. Every action follows the
 * same path: build a LogHelper stamped with client IP, username and action, log the incoming
 * request when the caller's company has debug mode on, check API access through
 * AclHelper.hasApiAccess, then run the operation. Write actions answer with a JsonDetailedResponse
 * holding one DetailedResponseFormat entry per processed record, or a single entry describing the
 * refusal or error. Read actions return the listing object produced by the logic layer. The only
 * shared state is _userService, which supplies the username, user id, company and company id on
 * each call.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using JsonDataClass;
using Swashbuckle.AspNetCore.Annotations;
using JsonDataClass.Standard;

#nullable enable
namespace Cyrivel.Api.Controllers.V1.Integration
{
    public partial class MasterDataController : ControllerBase
    {
        /// <summary>
        /// Updates every entity group in the body through MasterDataEntityGroup.Update, awaiting
        /// each call before the next, so records are processed one at a time in request order. A
        /// record that fails inside the logic layer only sets Success false on its own entry, and
        /// the loop continues. For example, three groups where the second is rejected give three
        /// entries, with the second set to Success false. If Update throws on the second record,
        /// the loop ends and the response holds the first record's entry plus one error entry with
        /// no identifier.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Update")]
        [Route("EntityGroups")]
        [HttpPut]
        public async Task<JsonResult> UpdateEntityGroups(JsonEntityGroups data)
        {
            // Collects the outcome entries and is returned on every path, including refusals and
            // exceptions. The HTTP reply therefore never carries the error itself.
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            // The controller label, client IP, username and action set here go with every
            // Logger.Log call below. Action also serves as the log category for the per-record and
            // error entries.
            var Logger = new LogHelper
            {
                Controller = "Entity Groups API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            
            try
            {
                // The incoming count is logged only when the company's EnableDebugMode flag is
                // set. This happens before the access check, so refused requests are logged as
                // well.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Update", $"Incoming API [Total Data Count: {data.EntityGroups.Count}]");
                }

                // Access depends on username, company id, the Api action type, the MasterData
                // controller type and the remote IP. On false, no record is touched and the reply
                // holds a single "Unauthenticated access!" entry.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty EntityGroups list yields exactly one "No data!"
                    // entry without an identifier, and the logic layer is never called.
                    if (data != null && data.EntityGroups.Count > 0)
                    {
                        foreach (var record in data.EntityGroups)
                        {
                            // Update receives only the user id, whereas the create actions below
                            // also pass the company id.
                            var update = await MasterDataEntityGroup.Update(record, _userService.GetUserId());
                            
                            // Each record gets a fresh instance. Reusing b would put the same
                            // object in the list several times, so every entry would show the last
                            // record's outcome.
                            b = new DetailedResponseFormat();
                            // The record's Code is echoed as Identifier so the caller can match
                            // each result to the record it sent.
                            b.Identifier = record.Code;
                            b.Success = update.Success;
                            b.Message = update.Message;
                            resp.responseDetail.Add(b);

                            // One log line is written per record, carrying the logic layer's
                            // message whether the record succeeded or failed.
                            Logger.Log(_userService.GetUserCompanyId(), Logger.Action, update.Message);
                        }
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        b.Message = "No data!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // The exception becomes an ordinary failed entry with text from
                // LogHelper.GetExceptionMessage. Entries added before the throw stay in the list.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            // Callers must read Success on each entry, because this JsonResult does not signal
            // failure through a status code.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one entity group named by the code query parameter through
        /// MasterDataEntityGroup.Delete, passing the user id. Every branch adds exactly one entry,
        /// so the response list always has length one.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Delete")]
        [Route("EntityGroups")]
        [HttpDelete]
        public async Task<JsonResult> DeleteEntityGroups(string code)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Entity Groups API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Delete"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the raw code as received. When the parameter is absent the
                    // interpolation shows nothing after "Code:".
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", $"Incoming API [Code: {code}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null or empty code is rejected before the logic layer is reached. A
                    // whitespace-only code is not caught here and is passed on.
                    if (!String.IsNullOrEmpty(code))
                    {
                        var del = await MasterDataEntityGroup.Delete(code, _userService.GetUserId());
                        
                        b = new DetailedResponseFormat();
                        // The identifier is the requested code and is set only on this branch. The
                        // validation, refusal and exception entries carry no identifier.
                        b.Identifier = code;
                        b.Success = del.Success;
                        b.Message = del.Message;
                        resp.responseDetail.Add(b);

                        // The logic layer's message is logged under the "Delete" action whether or
                        // not the deletion succeeded.
                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, del.Message);
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        // The caller learns the reason from the message, with Success false and no
                        // identifier.
                        b.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the access check, the company lookup or the delete ends up
                // here as the single entry.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates each item group in the body through MasterDataItemGroup.Create, passing the user
        /// id and company id. Records are awaited in order, and each result becomes one entry keyed
        /// by the record's Code. As with the other batch actions, a failed record does not stop
        /// later ones unless Create throws.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Create")]
        [Route("ItemGroups")]
        [HttpPost]
        public async Task<JsonResult> CreateItemGroups(JsonItemGroup data)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Item Groups API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the number of item groups received before access is checked, and only
                    // when debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"Incoming API [Total Data Count: {data.ItemGroups.Count}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty ItemGroups list gives one "No data!" entry and skips
                    // the logic layer.
                    if (data != null && data.ItemGroups.Count > 0)
                    {
                        foreach (var record in data.ItemGroups)
                        {
                            // Unlike the update and delete calls for item groups, Create also
                            // takes the company id from _userService.
                            var create = await MasterDataItemGroup.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            b = new DetailedResponseFormat();
                            // Identifier comes from the input record, so two records sharing a
                            // Code produce two entries with the same identifier.
                            b.Identifier = record.Code;
                            b.Success = create.Success;
                            b.Message = create.Message;
                            resp.responseDetail.Add(b);

                            // Logs each record's create message under the "Create" action.
                            Logger.Log(_userService.GetUserCompanyId(), Logger.Action, create.Message);
                        }
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        b.Message = "No data!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // Entries for records created before the exception remain in the response ahead of
                // this error entry.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns item groups from MasterDataItemGroup.Read filtered by code and isactive and
        /// paged by offset and limit, which are passed through unchanged. The response type is the
        /// listing rather than a JsonDetailedResponse, so refusals and errors set Success and
        /// Message on the listing instead of adding entries.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Read")]
        [Route("ItemGroups")]
        [HttpGet]
        public async Task<JsonResult> ReadItemGroups(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // Starts as an empty listing. It is replaced on success and filled in on refusal or
            // exception.
            var resp = new JsonItemGroupsListing();
            var Logger = new LogHelper
            {
                Controller = "Item Groups API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Read"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // A null isactive prints as an empty string, since a nullable bool without a
                    // value formats as "". A request with no parameters logs "Code:  isactive:
                    // offset: 0 limit: 0".
                    Logger.Log(_userService.GetUserCompanyId(), "Read", $"Incoming API [Code: {code} isactive: {isactive.ToString()} offset: {offset.ToString()} limit: {limit.ToString()}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The awaited listing replaces resp entirely. If Read throws, resp is still
                    // the empty listing, and the catch below marks it failed.
                    resp = await MasterDataItemGroup.Read(code, isactive, offset, limit);
                    // Logs whatever message the logic layer put on the listing, for success and
                    // failure alike.
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // The refusal sets fields on the empty listing, so the caller receives Success
                    // false and the message with whatever default payload the listing holds.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // The exception text replaces any message, and Success is forced to false.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Applies each item group in the body through MasterDataItemGroup.Update with only the
        /// user id, one awaited call per record. Each record produces one entry keyed by its Code.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Update")]
        [Route("ItemGroups")]
        [HttpPut]
        public async Task<JsonResult> UpdateItemGroups(JsonItemGroup data)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Item Groups API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // The record count is logged only in debug mode and ahead of the access
                    // decision.
                    Logger.Log(_userService.GetUserCompanyId(), "Update", $"Incoming API [Total Data Count: {data.ItemGroups.Count}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Null or empty input produces a single "No data!" entry.
                    if (data != null && data.ItemGroups.Count > 0)
                    {
                        foreach (var record in data.ItemGroups)
                        {
                            // Unlike CreateItemGroups and UpdateItemMasters, this call does not
                            // pass the company id.
                            var update = await MasterDataItemGroup.Update(record, _userService.GetUserId());
                            
                            // A new entry object per record keeps earlier list items from being
                            // overwritten.
                            b = new DetailedResponseFormat();
                            b.Identifier = record.Code;
                            b.Success = update.Success;
                            b.Message = update.Message;
                            resp.responseDetail.Add(b);

                            // Each record's update message is logged under "Update".
                            Logger.Log(_userService.GetUserCompanyId(), Logger.Action, update.Message);
                        }
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        b.Message = "No data!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop. Records already updated keep their entries, and
                // later records are not attempted.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one item group by code through MasterDataItemGroup.Delete with the user id. The
        /// response always holds exactly one entry, describing the delete result, an empty code, a
        /// refused access check or an exception.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Delete")]
        [Route("ItemGroups")]
        [HttpDelete]
        public async Task<JsonResult> DeleteItemGroups(string code)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Item Groups API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Delete"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the requested code before the access check when debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", $"Incoming API [Code: {code}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Null or empty codes stop here with "Code cannot be empty!", while
                    // whitespace-only codes go on to the logic layer.
                    if (!String.IsNullOrEmpty(code))
                    {
                        var del = await MasterDataItemGroup.Delete(code, _userService.GetUserId());
                        
                        b = new DetailedResponseFormat();
                        // Echoes the requested code only on this branch.
                        b.Identifier = code;
                        b.Success = del.Success;
                        b.Message = del.Message;
                        resp.responseDetail.Add(b);

                        // Logs the delete result message under the "Delete" action.
                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, del.Message);
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        b.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the only entry, without an identifier.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates each item master in the body through MasterDataItemMaster.Create with the user
        /// id and company id. Records are processed sequentially in request order. Each outcome is
        /// reported under the record's Code, and a thrown exception ends the batch.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Create")]
        [Route("ItemMasters")]
        [HttpPost]
        public async Task<JsonResult> CreateItemMasters(JsonItemMasters data)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Item Masters API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Create"
            };
            
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the incoming item master count before authorization, only when debug
                    // mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Create", $"Incoming API [Total Data Count: {data.ItemMasters.Count}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty ItemMasters list yields one "No data!" entry.
                    if (data != null && data.ItemMasters.Count > 0)
                    {
                        foreach (var record in data.ItemMasters)
                        {
                            var create = await MasterDataItemMaster.Create(record, _userService.GetUserId(), _userService.GetUserCompanyId());

                            b = new DetailedResponseFormat();
                            // The caller matches results to records by this Code, so records
                            // without a Code produce entries with an empty or null identifier.
                            b.Identifier = record.Code;
                            b.Success = create.Success;
                            b.Message = create.Message;
                            resp.responseDetail.Add(b);

                            // Logs each create message individually.
                            Logger.Log(_userService.GetUserCompanyId(), Logger.Action, create.Message);
                        }
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        b.Message = "No data!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // Creations completed before the failure stay reported, followed by this error
                // entry.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns item masters from MasterDataItemMaster.Read, passing code, isactive, offset and
        /// limit through unchanged. Refusals and exceptions mark the listing failed instead of
        /// adding detail entries, matching ReadItemGroups.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Read")]
        [Route("ItemMasters")]
        [HttpGet]
        public async Task<JsonResult> ReadItemMasters(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // This empty listing is what the caller gets back, with only Success and Message set,
            // when access is refused or an exception occurs before Read returns.
            var resp = new JsonItemMastersListing();
            var Logger = new LogHelper
            {
                Controller = "Item Masters API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Read"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // With isactive omitted, the "isactive:" field in this log line is blank
                    // rather than "False".
                    Logger.Log(_userService.GetUserCompanyId(), "Read", $"Incoming API [Code: {code} isactive: {isactive.ToString()} offset: {offset.ToString()} limit: {limit.ToString()}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The returned listing replaces resp as a whole, including its Success flag
                    // and Message.
                    resp = await MasterDataItemMaster.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // The refusal is reported through the listing's own Success and Message
                    // fields.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // The catch covers the debug lookup, the access check and Read itself.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Updates each item master in the body through MasterDataItemMaster.Update, which, unlike
        /// the group updates, receives the company id as well as the user id. Each record yields
        /// one entry keyed by its Code.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Update")]
        [Route("ItemMasters")]
        [HttpPut]
        public async Task<JsonResult> UpdateItemMasters(JsonItemMasters data)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Item Masters API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Update"
            };
            
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the count of item masters received in debug mode, before authorization.
                    Logger.Log(_userService.GetUserCompanyId(), "Update", $"Incoming API [Total Data Count: {data.ItemMasters.Count}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Empty or null input returns the single "No data!" entry.
                    if (data != null && data.ItemMasters.Count > 0)
                    {
                        foreach (var record in data.ItemMasters)
                        {
                            // The company id passed here mirrors CreateItemMasters.
                            var update = await MasterDataItemMaster.Update(record, _userService.GetUserId(), _userService.GetUserCompanyId());
                            
                            // A fresh entry per record keeps each outcome separate in the list.
                            b = new DetailedResponseFormat();
                            b.Identifier = record.Code;
                            b.Success = update.Success;
                            b.Message = update.Message;
                            resp.responseDetail.Add(b);

                            // Logs the update message for each record under "Update".
                            Logger.Log(_userService.GetUserCompanyId(), Logger.Action, update.Message);
                        }
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        b.Message = "No data!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // If one update throws, the remaining records are not attempted, and the response
                // ends with this error entry.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            // The reply is always a JsonResult, and per-record success must be read from each
            // entry.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one item master by code through MasterDataItemMaster.Delete with the user id,
        /// producing exactly one entry on every path.
        /// </summary>
        [Authorize, SwaggerOperation(Summary = "Delete")]
        [Route("ItemMasters")]
        [HttpDelete]
        public async Task<JsonResult> DeleteItemMasters(string code)
        {
            var resp = new JsonDetailedResponse();
            var b = new DetailedResponseFormat();
            var Logger = new LogHelper
            {
                Controller = "Item Masters API",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "Delete"
            };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    // Logs the code as received when debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", $"Incoming API [Code: {code}]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Api.ToString(), ControllerType.MasterData.ToString(), this.HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only null or empty codes are rejected here.
                    if (!String.IsNullOrEmpty(code))
                    {
                        var del = await MasterDataItemMaster.Delete(code, _userService.GetUserId());
                        
                        b = new DetailedResponseFormat();
                        // The identifier is set only when the delete was attempted.
                        b.Identifier = code;
                        b.Success = del.Success;
                        b.Message = del.Message;
                        resp.responseDetail.Add(b);

                        // Logs the logic layer's delete message.
                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, del.Message);
                    }
                    else
                    {
                        b = new DetailedResponseFormat();
                        b.Success = false;
                        // The empty-code entry carries no identifier.
                        b.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(b);

                        Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                    }
                }
                else
                {
                    b = new DetailedResponseFormat();
                    b.Success = false;
                    b.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(b);

                    Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes the single failed entry, with text from
                // LogHelper.GetExceptionMessage.
                b = new DetailedResponseFormat();
                b.Success = false;
                b.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(b);

                Logger.Log(_userService.GetUserCompanyId(), Logger.Action, b.Message);
            }

            return new JsonResult(resp);
        }
    }
}
