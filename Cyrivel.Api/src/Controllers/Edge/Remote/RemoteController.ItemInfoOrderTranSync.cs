/*
 * Three authorized GET endpoints, hidden from the API explorer, hand sync record sets to a remote
 * client. Each follows the same path: it passes the caller's lastSyncDate and fullSync unchanged
 * to a SyncDatabase query and places the rows in a response object with a Success flag and a
 * Message. Empty or failed results come back as Success false with a message. The
 * SyncDatabase.CompressedTransmission setting decides whether the response goes out plain or
 * through CompressionHelper.CompressJson.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Core.V2.Logics;
using Cyrivel.Sync.Helpers;
using Cyrivel.Sync.Model;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.Edge.Remote
{
    public partial class RemoteController : ControllerBase
    {
        #region Remote Controller

        /// <summary>
        /// The route segment, not the method name, is the URL path, so renaming the method leaves
        /// clients unaffected while changing Route breaks them.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetItemInfo2")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetItemInfo2(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncItemInfo2();
            // The logger is built before the query, but only the catch block uses it, and it
            // records client IP and username alongside the error.
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetItemInfo2"
            };

            try
            {
                IEnumerable<j_item_info2> data = await SyncDatabase.GetItemInfos2(lastSyncDate, fullSync);
                // A null and an empty result are treated alike: both fall to the failure branch,
                // so a client gets Success false even when nothing has changed since lastSyncDate.
                if (data != null && data.ToList().Count != 0)
                {
                    resp.ItemInfos = data.ToList();
                    resp.Success = true;
                }
                else
                {
                    // This message is the only way a client tells "no rows" apart from an
                    // exception, since both set Success false.
                    resp.Success = false;
                    resp.Message = "No item info 2 found";
                }
            }
            catch (Exception e)
            {
                // The exception is swallowed and its message returned to the caller; JsonResult
                // keeps its default status, so the client gets HTTP 200 with Success false instead
                // of an error code.
                resp.Success = false;
                resp.Message = e.Message;

                // Logging depends on the current user's company having EnableDebugMode set;
                // otherwise the failure leaves no server-side record.
                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            // The same CompressedTransmission check decides the reply format in all three
            // endpoints, so clients must decode whichever form it selects, in both the success and
            // failure cases.
            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetOrderTran")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetOrderTran(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncOrderTran();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrderTran"
            };

            try
            {
                // Same pattern as GetItemInfo2, differing only in the query, the response type and
                // the empty-result message.
                IEnumerable<j_order_tran> data = await SyncDatabase.GetOrderTrans(lastSyncDate, fullSync);
                if (data != null && data.ToList().Count != 0)
                {
                    resp.OrderTrans = data.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order transaction found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        [Authorize]
        [SwaggerOperation(Summary = "API to login and retrieve token")]
        [Route("GetOrderTranDetail")]
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public async Task<JsonResult> GetOrderTranDetail(DateTime lastSyncDate, bool fullSync)
        {
            var resp = new JsonSyncOrderTranDetail();
            var Logger = new LogHelper
            {
                Controller = "RemoteApi",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "GetOrderTranDetail"
            };

            try
            {
                // Same flow again, for the detail rows; the Message and Success handling matches
                // the other two endpoints exactly.
                IEnumerable<j_order_tran_detail> data = await SyncDatabase.GetOrderTranDtls(lastSyncDate, fullSync);
                if (data != null && data.ToList().Count != 0)
                {
                    resp.OrderTranDtls = data.ToList();
                    resp.Success = true;
                }
                else
                {
                    resp.Success = false;
                    resp.Message = "No order transaction detail found";
                }
            }
            catch (Exception e)
            {
                resp.Success = false;
                resp.Message = e.Message;

                if (_userService.GetUserCompany().EnableDebugMode == true)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Data", "Error: [" + e.Message + "]");
                }
            }

            if (SyncDatabase.CompressedTransmission == true)
            {
                return new JsonResult(CompressionHelper.CompressJson(resp));
            }
            else
            {
                return new JsonResult(resp);
            }
        }

        #endregion Remote Controller
    }
}
