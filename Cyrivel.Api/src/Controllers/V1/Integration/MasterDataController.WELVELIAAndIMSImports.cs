/*
 * Four authorized POST endpoints take batches of vendors, customers or item masters and pass them
 * to static logic methods, which create the records or, on one endpoint, deactivate item masters.
 * Each endpoint runs the same steps: build a logger tagged with the caller's IP and username, log
 * the incoming count if the company has debug mode on, check write access to the integration area,
 * then call the logic layer only when the list has entries. Every outcome, including denial and
 * exceptions, is written into a JsonDetailedResponse as a DetailedResponseFormat row, so the
 * result is carried in the body's Success flag rather than in the HTTP status. The user service
 * supplies the username, user id and company for every step.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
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
        #region Vendors
        /// <summary>
        /// Create Vendors
        /// </summary>
        [Authorize]
        [HttpPost("CreateWELVELIAVendors"), SwaggerOperation(Summary = "Create")]
        public async Task<JsonResult> CreateWELVELIAVendors(JsonVendors data)
        {
            // resp is the envelope sent back to the client, and rsp is the result row added to its
            // responseDetail list.
            var resp = new JsonDetailedResponse();
            var rsp = new DetailedResponseFormat();
            // The logger stores the controller label, remote IP, username and action once, so each
            // Log call below only passes the company id, action text and message.
            var Logger = new LogHelper { Controller = "Vendors API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                // Debug logging is a per-company setting, and it runs before the access check, so
                // even a request that is later denied leaves a record of its payload size.
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Vendors.Count + "]");
                }
                                
                // Access depends on username, company, the Write action, the Integration area and
                // the remote IP together, and the same IP string is also recorded in the logger.
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    // When the list is empty, the logic layer is not called at all.
                    if (data != null && data.Vendors.Count > 0)
                    {
                        // The whole list goes to the logic method in one call with the caller's
                        // user id and company id, and the returned Success and Message are copied
                        // unchanged into the single response row.
                        var l = await MasterDataVendor.CreateWELVELIA(data.Vendors, _userService.GetUserId(), _userService.GetUserCompanyId());
                        rsp = new DetailedResponseFormat { Success = l.Success, Message = l.Message };
                        resp.responseDetail.Add(rsp);
                    }
                    else
                    {
                        // An empty payload counts as success, so a caller that sends zero vendors
                        // gets Success true while nothing is created or logged.
                        rsp = new DetailedResponseFormat { Success = true, Message = "No data!" };
                        resp.responseDetail.Add(rsp);
                    }
                }
                else
                {
                    // A denial is reported only in the body. JsonResult is returned without a
                    // status code, so the client still receives HTTP 200.
                    rsp = new DetailedResponseFormat { Success = false, Message = "Unauthenticated access!" };
                    resp.responseDetail.Add(rsp);
                    // Outside debug mode, only denials and exceptions are logged here. A
                    // successful import leaves no log entry from this method.
                    Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
                }
            }
            catch (Exception ex)
            {
                // An exception from the access check, the logic call or the debug log ends here.
                // The text from GetExceptionMessage goes to the client and is also logged.
                rsp = new DetailedResponseFormat { Success = false, Message = LogHelper.GetExceptionMessage(ex) };
                resp.responseDetail.Add(rsp);
                Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
            }

            // The caller has to read Success inside responseDetail to tell a completed import from
            // a failed one.
            return new JsonResult(resp);
        }
        #endregion

        #region Customers
        /// <summary>
        /// Create Customers
        /// </summary>
        [Authorize]
        [HttpPost("CreateWELVELIACustomers"), SwaggerOperation(Summary = "Create")]
        public async Task<JsonResult> CreateWELVELIACustomers(JsonCustomers data)
        {
            // Customer creation follows the vendor flow step for step. Only the list property, the
            // logic class and the logger's controller label differ.
            var resp = new JsonDetailedResponse();
            var rsp = new DetailedResponseFormat();
            var Logger = new LogHelper { Controller = "Customers API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.Customers.Count + "]");
                }
                                
                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.Customers.Count > 0)
                    {
                        // MasterDataCustomer.CreateWELVELIA receives the full customer list, and
                        // its single result becomes the response row.
                        var l = await MasterDataCustomer.CreateWELVELIA(data.Customers, _userService.GetUserId(), _userService.GetUserCompanyId());
                        rsp = new DetailedResponseFormat { Success = l.Success, Message = l.Message };
                        resp.responseDetail.Add(rsp);
                    }
                    else
                    {
                        rsp = new DetailedResponseFormat { Success = true, Message = "No data!" };
                        resp.responseDetail.Add(rsp);
                    }
                }
                else
                {
                    rsp = new DetailedResponseFormat { Success = false, Message = "Unauthenticated access!" };
                    resp.responseDetail.Add(rsp);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
                }
            }
            catch (Exception ex)
            {
                rsp = new DetailedResponseFormat { Success = false, Message = LogHelper.GetExceptionMessage(ex) };
                resp.responseDetail.Add(rsp);
                Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
            }

            return new JsonResult(resp);
        }
        #endregion

        #region ItemMasters
        /// <summary>
        /// CreateIMS
        /// </summary>
        [Authorize]
        [HttpPost("CreateIMS"), SwaggerOperation(Summary = "CreateIMS")]
        public async Task<JsonResult> CreateIMS(JsonItemMasters data)
        {
            // Item master creation follows the same flow, but it sends the list to
            // MasterDataItemMaster.CreateIMS under the "Item Masters API" label.
            var resp = new JsonDetailedResponse();
            var rsp = new DetailedResponseFormat();
            var Logger = new LogHelper { Controller = "Item Masters API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Create" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Create", "Incoming API [Total Data Count: " + data.ItemMasters.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ItemMasters.Count > 0)
                    {
                        var l = await MasterDataItemMaster.CreateIMS(data.ItemMasters, _userService.GetUserId(), _userService.GetUserCompanyId());
                        rsp = new DetailedResponseFormat { Success = l.Success, Message = l.Message };
                        resp.responseDetail.Add(rsp);
                    }
                    else
                    {
                        // As with vendors and customers, an empty item list reports Success true
                        // with "No data!".
                        rsp = new DetailedResponseFormat { Success = true, Message = "No data!" };
                        resp.responseDetail.Add(rsp);
                    }
                }
                else
                {
                    rsp = new DetailedResponseFormat { Success = false, Message = "Unauthenticated access!" };
                    resp.responseDetail.Add(rsp);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
                }
            }
            catch (Exception ex)
            {
                // Setting the properties one by one builds the same failure row as the object
                // initializers used in the other catch blocks.
                rsp = new DetailedResponseFormat();
                rsp.Success = false;
                rsp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(rsp);
                Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// DeactivateItemIMS
        /// </summary>
        [Authorize]
        [HttpPost("DeactivateItemIMS"), SwaggerOperation(Summary = "DeactivateItemIMS")]
        public async Task<JsonResult> DeactivateItemIMS(JsonItemMasters data)
        {
            // Deactivation uses the same JsonItemMasters payload as CreateIMS and the same Write
            // permission check. No separate permission is checked for deactivating.
            var resp = new JsonDetailedResponse();
            var rsp = new DetailedResponseFormat();
            // This logger is created with the action "Delete", which tags the entries it writes.
            var Logger = new LogHelper { Controller = "Item Masters API", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "Delete" };

            try
            {
                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Delete", "Incoming API [Total Data Count: " + data.ItemMasters.Count + "]");
                }

                if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.Write.ToString(), ControllerType.Integration.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
                {
                    if (data != null && data.ItemMasters.Count > 0)
                    {
                        // The full list is passed to DeactivateItemIMS with the caller's identity,
                        // and its Success and Message become the response row.
                        var l = await MasterDataItemMaster.DeactivateItemIMS(data.ItemMasters, _userService.GetUserId(), _userService.GetUserCompanyId());
                        rsp = new DetailedResponseFormat { Success = l.Success, Message = l.Message };
                        resp.responseDetail.Add(rsp);
                    }
                    else
                    {
                        // An empty deactivation request also returns success without calling the
                        // logic layer.
                        rsp = new DetailedResponseFormat { Success = true, Message = "No data!" };
                        resp.responseDetail.Add(rsp);
                    }
                }
                else
                {
                    rsp = new DetailedResponseFormat { Success = false, Message = "Unauthenticated access!" };
                    resp.responseDetail.Add(rsp);
                    Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
                }
            }
            catch (Exception ex)
            {
                rsp = new DetailedResponseFormat();
                rsp.Success = false;
                rsp.Message = LogHelper.GetExceptionMessage(ex);
                resp.responseDetail.Add(rsp);
                Logger.Log(_userService.GetUserCompanyId(), "Create", rsp.Message);
            }

            return new JsonResult(resp);
        }
        #endregion
    }
}
