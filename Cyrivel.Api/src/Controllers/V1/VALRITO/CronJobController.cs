/*
 * Runs integration jobs: some actions hand off to MonitorErpApi, and others query and update the
 * Entity Framework context directly. The GET actions take the caller's company and user id from
 * IUserService and pass them to MonitorErpApi to push SKUs, issuances, new stock orders or edited
 * stock orders. For the two stock-order actions, the controller first selects the eligible a_order
 * rows itself. PostPairingData makes sure a custom field definition exists, checks each inbound
 * product record against orders, item master and receiving rows, and merges it as JSON into a
 * receiving-detail extension value.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Cyrivel.Api.Middleware;
using Cyrivel.Api.Services;
using Cyrivel.Core.V1.Logics.Integration.VALRITO;
using JsonDataClass;
using JsonDataClass.Valrito;
using Microsoft.AspNetCore.Mvc;
using Swashbuckle.AspNetCore.Annotations;

namespace Cyrivel.Api.Controllers.V1.VALRITO
{
    /// <summary>
    /// ApiExplorerSettings hides these routes from generated API docs; each action still carries
    /// its own [Authorize].
    /// </summary>
    [Route("api/valrito")]
    [ApiExplorerSettings(IgnoreApi = true)]
    [ApiController]
    public class CronJobController : ControllerBase
    {
        /// <summary>
        /// Source of the caller's company id, user id, username and company settings; every action
        /// reads them per request.
        /// </summary>
        private readonly IUserService _userService;

        public CronJobController(IUserService userService)
        {
            _userService = userService;
        }

        [Authorize]
        [SwaggerOperation(Summary = "Get Valrito Sku")]
        [Route("GetValritoSku")]
        [HttpGet]
        public async Task<JsonResult> GetValritoSku()
        {
            // Both ids come from the authenticated caller, so the sync runs in that caller's
            // company and user scope.
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            // A fresh MonitorErpApi is created on each call; the controller keeps no instance
            // between requests.
            var me = new MonitorErpApi();
            return new JsonResult(await me.GetValritoSku(compId, userId));
        }

        [Authorize]
        [SwaggerOperation(Summary = "Post Issuance")]
        [Route("PostIssuance")]
        [HttpGet]
        public async Task<JsonResult> PostIssuance()
        {
            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var me = new MonitorErpApi();
            return new JsonResult(await me.PostIssuance(compId, userId));
        }

        [Authorize]
        [SwaggerOperation(Summary = "Post Stock Order")]
        [Route("PostStockOrder")]
        [HttpGet]
        public async Task<JsonResult> PostStockOrder()
        {
            var db = new Data.Model.CyrivelDataEntities();
            var resp = new JsonDefaultResponse();
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            // Picks transfer orders that are active and approved but not yet posted, picked,
            // issued, cancelled or closed, i.e. orders never sent out before.
            List<Data.Model.a_order> ord = await db.a_order.Where(s =>
                s.IsActive &&
                s.IsApproved &&
                s.IsTransfer &&
                !s.IsPosted &&
                !s.IsPicked &&
                !s.IsIssued &&
                !s.IsIssuedDO &&
                !s.IsCancelled &&
                !s.IsClosed
            ).ToListAsync();
            // Orders are sent one at a time and resp is overwritten each pass. Only the last
            // order's result is returned, and with no matching orders the caller gets the default
            // JsonDefaultResponse.
            foreach (var o in ord)
            {
                var me = new MonitorErpApi();
                resp = await me.CreateStockOrder(compId, userId, o.OrderId);
            }
            return new JsonResult(resp);
        }

        [Authorize]
        [SwaggerOperation(Summary = "Post Edited Stock Order")]
        [Route("PostEditedStockOrder")]
        [HttpGet]
        public async Task<JsonResult> PostEditedStockOrder()
        {
            var db = new Data.Model.CyrivelDataEntities();
            var resp = new JsonDefaultResponse();
            int compId = _userService.GetUserCompanyId();
            int userId = _userService.GetUserId();
            // Same state filter as PostStockOrder, except it requires IsPosted and both
            // integration keys, which selects orders already created remotely.
            List<Data.Model.a_order> ord = await db.a_order.Where(s =>
                s.IsActive &&
                s.IsApproved &&
                s.IsTransfer &&
                s.IsPosted &&
                !s.IsPicked &&
                !s.IsIssued &&
                !s.IsIssuedDO &&
                !s.IsCancelled &&
                !s.IsClosed &&
                s.IntegrationKey != null &&
                s.IntegrationKey2 != null
            ).ToListAsync();
            // Runs in memory after ToListAsync and reads each order's a_order_detail collection.
            // Only orders with at least one detail line still unposted are resent.
            foreach (var o in ord.Where(s => s.a_order_detail.Any(d => !d.IsPosted)))
            {
                var me = new MonitorErpApi();
                resp = await me.UpdateStockOrder(compId, userId, o.OrderId);
            }
            return new JsonResult(resp);
        }

        /// <summary>
        /// Each product record is checked on its own and gets its own entry in
        /// JsonDetailedResponse; a failed record is reported and skipped without stopping the rest.
        /// </summary>
        [Authorize]
        [SwaggerOperation(Summary = "Post Pairing Data")]
        [Route("PostPairingData")]
        [HttpPost]
        public async Task<JsonResult> PostPairingData([FromBody] JsonProductRecords data)
        {
            var db = new Data.Model.CyrivelDataEntities();
            var resp = new JsonDetailedResponse();

            var compId = _userService.GetUserCompanyId();
            var userId = _userService.GetUserId();
            var username = _userService.GetUsername();
            // Tagged with controller and action names; it is only written to when the company has
            // debug mode on.
            var Logger = new Core.Helpers.LogHelper()
            {
                Controller = "CronJobController",
                ClientIP = this.HttpContext.Connection.RemoteIpAddress.ToString(),
                Username = username,
                Action = "PostPairingData"
            };

            // In debug mode the raw inbound payload is also stored through LogHelper, in addition
            // to the Serilog entry below.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                await Logger.LogAsync(_userService.GetUserCompanyId(), "ApiInbound", Newtonsoft.Json.JsonConvert.SerializeObject(data));
            }

            var requestType = "Incoming";
            var requestBy = username;
            // One request snapshot is reused for both the request and the response Serilog
            // entries. The Authorization header is dropped by a case-insensitive match, so the
            // credential is not written to the log.
            var requestMessage = new
            {
                RemoteIpAddress = this.HttpContext.Connection.RemoteIpAddress?.ToString(),
                HttpMethod = this.HttpContext.Request.Method,
                Path = this.HttpContext.Request.Path,
                QueryString = this.HttpContext.Request.QueryString,
                Headers = Request.Headers
                    .Where(h => !string.Equals(h.Key, "Authorization", StringComparison.OrdinalIgnoreCase))
                    .ToDictionary(h => h.Key, h => h.Value.ToString()),
                JsonBody = data
            };

            // Passing true to ForContext destructures the anonymous object into structured
            // properties instead of logging its ToString.
            Serilog.Log.ForContext("RequestType", requestType)
                      .ForContext("RequestBy", requestBy)
                      .ForContext("RequestUser", username)
                      .ForContext("RequestMessage", requestMessage, true)
                      .Information("[Incoming] Post Pairing Data Request From Monitor ERP");

            // Finds the ValritoPairingData field under the custom-field table named
            // "a_recceiving_detail"; both strings must match the stored values exactly.
            var existCustomFieldDetail = await db.a_custom_field_detail.FirstOrDefaultAsync(s => s.FieldName == "ValritoPairingData" && s.a_custom_field.Database == "a_recceiving_detail");
            if (existCustomFieldDetail == null)
            {
                // When the field detail is missing, the parent custom field for that table is
                // reused if present, otherwise created for the caller's company.
                var existCustomField = await db.a_custom_field.FirstOrDefaultAsync(s => s.Database == "a_recceiving_detail");
                if (existCustomField == null)
                {
                    existCustomField = new Data.Model.a_custom_field()
                    {
                        Database = "a_recceiving_detail",
                        Description = "Receiving Detail",
                        CompanyId = compId,
                        EnableCustomField = true
                    };
                    db.a_custom_field.Add(existCustomField);
                }
                existCustomFieldDetail = new Data.Model.a_custom_field_detail()
                {
                    CustomFieldId = existCustomField.CustomFieldId,
                    FieldName = "ValritoPairingData",
                    FieldType = (int)Data.Model.CustomFieldDetailType.TextField,
                    ToDisplay = false,
                    IsActive = true,
                    CreatedDate = DateTime.Now,
                    CreatedBy = userId
                };
                db.a_custom_field_detail.Add(existCustomFieldDetail);
                // Saving here assigns CustomFieldDetailId before the loop, because the extension
                // rows created below reference it.
                await db.SaveChangesAsync();
            }

            // This check runs after the field setup, so an empty batch still creates the
            // definition. It returns an anonymous object rather than JsonDetailedResponse.
            if (data.ProductRecords.Count == 0)
                return new JsonResult(new { success = false, message = "No data" });

            // 1-based counter that builds identifiers "Item 1", "Item 2" and so on, letting the
            // caller match results to request positions.
            int itemCount = 0;
            foreach (JsonRecord item in data.ProductRecords)
            {
                itemCount++;
                DetailedResponseFormat responseDetail = new DetailedResponseFormat()
                {
                    Identifier = string.Format("Item {0}", itemCount),
                    Success = false
                };

                // Checks run in a fixed order: order number, order lookup and state, batch, part
                // number, SKU, quantity, order line, receiving row. The first failure records its
                // message and moves on to the next item.
                if (string.IsNullOrWhiteSpace(item.StockOrderNumber))
                {
                    responseDetail.Message = "Stock Order Number is empty";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                // Matches active, posted transfer orders by RefNo; if several share a RefNo, the
                // first one returned is used.
                var existOrder = await db.a_order.FirstOrDefaultAsync(s => s.IsTransfer && s.RefNo == item.StockOrderNumber && s.IsActive && s.IsPosted);
                if (existOrder == null)
                {
                    responseDetail.Message = "Stock Order not found in system";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }
                else if (!existOrder.IsPosted)
                {
                    responseDetail.Message = "Stock Order not yet integrate";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }
                else if (existOrder.IsCancelled)
                {
                    responseDetail.Message = "Stock Order already cancelled";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }
                else if (existOrder.IsClosed)
                {
                    responseDetail.Message = "Stock Order already closed";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(item.BatchNumber))
                {
                    responseDetail.Message = "Batch Number is empty";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                if (string.IsNullOrWhiteSpace(item.PartNumber))
                {
                    responseDetail.Message = "Part Number is empty";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                var existSku = await db.a_item_master.FirstOrDefaultAsync(s => s.Code == item.PartNumber);
                if (existSku == null)
                {
                    responseDetail.Message = "Part Number not found in system";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                // Zero and negative quantities are rejected, so the merged totals below only ever
                // grow.
                if (item.Quantity <= 0)
                {
                    responseDetail.Message = "Part Number Qty must greater than 0";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                // Searches the order's own active detail lines for this SKU. A line must already
                // be posted, and a line flagged IsSynced counts as invoiced and blocks further
                // pairing.
                var existItem = existOrder.a_order_detail.FirstOrDefault(s => s.ItemMasterId == existSku.ItemMasterId && s.IsActive);
                if (existItem == null)
                {
                    responseDetail.Message = "Part number not found in this Stock Order";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }
                else if (!existItem.IsPosted)
                {
                    responseDetail.Message = "Part number in this Stock Order not yet integrate";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }
                else if (existItem.IsSynced)
                {
                    responseDetail.Message = "Part number in this Stock Order already invoiced";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }

                // Reaches the receiving line through the receiving header whose ReceivingRefNo
                // equals the order's RefNo, for the same item.
                var existReceving = await db.a_receiving_detail.FirstOrDefaultAsync(s => s.a_receiving.ReceivingRefNo == existOrder.RefNo && s.ItemMasterId == existSku.ItemMasterId);
                if (existReceving == null)
                {
                    responseDetail.Message = "Receiving not found in system";
                    resp.responseDetail.Add(responseDetail);
                    continue;
                }
                // The code keeps one extension row per receiving line for this field and reads the
                // first one. Its StringValue holds a serialized JsonProductRecords list.
                var existReceivingDetailExt = existReceving.a_receiving_detail_ext.FirstOrDefault(s => s.CustomFieldDetailId == existCustomFieldDetail.CustomFieldDetailId);
                if (existReceivingDetailExt == null)
                {
                    existReceivingDetailExt = new Data.Model.a_receiving_detail_ext()
                    {
                        ReceivingDetailId = existReceving.ReceivingDetailId,
                        CustomFieldDetailId = existCustomFieldDetail.CustomFieldDetailId
                    };

                    // For the first record on this line, the item is wrapped in a new list so the
                    // stored JSON always has the JsonProductRecords shape.
                    JsonProductRecords productRecords = new JsonProductRecords();
                    productRecords.ProductRecords.Add(item);

                    existReceivingDetailExt.StringValue = Newtonsoft.Json.JsonConvert.SerializeObject(productRecords);
                    db.a_receiving_detail_ext.Add(existReceivingDetailExt);
                }
                else
                {
                    // The stored JSON is deserialized, merged with the incoming record, and
                    // serialized back.
                    JsonProductRecords existProductRecords = Newtonsoft.Json.JsonConvert.DeserializeObject<JsonProductRecords>(existReceivingDetailExt.StringValue);
                    // A record is identified by ProductRecordId, BatchNumber and ChargeNumber
                    // together. Example: stored quantity 5 plus an incoming 3 with the same key
                    // gives 8; a different ChargeNumber adds a new entry with 3.
                    JsonRecord existProductRecord = existProductRecords.ProductRecords.Find(s => s.ProductRecordId == item.ProductRecordId && s.BatchNumber == item.BatchNumber && s.ChargeNumber == item.ChargeNumber);
                    if (existProductRecord == null)
                    {
                        existProductRecord = new JsonRecord()
                        {
                            ProductRecordId = item.ProductRecordId,
                            StockOrderNumber = item.StockOrderNumber,
                            DeliveryNoteNumber = item.DeliveryNoteNumber,
                            Quantity = item.Quantity,
                            BatchNumber = item.BatchNumber,
                            ChargeNumber = item.ChargeNumber,
                            PartNumber = item.PartNumber
                        };

                        existProductRecords.ProductRecords.Add(existProductRecord);
                    }
                    else
                    {
                        existProductRecord.Quantity += item.Quantity;
                    }
                    existReceivingDetailExt.StringValue = Newtonsoft.Json.JsonConvert.SerializeObject(existProductRecords);
                    // Marked Modified explicitly so the rewritten StringValue is included in the
                    // save.
                    db.Entry(existReceivingDetailExt).State = System.Data.Entity.EntityState.Modified;
                }
                // Each successful pairing reactivates the receiving header and stamps it with the
                // caller and the local time.
                existReceving.a_receiving.IsActive = true;
                existReceving.a_receiving.UpdatedBy = userId;
                existReceving.a_receiving.UpdatedDate = DateTime.Now;                
                db.Entry(existReceving.a_receiving).State = System.Data.Entity.EntityState.Modified;

                // Changes are saved per item, so items that succeeded earlier stay saved even if a
                // later item's save throws.
                await db.SaveChangesAsync();

                responseDetail.Success = true;
                responseDetail.Message = "Pairing data integrated successful";
                resp.responseDetail.Add(responseDetail);
            }

            // In debug mode the full per-item result is stored through LogHelper as outbound data.
            if (_userService.GetUserCompany().EnableDebugMode)
            {
                await Logger.LogAsync(_userService.GetUserCompanyId(), "ApiOutbound", Newtonsoft.Json.JsonConvert.SerializeObject(resp));
            }

            // Reuses the same request snapshot as the incoming entry so the request and response
            // logs can be correlated.
            Serilog.Log.ForContext("RequestType", requestType)
                      .ForContext("RequestBy", requestBy)
                      .ForContext("RequestUser", username)
                      .ForContext("RequestMessage", requestMessage, true)
                      .ForContext("Response", resp, true)
                      .Information("[Incoming] Post Pairing Data Response To Monitor ERP");

            return new JsonResult(resp);
        }
    }
}
