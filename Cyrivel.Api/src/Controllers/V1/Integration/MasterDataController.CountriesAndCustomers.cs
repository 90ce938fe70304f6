/*
 * Exposes HTTP endpoints that read, update and delete countries and customers, and create, read,
 * update and delete customer groups, by handing each request to the matching static MasterData
 * logic class. Every action follows the same sequence: build a LogHelper tagged with resource,
 * client IP, user and action; log the raw inputs when the user's company has debug mode on; ask
 * AclHelper for access; then call the logic or record a refusal. Read actions return the listing
 * object produced by the logic, while write actions collect one DetailedResponseFormat per
 * processed item into a JsonDetailedResponse. Any exception is caught and turned into a failed
 * response, so failures travel in the JSON body.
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
        /// GET on Countries: passes the filter and paging values unchanged to
        /// MasterDataCountry.Read and returns its listing as JSON.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("Countries")]
        [HttpGet]
        public async Task<JsonResult> ReadCountries(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            // Starts from an empty listing so the refusal and exception branches always have an
            // object to mark as failed, even when the logic is never reached.
            JsonCountryListing resp = new();
            // The same remote address string recorded here is also handed to the access check
            // below, so the log shows the IP the decision was made on.
            LogHelper Logger = new() { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };
            try
            {
                // A null isactive prints as nothing here, because Nullable<bool>.ToString returns
                // an empty string when no value is set; for example code "MY", isactive null,
                // offset 0, limit 0 logs "Incoming API [Code: MY isactive:  offset: 0 limit: 0]".
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive.ToString() + " offset: " + offset.ToString() + " limit: " + limit.ToString() + "]"); }
                // The check receives username, company id, an action name, a controller name and
                // the client IP; only a true result lets the request reach the logic layer.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Replaces the empty listing entirely with the object built by the logic, so
                    // its Success, Message and rows are returned as they come back.
                    resp = await MasterDataCountry.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    // Refusals are reported inside the listing body with Success false rather than
                    // through a status code set by this method.
                    resp.Success = false; resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception Ex)
            {
                // Mutates whichever object resp points to at the moment of the throw, so a failure
                // after the logic returned still sends that listing back, only with Success false
                // and the exception text.
                resp.Success = false; resp.Message = LogHelper.GetExceptionMessage(Ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            // No status code is set on the JsonResult, so every outcome, including refusals and
            // exceptions, is distinguished only by the Success flags in the body.
            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT on Countries: updates every country in the body one by one and reports each outcome
        /// as its own entry, identified by the country code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("Countries")]
        [HttpPut]
        public async Task<JsonResult> UpdateCountries(JsonCountry data)
        {
            // Collects one entry per processed item, or a single entry describing why nothing was
            // processed.
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };
            try
            {
                // Logs only the number of submitted countries, not their content.
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Countries.Count.ToString() + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A missing body or an empty Countries list yields a single "No data!" entry
                    // instead of an empty responseDetail.
                    if (data != null && data.Countries.Count > 0)
                    {
                        // Items are awaited one after another in list order, so responseDetail
                        // keeps the same order as the submitted list.
                        foreach (CountryFormat Object in data.Countries)
                        {
                            // The current user id is passed with every item so the logic can
                            // attribute each change.
                            JsonDefaultResponse Reply = await MasterDataCountry.Update(Object, _userService.GetUserId());
                            // A fresh record per item is required because the list stores
                            // references; reusing one instance would make every entry show the
                            // last item's result.
                            Record = new DetailedResponseFormat();
                            // The country code is echoed back so a caller can match each result to
                            // the item it sent.
                            Record.Identifier = Object.Code;
                            Record.Success = Reply.Success;
                            Record.Message = Reply.Message;
                            resp.responseDetail.Add(Record);
                            Logger.Log(_userService.GetUserCompanyId(), "Update", Reply.Message);
                        }
                    }
                    else
                    {
                        // This record has no Identifier set, since no single item is being
                        // reported on.
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "No data!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                // If an exception escapes mid-loop, entries already added stay in place, this
                // failure entry is appended, and the remaining items are not processed; for
                // example, a throw on the second of three countries returns two entries.
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// DELETE on Countries: removes the country given by the code query value and returns a
        /// one-entry detailed response.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("Countries")]
        [HttpDelete]
        public async Task<JsonResult> DeleteCountries(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Countries API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Only null and "" are rejected here; a whitespace-only code still goes to the
                    // logic layer.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // The logic's reply is copied into a detailed entry so delete answers have
                        // the same shape as update answers.
                        JsonDefaultResponse Reply = await MasterDataCountry.Delete(code, _userService.GetUserId());
                        Record = new DetailedResponseFormat();
                        // The identifier is the code as received, not a value returned by the
                        // logic.
                        Record.Identifier = code;
                        Record.Success = Reply.Success;
                        Record.Message = Reply.Message;
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", Reply.Message);
                    }
                    else
                    {
                        // Rejected input produces one failed entry without an identifier and never
                        // reaches MasterDataCountry.
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                // Exceptions from the access check, the logic or logging all end here as one
                // failed entry carrying the exception text.
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// GET on Customers: works like ReadCountries but delegates to MasterDataCustomer.Read and
        /// returns a customer listing.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("Customers")]
        [HttpGet]
        public async Task<JsonResult> ReadCustomers(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            JsonCustomerListing resp = new JsonCustomerListing();
            LogHelper Logger = new() { Controller = "Customers API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive.ToString() + " offset: " + offset.ToString() + " limit: " + limit.ToString() + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The returned listing replaces the empty default, and its Message is what the
                    // log records for the call.
                    resp = await MasterDataCustomer.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false; resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception Ex)
            {
                // The exception text produced by LogHelper becomes the response message and the
                // log entry alike.
                resp.Success = false; resp.Message = LogHelper.GetExceptionMessage(Ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT on Customers: updates each submitted customer through MasterDataCustomer.Update and
        /// reports one entry per customer.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("Customers")]
        [HttpPut]
        public async Task<JsonResult> UpdateCustomers(JsonCustomers data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Customers API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.Customers.Count.ToString() + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Both a null body and an empty Customers list take the "No data!" branch, so
                    // the logic is called only with at least one customer.
                    if (data != null && data.Customers.Count > 0)
                    {
                        foreach (CustomerFormat Object in data.Customers)
                        {
                            // Each customer is updated on its own; a failed reply is recorded and
                            // the loop moves on to the next customer.
                            JsonDefaultResponse Reply = await MasterDataCustomer.Update(Object, _userService.GetUserId());
                            Record = new DetailedResponseFormat();
                            Record.Identifier = Object.Code;
                            Record.Success = Reply.Success;
                            Record.Message = Reply.Message;
                            resp.responseDetail.Add(Record);
                            Logger.Log(_userService.GetUserCompanyId(), "Update", Reply.Message);
                        }
                    }
                    else
                    {
                        // Single explanatory entry for an empty request, logged with the same text
                        // that is returned.
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "No data!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                // Anything already added to responseDetail is still returned alongside this
                // exception entry.
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// DELETE on Customers: removes one customer by code and returns its result as a single
        /// detailed entry.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("Customers")]
        [HttpDelete]
        public async Task<JsonResult> DeleteCustomers(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Customers API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Guards the logic call against a null or empty code; any other string,
                    // including spaces, is passed through.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // The user id goes with the delete so the logic can attribute the removal.
                        JsonDefaultResponse Reply = await MasterDataCustomer.Delete(code, _userService.GetUserId());
                        Record = new DetailedResponseFormat();
                        Record.Identifier = code;
                        Record.Success = Reply.Success;
                        Record.Message = Reply.Message;
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", Reply.Message);
                    }
                    else
                    {
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// POST on CustomerGroups: creates each submitted group through
        /// MasterDataCustomerGroup.Create, reporting one entry per group keyed by its code.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Create")]
        [Route("CustomerGroups")]
        [HttpPost]
        public async Task<JsonResult> CreateCustomerGroups(JsonCustomerGroup data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Customer Groups API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.CustomerGroups.Count.ToString() + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // A null body or empty CustomerGroups list produces only the "No data!" entry,
                    // so Create is never called with nothing to do.
                    if (data != null && data.CustomerGroups.Count > 0)
                    {
                        foreach (CustomerGroupFormat Object in data.CustomerGroups)
                        {
                            // Groups are created in list order; a failed reply for one group does
                            // not stop the following groups from being attempted.
                            JsonDefaultResponse Reply = await MasterDataCustomerGroup.Create(Object, _userService.GetUserId());
                            Record = new DetailedResponseFormat();
                            Record.Identifier = Object.Code;
                            Record.Success = Reply.Success;
                            Record.Message = Reply.Message;
                            resp.responseDetail.Add(Record);
                            Logger.Log(_userService.GetUserCompanyId(), "Create", Reply.Message);
                        }
                    }
                    else
                    {
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "No data!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Create", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                // Ends processing of the remaining groups, while entries for groups already
                // handled stay in the response.
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Create", Record.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// GET on CustomerGroups: same flow as the other read actions, delegating to
        /// MasterDataCustomerGroup.Read with the filter and paging values unchanged.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Read")]
        [Route("CustomerGroups")]
        [HttpGet]
        public async Task<JsonResult> ReadCustomerGroups(string code, bool? isactive, int offset = 0, int limit = 0)
        {
            JsonCustomerGroupsListing resp = new JsonCustomerGroupsListing();
            LogHelper Logger = new() { Controller = "Customer Groups API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Read" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Read", "Incoming API [Code: " + code + " isactive: " + isactive.ToString() + " offset: " + offset.ToString() + " limit: " + limit.ToString() + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // The group listing from the logic layer becomes the response body, and its
                    // Message is logged.
                    resp = await MasterDataCustomerGroup.Read(code, isactive, offset, limit);
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
                else
                {
                    resp.Success = false; resp.Message = "Unauthenticated access!";
                    Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
                }
            }
            catch (Exception Ex)
            {
                resp.Success = false; resp.Message = LogHelper.GetExceptionMessage(Ex);
                Logger.Log(_userService.GetUserCompanyId(), "Read", resp.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// PUT on CustomerGroups: takes the same JsonCustomerGroup body as CreateCustomerGroups,
        /// but sends each group to MasterDataCustomerGroup.Update instead of Create.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Update")]
        [Route("CustomerGroups")]
        [HttpPut]
        public async Task<JsonResult> UpdateCustomerGroups(JsonCustomerGroup data)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Customer Groups API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Update" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Update", "Incoming API [Total Data Count: " + data.CustomerGroups.Count.ToString() + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.CustomerGroups.Count > 0)
                    {
                        foreach (CustomerGroupFormat Object in data.CustomerGroups)
                        {
                            // Each reply is turned into an entry carrying the group code, so
                            // results line up with the submitted groups by position and by code.
                            JsonDefaultResponse Reply = await MasterDataCustomerGroup.Update(Object, _userService.GetUserId());
                            Record = new DetailedResponseFormat();
                            Record.Identifier = Object.Code;
                            Record.Success = Reply.Success;
                            Record.Message = Reply.Message;
                            resp.responseDetail.Add(Record);
                            Logger.Log(_userService.GetUserCompanyId(), "Update", Reply.Message);
                        }
                    }
                    else
                    {
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "No data!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Update", Record.Message);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// DELETE on CustomerGroups: removes one group by code and returns a single detailed entry,
        /// mirroring the country and customer deletes.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Delete")]
        [Route("CustomerGroups")]
        [HttpDelete]
        public async Task<JsonResult> DeleteCustomerGroups(string code)
        {
            JsonDetailedResponse resp = new JsonDetailedResponse();
            DetailedResponseFormat Record = new DetailedResponseFormat();
            LogHelper Logger = new() { Controller = "Customer Groups API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };
            try
            {
                if (_userService.GetUserCompany().EnableDebugMode) { Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Code: " + code + "]"); }
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.read.ToString(), ControllerType.integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // Null or empty codes are answered with "Code cannot be empty!" without
                    // calling the logic layer.
                    if (!String.IsNullOrEmpty(code))
                    {
                        // The logic's Success and Message are copied unchanged into the entry
                        // returned to the caller.
                        JsonDefaultResponse Reply = await MasterDataCustomerGroup.Delete(code, _userService.GetUserId());
                        Record = new DetailedResponseFormat();
                        Record.Identifier = code;
                        Record.Success = Reply.Success;
                        Record.Message = Reply.Message;
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", Reply.Message);
                    }
                    else
                    {
                        Record = new DetailedResponseFormat();
                        Record.Success = false; Record.Message = "Code cannot be empty!";
                        resp.responseDetail.Add(Record);
                        Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
                    }
                }
                else
                {
                    Record = new DetailedResponseFormat();
                    Record.Success = false; Record.Message = "Unauthenticated access!";
                    resp.responseDetail.Add(Record);
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
                }
            }
            catch (Exception Ex)
            {
                // The exception is reported as a failed entry without an identifier and logged
                // under the Delete action.
                Record = new DetailedResponseFormat();
                Record.Success = false; Record.Message = LogHelper.GetExceptionMessage(Ex);
                resp.responseDetail.Add(Record);
                Logger.Log(_userService.GetUserCompanyId(), "Delete", Record.Message);
            }
            // The detailed response always holds at least one entry, because every branch above
            // adds one before reaching this return.
            return new JsonResult(resp);
        }
    }
}
