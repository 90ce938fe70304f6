/*
 * Manual endpoints that re-run or inspect integration postings made through PelvilixAPI and resend
 * related notification emails. Each action builds its own LogHelper from the caller's IP address
 * and username, opens a Dapper connection taken from a new CyrivelDataEntities context, and
 * returns a JsonBatchResponse wrapped in a JsonResult. ManualGetDO and ManualPOASNPost build
 * request models from database rows, while ManualPostByLog rebuilds them from JSON payloads stored
 * in a_system_log. CheckPOPostedQty reads those same logs only to add up quantities.
 * ManualAdjustmentPost hands adjustment ids to IntegrationHelper, and ManualTriggerEmail resends a
 * notification.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core;
using Cyrivel.Data.Models;
using Cyrivel.Core.V1.Logics.Integration.PELVILIX;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using Cyrivel.Core.Helpers;
using Newtonsoft.Json;
using Cyrivel.Core.Models.Pelvilix;
using Cyrivel.Core.V2.Helpers;
using EmailHelper = Cyrivel.Core.V2.Helpers.EmailHelper;
using LogHelper = Cyrivel.Core.Helpers.LogHelper;

namespace Cyrivel.Api.Controllers.V2.Pelvilix
{
    public partial class DataController : ControllerBase
    {

        /// <summary>
        /// Requests a DO number for one order, then sends the "Transfer Out" email when the request
        /// succeeds. Orders with IsTransfer set skip all of this, and resp is returned as first
        /// constructed. FirstOrDefault gives null when no row matches, the IsTransfer read then
        /// throws, and this action has no try block.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("ManualGetDO")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> ManualGetDO(int orderId)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualTransferPost"
            };

            // Disposing the connection ends the using. Dapper opens a closed connection for each
            // query and closes it again afterwards.
            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                var order = connection.Query<a_order>(@"select * from a_order where OrderId = @Order", new {Order = orderId}).FirstOrDefault();
                if (!order.IsTransfer)
                {
                    // The same RefNo goes into all three reference fields, so the request covers
                    // exactly one order reference. ANTZDOId carries the internal OrderId.
                    var doModel = new GetM3DOModel
                    {
                        MGRORN = order.RefNo,
                        F_RORN = order.RefNo,
                        T_RORN = order.RefNo,
                        ANTZDOId = order.OrderId
                    };

                    // The company id, user id and username all come from the signed-in user, and
                    // "DONumberRetrieval" labels this call.
                    var response = await PelvilixAPI.GetDONumber2(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), doModel, true, "DONumberRetrieval");
                    if (response.Success)
                    {
                        resp.Success = true;
                        resp.Message = "DO number retrieved";
                        var type = "Transfer Out";
                        // An email is sent only if the caller's company has an active notification
                        // named "Transfer Out". The query returns NotificationId or null.
                        var template = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { @Type = type, compId = _userService.GetUserCompanyId() });
                        if (template != null)
                        {
                            // The return value of SendDODNMappedEmail is not used, and the reply
                            // stays successful whatever the email step does.
                            var t = EmailHelper.SendDODNMappedEmail(_userService.GetUserCompanyId(), order.OrderId, true, type);
                        }
                    }
                    else
                    {
                        // A failed retrieval is logged and reported to the caller, and no email is
                        // sent.
                        Logger.Log(1, TransactionType.PELVILIX_DONumberRetrieval.ToString(), "Transfer picking (vsfa to non-vsfa) DO number retrieval failed");
                        resp.Success = false;
                        resp.Message = "DO number retrieval failed";
                    }
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Rebuilds goods-receiving payloads from receiving serial rows after a fixed cutoff
        /// timestamp and posts one payload per receiving reference and warehouse. The action takes
        /// no input and always reports success unless an exception escapes.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("ManualPOASNPost")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> ManualPOASNPost()
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualPOASNPost"
            };

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // Each row is one receiving detail. QTY is the summed serial quantity for that
                // detail, and OEND is the detail quantity minus that sum. Receivings with DocType
                // 'DODN' are excluded. Columns before RIDL fill the header and RIDL onward fill
                // the detail, which matches splitOn below.
                var sql = @"SELECT
f.Code as WHLO,
c.ReceivingRefNo as SUDO, 
d.Code as SUNO, 
b.LineNo as RIDL, 
e.Code as ITNO, 
b.SupplierRefNo as RIDN, 
cast(sum(a.Qty) as unsigned) as QTY, 
b.CtnNumber as PACN,
(b.Qty - sum(a.Qty)) as OEND
FROM a_receiving_serial a 
inner join a_receiving_detail b on a.ReceivingDetailId = b.ReceivingDetailId
inner join a_receiving c on c.ReceivingId = b.ReceivingId 
inner join a_vendor d on c.VendorId = d.VendorId
inner join a_item_master e on e.ItemMasterId = b.ItemMasterId
inner join a_warehouse f on f.WarehouseId = c.WarehouseId
where a.ReceivedDate > '2023-08-17 23:59:00' and c.DocType != 'DODN' group by b.ReceivingDetailId";
                // Dapper multi-mapping gives each row its own header object holding a one-item
                // detail list.
                var result = connection.Query<GoodsReceivingModel, GoodsReceivingDetails, GoodsReceivingModel>(sql,
                    (header, detail) =>
                    {
                        header.GoodsReceivingDetails = new List<GoodsReceivingDetails>();
                        header.GoodsReceivingDetails.Add(detail);
                        return header;
                    }, splitOn: "RIDL").ToList();

                // Rows are merged by SUDO plus WHLO. Single() works because each row's list was
                // given exactly one detail above. For example, three detail rows with the same
                // SUDO and WHLO become one header with three details, and the first row's header
                // fields are kept.
                var receivingHeaders = result.GroupBy(x => new { x.SUDO, x.WHLO })
                                          .Select(g =>
                                          {
                                              var first = g.First();
                                              first.GoodsReceivingDetails = g.Select(p => p.GoodsReceivingDetails.Single()).ToList();
                                              return first;
                                          })
                                          .ToList();

                foreach (var order in receivingHeaders)
                {
                    // The ReceivingId of the active receiving with the same reference and
                    // warehouse code is passed along with the payload.
                    var receivingId = connection.ExecuteScalar<long>("select ReceivingId from a_receiving a inner join a_warehouse b on a.warehouseid = b.warehouseid where a.ReceivingRefNo = @RefNo and b.Code = @Code and a.IsActive", new { RefNo = order.SUDO, Code = order.WHLO });

                    // Every header gets the fixed WHSL value "M1APRV" and an empty BRE2.
                    order.WHSL = "M1APRV";
                    order.BRE2 = "";
                    order.GoodsReceivingDetails.ForEach(x =>
                    {
                        // GEDT is today's server date as eight digits, year then month then day.
                        x.GEDT = DateTime.Today.ToString("yyyyMMdd");
                        // OEND changes from a remaining quantity into a flag. A detail quantity of
                        // 10 with 10 received leaves 0, giving "1". With 7 received it leaves 3,
                        // giving "0". The cast truncates, so a remainder of 0.5 becomes 0 and
                        // gives "1".
                        x.OEND = (int)decimal.Parse(x.OEND) <= 0 ? "1" : "0";
                    });
                    // The result of GoodsReceiving is not checked, so the log entry that follows
                    // is written for every header.
                    await PelvilixAPI.GoodsReceiving(_userService.GetUserCompanyId(), _userService.GetUserId(), _userService.GetUsername(), order, true, "POASNReceiving", receivingId);
                    Logger.Log(1, "Manual Integration (PO/ASN)", order.SUDO + " integrated Successfully!");
                }

                // Success is reported once the loop finishes. An exception in any iteration is not
                // caught here and stops the remaining headers.
                resp.Success = true;
                resp.Message = "Successfully integrated";
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Adds up the QTY values from every successful GRN_POSTING_END log whose description
        /// contains orderNo. Because this is a LIKE substring match, "PO1" also matches logs for
        /// "PO12".
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("CheckPOPostedQty")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> CheckPOPostedQty(string orderNo)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "CheckPOPostedQty"
            };

            using (var connection = new CyrivelDataEntities().Database.Connection)
            {
                // The connection is opened explicitly, so Dapper leaves it open, and the using
                // block closes it.
                connection.Open();
                var sql = "SELECT * FROM a_system_log where operation = 'GRN_POSTING_END' and Description like @OrderNo and Description like '%Success%'";
                int total = 0;
                // ToList returns an empty list when nothing matches, and the reply then reads
                // "Posted Qty: 0".
                var logMain = connection.Query<a_system_log>(sql, new { OrderNo = "%"+orderNo+"%" }).ToList();
                if (logMain != null) {
                    foreach (var lm in logMain) {
                        // The logged payload is taken as everything from the first '{' in
                        // Description onward.
                        string resJson = lm.Description.Substring(lm.Description.IndexOf('{'));
                        var intgModel = JsonConvert.DeserializeObject<GoodsReceivingModel>(resJson);
                        // Each detail's QTY string is parsed as an int. Two logs with lines of 5
                        // and 3 and a line of 2 give a total of 10.
                        total += intgModel.GoodsReceivingDetails.Sum(x => int.Parse(x.QTY));
                    }

                    resp.Success = true;
                    resp.Message = "Posted Qty: " + total;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "Log not found";
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Replays request payloads from START log entries of the listed posting controllers within
        /// a fixed window. Each replay uses company 1, user id 1 and username "manual.poster".
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("ManualPostByLog")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> ManualPostByLog()
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualPost"
            };
            try
            {
                using (var db = new CyrivelDataEntities())
                {
                    // A second context supplies the Dapper connection, and db is used only for the
                    // LINQ receiving lookups.
                    using (var connection = new CyrivelDataEntities().Database.Connection)
                    {
                        var compId = 1;
                        var operation = "Create";
                        // Four controllers are read, but only GRN and TRF_IN entries are reposted.
                        // ADJ and PPCFM entries are loaded and passed over.
                        var integrationType = new List<string>() { "GRN_POSTING API", "TRF_IN_POSTING API", "ADJ_POSTING API", "PPCFM_POSTING API" };
                        DateTime fromDate = new DateTime(2023, 11, 11, 0, 0, 0);
                        DateTime toDate = new DateTime(2023, 11, 16, 23, 59, 59);
                        // Dapper expands the list parameter into an IN clause.
                        var logMain = connection.Query<a_system_log>(@"select * from a_system_log where controller in @IntegrationType
                                and TransactedDate >= @FromDate and TransactedDate <= @ToDate and Operation != @Operation", new { IntegrationType = integrationType, FromDate = fromDate, ToDate = toDate, Operation = operation }).ToList();
                        // Only entries whose Operation contains "START" are kept, so each posting
                        // is replayed from its logged request rather than its end record.
                        logMain = logMain.Where(s => s.Operation.Contains("START")).ToList();
                        foreach (var lm in logMain)
                        {
                            var resJson = lm.Description.Substring(lm.Description.IndexOf('{'));
                            // For example, "GRN_POSTING API" takes this branch and "TRF_IN_POSTING
                            // API" takes the next one.
                            if (lm.Controller.Contains("GRN"))
                            {
                                var username = "manual.poster";
                                var intgModel = JsonConvert.DeserializeObject<GoodsReceivingModel>(resJson);
                                // The receiving is matched on SUDO alone. A missing match throws
                                // into the catch, which stops the remaining entries, while entries
                                // already posted stay posted.
                                var receivingId = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == intgModel.SUDO).ReceivingId;

                                await PelvilixAPI.GoodsReceiving(compId, 1, username, intgModel, true, "POASNReceiving", receivingId);
                            }
                            else if (lm.Controller.Contains("TRF_IN"))
                            {
                                var username = "manual.poster";
                                var intgModel = JsonConvert.DeserializeObject<TransferInConfirmationModel>(resJson);
                                // Transfer-in payloads are matched to a receiving by RIDN instead
                                // of SUDO.
                                var receivingId = db.a_receiving.FirstOrDefault(s => s.ReceivingRefNo == intgModel.RIDN).ReceivingId;

                                await PelvilixAPI.TransferInConfirmation(compId, 1, username, intgModel, true, "NonVSFAReceiving", receivingId);
                            }
                        }

                        resp.Success = true;
                        resp.Message = "Posted";
                        // This summary log uses the caller's company id, while the postings above
                        // used company 1.
                        Logger.Log(_userService.GetUserCompanyId(), "Data", "Posted to M3");
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the reply, and the full exception is logged only
                // when the caller's company has EnableDebugMode.
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", LogHelper.GetExceptionMessage(ex));
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Posts each adjustment in the comma-separated Orders string through IntegrationHelper,
        /// one id at a time. "12,15" gives ids 12 and 15. An empty or non-numeric entry makes
        /// int.Parse throw before anything is posted, and the catch reports the error.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("ManualAdjustmentPost")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> ManualAdjustmentPost(JsonOrderQuery query)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualAdjustmentPost"
            };
            try
            {
                var orderIds = query.Orders.Split(',').Select(int.Parse).ToList();
                if (orderIds != null && orderIds.Count > 0) {
                    foreach (var orderId in orderIds) {
                        var model = new IntegrationModel
                        {
                            CompId = _userService.GetUserCompanyId(),
                            UserId = _userService.GetUserId(),
                            AdjustmentId = orderId,
                            TransactionType = TransactionType.SW_AdjustmentPost
                        };
                        // A reply of "No integration" means nothing was posted, so no per-id log
                        // is written.
                        var response = await Core.Helpers.IntegrationHelper.PostDataAsync(model);
                        if (response.Message != "No integration")
                        {
                            if (response.Success)
                                Logger.Log(1, "API Integration", $"Adjustment Ref No: [{orderId}] successfully integrated.");
                            else
                                Logger.Log(1, "API Integration", $"Failed to integrate Adjustment Ref No: [{orderId}].");
                        }
                    }                  
                }

                // Success is reported after the loop whatever each id's result was, and per-id
                // failures appear only in the log.
                resp.Success = true;
                resp.Message = "Posted";
                Logger.Log(_userService.GetUserCompanyId(), "Data", "Posted to M3");
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", LogHelper.GetExceptionMessage(ex));
                }
            }

            return new JsonResult(resp);
        }

        /// <summary>
        /// Resends the "Transfer In (Completed)" email for an order, for company 1 only. Only type
        /// "DO" does anything, and any other type still returns success.
        /// </summary>
        [Authorize]
        [HttpPost]
        [Route("ManualTriggerEmail")]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        public async Task<JsonResult> ManualTriggerEmail(int orderId, string type)
        {
            var resp = new JsonBatchResponse();
            var Logger = new LogHelper
            {
                Controller = "Data",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "ManualAdjustmentPost"
            };
            try
            {
                using (var connection = new CyrivelDataEntities().Database.Connection)
                {
                    if (type == "DO")
                    {
                        var type2 = "Transfer In (Completed)";
                        // The template check uses company 1 rather than the caller's company, and
                        // the email is sent only if that active notification exists.
                        var template = connection.QueryFirstOrDefault("select NotificationId from a_notification where Name = @Type and CompanyId = @compId and IsActive", new { @Type = type2, compId = 1 });
                        if (template != null)
                        {
                            var t = EmailHelper.SendDODNMappedEmail(1, orderId, false, type2);
                        }
                    }
                }

                // The reply and log say "Posted" even when no email was sent.
                resp.Success = true;
                resp.Message = "Posted";
                Logger.Log(_userService.GetUserCompanyId(), "Data", "Posted to M3");
            }
            catch (Exception ex)
            {
                resp.Success = false;
                resp.Message = ex.Message;

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", LogHelper.GetExceptionMessage(ex));
                }
            }

            return new JsonResult(resp);
        }
    }
}
