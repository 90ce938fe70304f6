/*
 * Accepts inbound order and receiving documents on two authorized POST endpoints, picks a handler
 * from the doctype query value, and returns that handler's JsonDefaultResponse inside a
 * JsonResult. Both actions check API access for the integration action and reject unknown doctypes
 * and empty reference numbers. They then look up an active local record with that reference number
 * in a new CyrivelDataEntities context. No match routes the payload to a create call; a match
 * routes it by the exact status string to a cancel, close or fallback call. The injected
 * IUserService supplies identity for every step. Exceptions during lookup or handling are reported
 * as Success = false with the reference number in the message.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Models;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Logics.Integration.GARVONIA;
using Cyrivel.Data.Model;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using System;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.GARVONIA
{
    /// <summary>
    /// There is no class-level route; each action declares its full path, so orders arrive at
    /// api/Order/RegisterOrder and receipts at api/Receiving/RegisterReceiving, both hidden from
    /// API explorer output.
    /// </summary>
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class OrderIntegrationController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's username, user id, company id and company settings; nothing else
        /// is shared between the two actions.
        /// </summary>
        private readonly IUserService _userService;

        public OrderIntegrationController(IUserService userService)
        {
            _userService = userService;
        }

        /// <summary>
        /// Handles doctype SO, SO2 and TO. Each of the three blocks below compares doctype for
        /// equality, so only one can match, and the response it leaves in resp is the one returned
        /// at the end.
        /// </summary>
        [Authorize]
        [Route("api/Order/RegisterOrder")]
        [HttpPost]
        public async Task<JsonResult> OrderUpdate(JsonDataClass.Garvonia.OrderFormat data, [FromQuery] string doctype)
        {
            // Stays a default response unless a check fails or a handler assigns its own result.
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            // Read once and passed to every integration call in this action.
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            LogHelper Logger = new LogHelper() { Controller = "OrderIntegrationAPI", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "OrderUpdate" };
            // Unlike the master-data actions, the debug logging and access check here sit outside
            // any try block, so an exception from them is not turned into a JSON error.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                Logger.Log(_userService.GetUserCompanyId(), LogTitleType.ApiInbound.ToString(), "DocType: " + doctype + ", Request Body:" + JsonConvert.SerializeObject(data), null);
            }

            // Uses the integration action with the API_INTEGRATION controller type, a different
            // permission from the master-data endpoints; a refusal returns immediately under the
            // ApiAccess log title.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.integration.ToString(), ControllerType.API_INTEGRATION.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Unauthenticated access!";
                // Access refusals use LogTitleType.ApiAccess, while later failures use plain text
                // titles such as Checking Doc Type or Sales Order.
                Logger.Log(compId, LogTitleType.ApiAccess.ToString(), resp.Message, null);
                return new JsonResult(resp);
            }

            // The match is exact and case-sensitive: "so" or a missing (null) doctype fails every
            // comparison and gets the wrong-type error.
            if (doctype != "SO" && doctype != "TO" && doctype != "SO2")
            {
                resp.Success = false;
                resp.Message = "Error! Wrong document type";
                Logger.Log(compId, "Checking Doc Type", resp.Message, null);
                return new JsonResult(resp);
            }

            if (doctype == "SO")
            {
                // ns_soid is the key used to find an existing order, so an empty value stops the
                // request before any database work.
                if (string.IsNullOrEmpty(data.ns_soid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Sales Order Ref No cannot be empty!";
                    Logger.Log(compId, "Sales Order", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    // A new context is created for each lookup and used only for this existence
                    // check; the integration calls receive the payload and ids, not this context.
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    // A sales-order match must be active and not a transfer, so a transfer order
                    // with the same RefNo does not count as an existing sales order.
                    var orderExist = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_soid && s.IsActive && !s.IsTransfer);
                    // Creation depends only on absence: a first-seen order is created even if its
                    // status is already Cancelled or Closed.
                    if (orderExist == null)
                    {
                        // The create handler receives the whole payload plus the ids read at the
                        // start of the action.
                        resp = await OracleNetSuiteAPI.CreateSalesOrder(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        // Status strings are compared exactly; any value other than Cancelled or
                        // Closed, including null, falls through to the update call.
                        if (data.status == "Cancelled")
                        {
                            resp = await OracleNetSuiteAPI.CancelSalesOrder(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseSalesOrder(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            resp = await OracleNetSuiteAPI.UpdateSalesOrder(data: data, compId: compId, userId: userId);
                        }
                    }
                    // Logs the handler's message under the Sales Order title whether the handler
                    // reports success or not.
                    Logger.Log(compId, "Sales Order", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    // Wraps the exception text with the reference number; for example, a ns_soid
                    // of S100 gives "Sales Order Ref No {S100} hit an exception error - " followed
                    // by the exception text.
                    resp.Message = "Sales Order Ref No {" + data.ns_soid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Sales Order", resp.Message, null);
                }
            }

            // SO2 repeats the SO flow with the same lookup, create, cancel and close calls; only
            // the final update goes to UpdateSalesOrder2.
            if (doctype == "SO2")
            {
                if (string.IsNullOrEmpty(data.ns_soid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Sales Order Ref No cannot be empty!";
                    Logger.Log(compId, "Sales Order", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    var orderExist = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_soid && s.IsActive && !s.IsTransfer);
                    if (orderExist == null)
                    {
                        resp = await OracleNetSuiteAPI.CreateSalesOrder(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        if (data.status == "Cancelled")
                        {
                            resp = await OracleNetSuiteAPI.CancelSalesOrder(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseSalesOrder(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            resp = await OracleNetSuiteAPI.UpdateSalesOrder2(data: data, compId: compId, userId: userId);
                        }
                    }
                    Logger.Log(compId, "Sales Order", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Sales Order Ref No {" + data.ns_soid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Sales Order", resp.Message, null);
                }
            }

            // Transfer orders are keyed by ns_toid instead of ns_soid, and a missing value is
            // reported under the Transfer Order log title.
            if (doctype == "TO")
            {
                if (string.IsNullOrEmpty(data.ns_toid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Transfer Order Ref No cannot be empty!";
                    Logger.Log(compId, "Transfer Order", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    // Only active transfer rows whose TransferType is not IsConverted count as
                    // existing. For example, if the only active row for ns_toid T1 has
                    // TransferType IsConverted, the lookup finds nothing and the payload goes to
                    // the create call.
                    var orderExist = await db.a_order.FirstOrDefaultAsync(s => s.RefNo == data.ns_toid && s.IsActive && s.IsTransfer && s.TransferType != "IsConverted");
                    if (orderExist == null)
                    {
                        resp = await OracleNetSuiteAPI.CreateTransferOrder(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        if (data.status == "Cancelled")
                        {
                            resp = await OracleNetSuiteAPI.CancelTransferOrder(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseTransferOrder(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            // Any status other than Cancelled or Closed updates the existing
                            // transfer order.
                            resp = await OracleNetSuiteAPI.UpdateTransferOrder(data: data, compId: compId, userId: userId);
                        }
                    }
                    Logger.Log(compId, "Transfer Order", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Transfer Order Ref No {" + data.ns_toid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Transfer Order", resp.Message, null);
                }
            }

            // Reached after whichever doctype block ran; the early returns above cover access,
            // doctype and empty-reference failures.
            return new JsonResult(resp);
        }

        /// <summary>
        /// Handles doctype PO, RT, RV and WO from the same OrderFormat payload. Each type reads a
        /// different reference field (ns_poid, ns_raid, ns_vraid, ns_woid), and only one block can
        /// match.
        /// </summary>
        [Authorize]
        [Route("api/Receiving/RegisterReceiving")]
        [HttpPost]
        public async Task<JsonResult> ReceivingUpdate(JsonDataClass.Garvonia.OrderFormat data, [FromQuery] string doctype)
        {
            JsonDataClass.JsonDefaultResponse resp = new JsonDataClass.JsonDefaultResponse();

            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            // The ReceivingUpdate action label separates these log entries from OrderUpdate, which
            // shares the OrderIntegrationAPI controller label.
            LogHelper Logger = new LogHelper() { Controller = "OrderIntegrationAPI", ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(), Username = _userService.GetUsername(), Action = "ReceivingUpdate" };
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                Logger.Log(_userService.GetUserCompanyId(), LogTitleType.ApiInbound.ToString(), "DocType: " + doctype + ", Request Body:" + JsonConvert.SerializeObject(data), null);
            }

            // Called with the same arguments as in OrderUpdate, so both endpoints rely on one
            // permission.
            if (!AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), ActionType.integration.ToString(), ControllerType.API_INTEGRATION.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                resp.Success = false;
                resp.Message = "Unauthenticated access!";
                Logger.Log(compId, LogTitleType.ApiAccess.ToString(), resp.Message, null);
                return new JsonResult(resp);
            }

            // Same exact, case-sensitive filter as the order action, applied to the four receiving
            // document codes.
            if (doctype != "PO" && doctype != "RT" && doctype != "RV" && doctype != "WO")
            {
                resp.Success = false;
                resp.Message = "Error! Wrong document type";
                Logger.Log(compId, "Checking Doc Type", resp.Message, null);
                return new JsonResult(resp);
            }

            if (doctype == "PO")
            {
                // An empty ns_poid stops the request before the database is opened.
                if (string.IsNullOrEmpty(data.ns_poid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Purchase Order Ref No cannot be empty!";
                    Logger.Log(compId, "Receiving Order", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    // Purchase orders are matched in a_receiving by ReceivingRefNo rather than in
                    // a_order, and only active rows count.
                    var receivingExist = await db.a_receiving.FirstOrDefaultAsync(s => s.ReceivingRefNo == data.ns_poid && s.IsActive);
                    if (receivingExist == null)
                    {
                        resp = await OracleNetSuiteAPI.CreateReceivingOrder(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        // Three spellings lead to cancellation here, so a PO with status Reject or
                        // Rejected is cancelled just like Cancelled; the other document types
                        // cancel only on Cancelled.
                        if (data.status == "Cancelled" || data.status == "Rejected" || data.status == "Reject")
                        {
                            resp = await OracleNetSuiteAPI.CancelReceivingOrder(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseReceivingOrder(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            // For an existing PO, any other status goes to CreatePOReceiving
                            // rather than to an update call.
                            resp = await OracleNetSuiteAPI.CreatePOReceiving(data: data, compId: compId, userId: userId);
                        }
                    }
                    // Logged under Receiving Order, the same title used for this block's
                    // empty-reference and exception cases.
                    Logger.Log(compId, "Receiving Order", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Receiving Order Ref No {" + data.ns_poid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Receiving Order", resp.Message, null);
                }
            }

            // The WO block comes before RT and RV but, being an equality test, runs only for WO.
            if (doctype == "WO")
            {
                if (string.IsNullOrEmpty(data.ns_woid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Work Order Ref No cannot be empty!";
                    Logger.Log(compId, "Work Order", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    // Work orders, customer returns and vendor returns all live in a_misc and are
                    // told apart by Type: WO here, CR for doctype RT and VR for doctype RV.
                    var workOrderExist = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "WO" && s.RefNo == data.ns_woid && s.IsActive);
                    if (workOrderExist == null)
                    {
                        resp = await OracleNetSuiteAPI.CreateWorkOrder(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        if (data.status == "Cancelled")
                        {
                            resp = await OracleNetSuiteAPI.CancelWorkOrder(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseWorkOrder(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            // Unlike most handlers here, this one is an instance method, so a new
                            // integration object is created for the call.
                            resp = await new OracleNetSuiteAPI().UpdateOrdersDetails(data: data, compId: compId, userId: userId);
                        }
                    }
                    Logger.Log(compId, "Work Order", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Work Order Ref No {" + data.ns_woid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Work Order", resp.Message, null);
                }
            }

            if (doctype == "RT")
            {
                // Doctype RT is keyed by ns_raid and logged under the Customer Return
                // Authorization title.
                if (string.IsNullOrEmpty(data.ns_raid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Customer Return Ref No cannot be empty!";
                    Logger.Log(compId, "Customer Return Authorization", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    // A customer return is looked up with Type CR even though the request doctype
                    // is RT.
                    var customerReturnExist = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "CR" && s.RefNo == data.ns_raid && s.IsActive);
                    if (customerReturnExist == null)
                    {
                        resp = await OracleNetSuiteAPI.CreateCustomerReturn(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        if (data.status == "Cancelled")
                        {
                            resp = await OracleNetSuiteAPI.CancelCustomerReturn(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseCustomerReturn(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            // For an existing return with any other status, an instance method on
                            // a new integration object handles the request.
                            resp = await new OracleNetSuiteAPI().CreateCustomerReturnAuth(data: data, compId: compId, userId: userId);
                        }
                    }
                    Logger.Log(compId, "Customer Return Authorization", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    resp.Message = "Customer Return Ref No {" + data.ns_raid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Customer Return Authorization", resp.Message, null);
                }
            }

            if (doctype == "RV")
            {
                if (string.IsNullOrEmpty(data.ns_vraid))
                {
                    resp.Success = false;
                    resp.Message = "Error!" + "  " + "Vendor Return Ref No cannot be empty!";
                    Logger.Log(compId, "Vendor Return", resp.Message, null);
                    return new JsonResult(resp);
                }

                try
                {
                    CyrivelDataEntities db = new CyrivelDataEntities();
                    // Vendor returns match a_misc rows with Type VR and the ns_vraid reference.
                    var vendorReturnExist = await db.a_misc.FirstOrDefaultAsync(s => s.Type == "VR" && s.RefNo == data.ns_vraid && s.IsActive);
                    if (vendorReturnExist == null)
                    {
                        resp = await OracleNetSuiteAPI.CreateVendorReturn(data: data, compId: compId, userId: userId);
                    }
                    else
                    {
                        if (data.status == "Cancelled")
                        {
                            resp = await OracleNetSuiteAPI.CancelVendorReturn(data: data, compId: compId, userId: userId);
                        }
                        else if (data.status == "Closed")
                        {
                            resp = await OracleNetSuiteAPI.CloseVendorReturn(data: data, compId: compId, userId: userId);
                        }
                        else
                        {
                            resp = await OracleNetSuiteAPI.UpdateVendorReturn(data: data, compId: compId, userId: userId);
                        }
                    }
                    Logger.Log(compId, "Vendor Return", resp.Message, null);
                }
                catch (Exception ex)
                {
                    resp.Success = false;
                    // As in every block, the reference number is echoed in braces so the failing
                    // document can be found in the log.
                    resp.Message = "Vendor Return Ref No {" + data.ns_vraid + "} hit an exception error" + " " + "-" + " " + LogHelper.GetExceptionMessage(ex);
                    Logger.Log(compId, "Vendor Return", resp.Message, null);
                }
            }

            // Returns the result of the single matching block, or the failure set by its catch.
            return new JsonResult(resp);
        }
    }
}
