/*
 * Returns picking records with a given RefNo as transfer orders with their item lines, then marks
 * those records posted. Because only unposted records match the query, each record is handed out
 * only once. Access depends on AclHelper.hasApiAccess for View on Transfer. Every outcome,
 * including a denial or no match, comes back as a JsonResult carrying a success flag and message.
 * The company's EnableDebugMode gates the extra log lines.
 */
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using JsonDataClass.LorveDex;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;

namespace Cyrivel.Api.Controllers.V1.LorveDex
{
    [Route("api/v1/lorvedex/[controller]")]
    [ApiController]
    [ApiExplorerSettings(IgnoreApi = true)]
    public class TransferController : ControllerBase
    {
        private readonly IUserService _userService;

        public TransferController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "Return transfer orders that yet to be synced")]
        [Route("TransferOrder")]
        [HttpGet]
        public async Task<JsonResult> TransferOrder(string orderNo)
        {
            JsonTransferResponse resp = new();

            LogHelper Logger = new()
            {
                Controller = "Transfer",
                ClientIP = HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = _userService.GetUsername(),
                Action = "TransferOrder"
            };

            // A denied caller still gets a JSON body with success set to false and the message
            // "Not authenticated!".
            if (AclHelper.hasApiAccess(_userService.GetUsername(), _userService.GetUserCompanyId(), JsonDataClass.ActionType.View.ToString(), JsonDataClass.ControllerType.Transfer.ToString(), HttpContext.Connection.RemoteIpAddress.ToString()))
            {
                using CyrivelDataEntities db = new();

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Incoming", "Transfer Order Query " + orderNo);
                }

                // A record must match the RefNo exactly and be active, closed and not yet posted.
                var orders = await db.a_picking.Where(x => x.RefNo == orderNo && x.IsActive && x.IsClosed && !x.IsPosted).ToListAsync();
                if (orders != null && orders.Count > 0)
                {
                    List<JsonTransferResponseDetail> transferOrders = new();

                    foreach (var item in orders)
                    {
                        JsonTransferResponseDetail resp2 = new()
                        {
                            transferRefNo = item.RefNo,
                            OrderDate = item.CreatedDate.ToString("yyyyMMdd"),
                            Details = new List<JsonOrderDetail>()
                        };

                        // Only active lines with PickedQty above zero are sent. A line whose
                        // order-detail row is missing is skipped, and each remaining line costs
                        // two further queries.
                        foreach (var des in item.a_picking_detail.Where(x => x.IsActive && x.PickedQty > 0))
                        {
                            var detail = db.a_order_detail.FirstOrDefault(x => x.OrderDetailId == des.OrderDetailId);
                            if (detail != null)
                            {
                                var itemMaster = db.a_item_master.FirstOrDefault(x => x.ItemMasterId == detail.ItemMasterId);

                                // LineNo comes from the order detail, while Qty is the picked
                                // quantity, not the ordered one.
                                JsonOrderDetail des2 = new()
                                {
                                    ItemCode = itemMaster.Code,
                                    LineNo = detail.LineNo,
                                    Qty = des.PickedQty
                                };
                                resp2.Details.Add(des2);
                            }
                        }

                        transferOrders.Add(resp2);

                        // Marking the record posted removes it from the query's results on later
                        // calls. PostedBy records the calling user.
                        item.IsPosted = true;
                        item.PostedDate = DateTime.Now;
                        item.PostedBy = _userService.GetUserId();
                        db.Entry(item).State = EntityState.Modified;
                    }

                    // A single save after the loop writes every posted flag. The response fields
                    // are filled in only after it succeeds.
                    await db.SaveChangesAsync();

                    resp.responseDetail = transferOrders;
                    resp.success = true;
                    // For example, two matching pickings give the message "2 order(s) returned".
                    resp.message = string.Format("{0} order(s) returned", transferOrders.Count);

                    // The outgoing response is logged whether or not debug mode is on.
                    Logger.Log(_userService.GetUserCompanyId(), "Outgoing", "Transfer Order Response " + Newtonsoft.Json.JsonConvert.SerializeObject(resp));
                }
                else
                {
                    resp.success = false;
                    resp.message = "No order found";

                    if (_userService.GetUserCompany().EnableDebugMode)
                    {
                        Logger.Log(_userService.GetUserCompanyId(), "Transfer", "Error: [" + resp.message + "]");
                    }
                }
            }
            else
            {
                resp.success = false;
                resp.message = "Not authenticated!";

                if (_userService.GetUserCompany().EnableDebugMode)
                {
                    Logger.Log(_userService.GetUserCompanyId(), "Transfer", "Error: [" + resp.message + "]");
                }
            }
            return new JsonResult(resp);
        }
    }
}
