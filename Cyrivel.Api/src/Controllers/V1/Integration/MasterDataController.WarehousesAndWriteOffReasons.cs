/*
 * Exposes HTTP endpoints for updating and deleting vendors, and for creating, reading, updating
 * and deleting warehouses and write-off reasons, each handing the real work to a static method in
 * Core.Logics. Every action follows the same path: it builds a LogHelper with the request context,
 * logs the incoming payload only when the caller's company has debug mode on, asks AclHelper
 * whether the caller may use the API, validates the input, then calls the logic layer. Batch
 * writes loop over the posted records and add one DetailedResponseFormat per record to a
 * JsonDetailedResponse, while reads return the listing object built by the logic layer. Access
 * denial, empty input and exceptions are all reported as Success false in the JSON body rather
 * than as thrown errors, so each action ends by wrapping its response object in a JsonResult.
 */
using System;
using System.Threading.Tasks;
using JsonDataClass;
using JsonDataClass.Standard;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.Integration
{
    public partial class MasterDataController : ControllerBase
    {
        /// <summary>
        /// Updates a batch of vendors one record at a time through MasterDataVendor.Update,
        /// awaiting each call before starting the next. A record whose update returns Success false
        /// does not stop the loop, but an exception thrown by the logic layer does: the catch adds
        /// one error entry after the entries already collected. For example, three vendors where
        /// the second update returns a failure give three entries, and only the second has Success
        /// false.
        /// </summary>
        [SwaggerOperation(Summary = "Update")]
        [HttpPut("Vendors")]
        [Authorize]
        public async Task<JsonResult> UpdateVendors(JsonVendors data)
        {
            // resp gathers every outcome for the reply; dr is replaced by a new object before each
            // Add, so this first instance is never sent.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            // The logger holds the controller label, client IP, username and action, so each later
            // Log call only supplies the company id, action and message.
            LogHelper Logger = new LogHelper
            {
                Controller = "Vendors API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                // The record count is logged only in debug mode; in normal runs only the
                // per-record outcomes and failures are written.
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Vendors.Count + "]");
                }

                // AclHelper decides access from the username, company id, action type, controller
                // type and client IP. This method passes ActionType.Update with
                // ControllerType.MasterData, and so does every other action here, whether it
                // creates, reads, updates or deletes. A denial is reported as a failure entry, not
                // as an exception.
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A body whose vendor list is empty is answered the same way as a missing
                    // body: one "No data!" entry with no Identifier and no logic call.
                    if (data != null && data.Vendors.Count > 0)
                    {
                        foreach (var record in data.Vendors)
                        {
                            // Each record goes to the logic layer together with the current user's
                            // id. The Success and Message the logic layer returns are copied
                            // unchanged into the entry, and the entry is keyed by the record's own
                            // Code.
                            var response = await Core.Logics.MasterDataVendor.Update(record, this._userService.GetUserId());
                            dr = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = response.Success,
                                Message = response.Message
                            };
                            // Entries are added in input order, so a caller can match results to
                            // submitted records by position as well as by Identifier.
                            resp.responseDetail.Add(dr);

                            // Each record's outcome is logged on its own, so a batch of N records
                            // writes N log lines, plus the debug line when debug mode is on.
                            Logger.Log(this._userService.GetUserCompanyId(), "Update", response.Message);
                        }
                    }
                    else
                    {
                        // This entry has no Identifier because there is no record to attribute it
                        // to.
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
                    }
                }
                else
                {
                    // A failed ACL check leaves resp holding only this entry, and the logic layer
                    // is never called.
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // Any entries already added for earlier records stay in resp, so a caller can see
                // how far a batch got before the exception.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
            }
            // The reply always wraps resp, so a caller must check each entry's Success instead of
            // relying on the request failing.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes a single vendor chosen by the code query parameter through
        /// MasterDataVendor.Delete. A null or empty code is rejected before the logic layer is
        /// called. A code made only of spaces passes that check and is sent on as given.
        /// </summary>
        [SwaggerOperation(Summary = "Delete")]
        [HttpDelete("Vendors")]
        [Authorize]
        public async Task<JsonResult> DeleteVendors(string code)
        {
            // The response keeps the batch shape even though a delete handles one code, so callers
            // read deletes and updates the same way.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Vendors API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Delete"
            };

            try
            {
                // The debug line includes the raw code as sent, which can be empty.
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]");
                }

                // A delete is checked with the same Update action type as the other actions, so a
                // caller allowed to update master data can also delete it.
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // IsNullOrEmpty lets "  " through but rejects both an absent parameter (null)
                    // and an empty string.
                    if (!string.IsNullOrEmpty(code))
                    {
                        // Unlike the batch actions, the entry's Identifier comes from the
                        // requested code, not from a record, because the logic call returns only
                        // Success and Message.
                        var response = await Core.Logics.MasterDataVendor.Delete(code, this._userService.GetUserId());

                        dr = new DetailedResponseFormat
                        {
                            Identifier = code,
                            Success = response.Success,
                            Message = response.Message
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Delete", response.Message);
                    }
                    else
                    {
                        // The empty-code entry has no Identifier and is logged under the Delete
                        // action.
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "Code cannot be empty!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
                    }
                }
                else
                {
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception from the delete call or the ACL check gives a single error entry,
                // since nothing else has been added yet.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates a batch of warehouses through MasterDataWarehouse.Create, one awaited call per
        /// record. The result entries are keyed by each record's Code and follow the same rules as
        /// the vendor update: failures returned by the logic layer are recorded per record, and an
        /// exception stops the loop.
        /// </summary>
        [SwaggerOperation(Summary = "Create")]
        [HttpPost("Warehouses")]
        [Authorize]
        public async Task<JsonResult> CreateWarehouses(JsonWarehouse data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Warehouses API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Create"
            };

            try
            {
                // In debug mode the count is taken from data.Warehouses before the null check
                // further down.
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Warehouses.Count + "]");
                }

                // Creating warehouses passes the same Update action type to the ACL check as
                // updating does.
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // An empty Warehouses list gives one "No data!" entry and creates nothing.
                    if (data != null && data.Warehouses.Count > 0)
                    {
                        foreach (var record in data.Warehouses)
                        {
                            // Creation receives only the record and the user id; the write-off
                            // reason create further down also passes the company id.
                            var response = await Core.Logics.MasterDataWarehouse.Create(record, this._userService.GetUserId());
                            dr = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = response.Success,
                                Message = response.Message
                            };
                            // One entry per record, in the order the records were posted.
                            resp.responseDetail.Add(dr);

                            Logger.Log(this._userService.GetUserCompanyId(), "Create", response.Message);
                        }
                    }
                    else
                    {
                        // No Identifier is set here because no record was processed.
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Create", dr.Message);
                    }
                }
                else
                {
                    // The denial message is the same text for every action in this controller.
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Create", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // Entries for warehouses created before the exception stay in the reply, and those
                // records are not rolled back by this method.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Create", dr.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns warehouses from MasterDataWarehouse.Read, filtered by code and isactive and
        /// paged by offset and limit. Offset and limit default to 0 when they are left out of the
        /// query, and how the logic layer reads those values is decided there. Unlike the write
        /// actions, the reply is a single listing object with Success and Message, not a list of
        /// per-record entries.
        /// </summary>
        [SwaggerOperation(Summary = "Read")]
        [HttpGet("Warehouses")]
        [Authorize]
        public async Task<JsonResult> ReadWarehouses(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // This empty listing is what the caller receives when access is denied or an exception
            // happens before the logic call returns.
            JsonWarehouseListing resp = new JsonWarehouseListing();

            LogHelper Logger = new LogHelper
            {
                Controller = "Warehouses API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Read"
            };

            try
            {
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    // The debug line writes isactive as an empty string when it is null, so an
                    // omitted filter shows up as "isactive:  ".
                    Logger.Log(this._userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                // Reading is gated by the same Update action type used for writes.
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // On success the whole listing, including its Success and Message, comes from
                    // the logic layer and replaces the empty one.
                    resp = await Core.Logics.MasterDataWarehouse.Read(code, isactive, offset, limit);

                    // The logged message is the one the logic layer set, so what is logged for a
                    // read depends on Read.
                    Logger.Log(this._userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // Only Success and Message are set on denial; the listing's other contents
                    // stay as the constructor left them.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(this._userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // If Read throws, resp is still the empty listing created at the start, and the
                // exception message is written onto it.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(this._userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Updates a batch of warehouses through MasterDataWarehouse.Update, one awaited call per
        /// record. Results and error handling follow the vendor update: one entry per record keyed
        /// by its Code, failures returned by the logic layer recorded in place, and an exception
        /// ending the loop after the entries collected so far.
        /// </summary>
        [SwaggerOperation(Summary = "Update")]
        [HttpPut("Warehouses")]
        [Authorize]
        public async Task<JsonResult> UpdateWarehouses(JsonWarehouse data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Warehouses API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Warehouses.Count + "]");
                }

                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Both a null body and an empty Warehouses list lead to the single "No data!"
                    // entry.
                    if (data != null && data.Warehouses.Count > 0)
                    {
                        foreach (var record in data.Warehouses)
                        {
                            // Each update gets the current user's id, and the entry mirrors the
                            // logic layer's Success and Message.
                            var response = await Core.Logics.MasterDataWarehouse.Update(record, this._userService.GetUserId());
                            dr = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = response.Success,
                                Message = response.Message
                            };
                            resp.responseDetail.Add(dr);

                            // Each record's outcome is logged under Update with the logic layer's
                            // message.
                            Logger.Log(this._userService.GetUserCompanyId(), "Update", response.Message);
                        }
                    }
                    else
                    {
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
                    }
                }
                else
                {
                    // A denied caller gets one entry and no records are touched.
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // The exception text is built by GetExceptionMessage and used for both the reply
                // and the log, so the two always match.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one warehouse chosen by the code query parameter through
        /// MasterDataWarehouse.Delete. A null or empty code is refused with "Code cannot be empty!"
        /// before the logic layer is reached. The reply holds exactly one entry on every path.
        /// </summary>
        [SwaggerOperation(Summary = "Delete")]
        [HttpDelete("Warehouses")]
        [Authorize]
        public async Task<JsonResult> DeleteWarehouses(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Warehouses API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Delete"
            };

            try
            {
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]");
                }

                // The delete is authorised with the Update action type, the same as every other
                // action here.
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only null and "" are refused here; any other string, including whitespace,
                    // goes to the logic layer.
                    if (!string.IsNullOrEmpty(code))
                    {
                        // The outcome of the delete, such as an unknown code, is decided by the
                        // logic layer and passed back through Success and Message.
                        var response = await Core.Logics.MasterDataWarehouse.Delete(code, this._userService.GetUserId());

                        dr = new DetailedResponseFormat
                        {
                            Identifier = code,
                            Success = response.Success,
                            Message = response.Message
                        };
                        // The requested code becomes the Identifier so the caller can tell which
                        // delete this entry answers.
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Delete", response.Message);
                    }
                    else
                    {
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "Code cannot be empty!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
                    }
                }
                else
                {
                    // Denial happens before the code is checked, so an unauthorised call with an
                    // empty code gets the denial message, not the empty-code message.
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
                }
            }
            catch (Exception ex)
            {
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Creates a batch of write-off reasons through MasterDataWriteOffReason.Create, one
        /// awaited call per record, and returns one entry per record keyed by its Code. Here the
        /// logic call also receives the caller's company id, which the warehouse and vendor writes
        /// in this controller do not pass.
        /// </summary>
        [SwaggerOperation(Summary = "Create")]
        [HttpPost("WriteOffReasons")]
        [Authorize]
        public async Task<JsonResult> CreateWriteOffReasons(JsonWriteOffReason data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Write Off Reasons API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Create"
            };

            try
            {
                // The debug count is read from data.WriteOffReasons, the list that is then checked
                // and looped over.
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.WriteOffReasons.Count + "]");
                }

                // Creation uses the same Update-based ACL check as the other actions.
                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Nothing is sent to the logic layer unless at least one write-off reason is
                    // present.
                    if (data != null && data.WriteOffReasons.Count > 0)
                    {
                        foreach (var record in data.WriteOffReasons)
                        {
                            // The company id is fetched from the user service again for each
                            // record and passed alongside the user id.
                            var response = await Core.Logics.MasterDataWriteOffReason.Create(record, this._userService.GetUserId(), this._userService.GetUserCompanyId());
                            dr = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = response.Success,
                                Message = response.Message
                            };
                            // Entries are added in posted order, one for each reason attempted
                            // before any exception.
                            resp.responseDetail.Add(dr);

                            Logger.Log(this._userService.GetUserCompanyId(), "Create", response.Message);
                        }
                    }
                    else
                    {
                        // The "No data!" entry is the only thing in the reply when the list is
                        // empty.
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Create", dr.Message);
                    }
                }
                else
                {
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Create", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the batch; the reasons handled before it keep their entries
                // and are not undone here.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Create", dr.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Returns write-off reasons from MasterDataWriteOffReason.Read using the same code,
        /// isactive, offset and limit parameters as the warehouse read. Offset and limit default to
        /// 0 when omitted. The listing comes straight from the logic layer on success and is
        /// otherwise an empty listing marked Success false with a message.
        /// </summary>
        [SwaggerOperation(Summary = "Read")]
        [HttpGet("WriteOffReasons")]
        [Authorize]
        public async Task<JsonResult> ReadWriteOffReasons(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // The listing created here is returned as is, apart from Success and Message, whenever
            // the logic call does not finish.
            JsonWriteOffReasonListing resp = new JsonWriteOffReasonListing();

            LogHelper Logger = new LogHelper
            {
                Controller = "Write Off Reasons API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Read"
            };

            try
            {
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    // Every filter and paging value is logged in debug mode, including the
                    // defaults when the caller left them out.
                    Logger.Log(this._userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive + " offset: " + offset + " limit: " + limit + "]");
                }

                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The logic layer's listing replaces resp completely, so its Message is what
                    // gets logged next.
                    resp = await Core.Logics.MasterDataWriteOffReason.Read(code, isactive, offset, limit);

                    Logger.Log(this._userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // On denial the listing carries only the failure flag and the denial message.
                    resp.Success = false;
                    resp.Message = "Unauthenticated access!";

                    Logger.Log(this._userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception ex)
            {
                // The exception message is written onto the listing that resp refers to when the
                // exception is caught.
                resp.Success = false;
                resp.Message = LogHelper.GetExceptionMessage(ex);

                Logger.Log(this._userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Updates a batch of write-off reasons through MasterDataWriteOffReason.Update, one
        /// awaited call per record. Unlike create, the update passes only the user id. Each record
        /// gets an entry keyed by its Code, and an exception ends the loop after the entries
        /// already added.
        /// </summary>
        [SwaggerOperation(Summary = "Update")]
        [HttpPut("WriteOffReasons")]
        [Authorize]
        public async Task<JsonResult> UpdateWriteOffReasons(JsonWriteOffReason data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Write Off Reasons API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Update"
            };

            try
            {
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.WriteOffReasons.Count + "]");
                }

                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or an empty WriteOffReasons list gives the single "No data!"
                    // entry.
                    if (data != null && data.WriteOffReasons.Count > 0)
                    {
                        foreach (var record in data.WriteOffReasons)
                        {
                            // The Success and Message from each update are copied into that
                            // record's entry without change.
                            var response = await Core.Logics.MasterDataWriteOffReason.Update(record, this._userService.GetUserId());
                            dr = new DetailedResponseFormat
                            {
                                Identifier = record.Code,
                                Success = response.Success,
                                Message = response.Message
                            };
                            resp.responseDetail.Add(dr);

                            // Each record's result is logged on its own line under Update.
                            Logger.Log(this._userService.GetUserCompanyId(), "Update", response.Message);
                        }
                    }
                    else
                    {
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "No data!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
                    }
                }
                else
                {
                    // The ACL failure path adds one entry and skips validation and the logic
                    // layer.
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // Records updated before the exception keep their entries in the reply.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Update", dr.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Deletes one write-off reason chosen by the code query parameter through
        /// MasterDataWriteOffReason.Delete. The checks run in this order: debug log, ACL check,
        /// empty-code check, logic call. Each path adds exactly one entry to the reply.
        /// </summary>
        [SwaggerOperation(Summary = "Delete")]
        [HttpDelete("WriteOffReasons")]
        [Authorize]
        public async Task<JsonResult> DeleteWriteOffReasons(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat dr = new DetailedResponseFormat();

            LogHelper Logger = new LogHelper
            {
                Controller = "Write Off Reasons API",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = this._userService.GetUsername(),
                Action = "Delete"
            };

            try
            {
                if (this._userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(this._userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]");
                }

                if (AclHelper.hasApiAccess(this._userService.GetUsername(), this._userService.GetUserCompanyId(), ActionType.Update.ToString(), ControllerType.MasterData.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null or empty code never reaches the logic layer; a whitespace code does.
                    if (!string.IsNullOrEmpty(code))
                    {
                        // The delete is given only the code and the user id, not the company id.
                        var response = await Core.Logics.MasterDataWriteOffReason.Delete(code, this._userService.GetUserId());

                        dr = new DetailedResponseFormat
                        {
                            Identifier = code,
                            Success = response.Success,
                            Message = response.Message
                        };
                        // The single entry is keyed by the requested code.
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Delete", response.Message);
                    }
                    else
                    {
                        // The empty-code entry is reported with Success false and no Identifier.
                        dr = new DetailedResponseFormat()
                        {
                            Success = false,
                            Message = "Code cannot be empty!"
                        };
                        resp.responseDetail.Add(dr);

                        Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
                    }
                }
                else
                {
                    dr = new DetailedResponseFormat()
                    {
                        Success = false,
                        Message = "Unauthenticated access!"
                    };
                    resp.responseDetail.Add(dr);

                    Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception from the ACL check or the delete gives one error entry, which is
                // logged under Delete.
                dr = new DetailedResponseFormat()
                {
                    Success = false,
                    Message = LogHelper.GetExceptionMessage(ex)
                };
                resp.responseDetail.Add(dr);

                Logger.Log(this._userService.GetUserCompanyId(), "Delete", dr.Message);
            }
            return new JsonResult(resp);
        }
    }
}
