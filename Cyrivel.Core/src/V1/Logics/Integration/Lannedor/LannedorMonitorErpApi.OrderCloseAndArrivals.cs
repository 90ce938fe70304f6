/*
 * Closes or cancels reservation orders together with their active picking, and reports received
 * goods to Monitor ERP before marking them posted locally. CancelOrder and CloseOrder follow one
 * pattern. They change the caller's loaded entities, read untracked before-copies from a fresh
 * context, bulk-write inside a TransactionScope, then read after-copies. The before and after
 * pairs are then handed to InventoryHelper for the order transaction record. PostReportArrivals
 * validates the receiving and sends the unposted quantities as one POST, retrying once after a
 * session refresh on a 401. It writes the posted flags back only when the response has a success
 * status. Exceptions raised inside each method's try block are logged with _compId instead of
 * being rethrown.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V2.DeadlockResilience;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Transactions;
using Z.Dapper.Plus;
using InventoryHelper = Cyrivel.Core.V2.Helpers.InventoryHelper;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        /// <summary>
        /// Cancels the order and its active picking unless stock has already moved. Failures are
        /// logged and swallowed, so callers see no difference between a skipped, failed or
        /// successful cancel.
        /// </summary>
        private async Task CancelOrder(a_order existOrder)
        {
            try
            {
                // Any picked, issued-DO or issued quantity above zero counts as started work. For
                // example, one detail with PickedQty 1 among ten untouched ones blocks the cancel,
                // and nothing is written or logged.
                bool isAlreadyPickedup = existOrder.a_order_detail.Any(s => s.PickedQty > 0 || s.IssuedDOQty > 0 || s.IssuedQty > 0);
                if(isAlreadyPickedup == true)
                {
                    return;
                }

                // Flags are set on the caller's entities first. The before-copies below still show
                // the stored values because they are read untracked from a separate context.
                existOrder.IsCancelled = true;
                existOrder.CancelledBy = _userId;
                existOrder.CancelledDate = DateTime.Now;

                // Only the first active picking is considered. An order with none is still
                // cancelled, just without a picking entry in the transaction list.
                a_picking existPicking = existOrder.a_picking.FirstOrDefault(s => s.IsActive == true);
                if(existPicking != null)
                {
                    existPicking.IsCancelled = true;
                    existPicking.CancelledBy = _userId;
                    existPicking.CancelledDate = DateTime.Now;
                }

                // The connection belongs to this context, so it is closed when the block ends.
                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (DbConnection connection = db.Database.Connection)
                {
                    var dapperOrderTran = new List<OrderTransactionModel>();

                    // before
                    var beforeOrder = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);
                    // The order goes in the second slot and the picking in the third, matching the
                    // Step2 calls below that complete each record.
                    var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, beforeOrder, null);

                    a_picking beforePicking = null;
                    OrderTransactionModel pickingTran = null;
                    if(existPicking != null)
                    {
                        beforePicking = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);
                        pickingTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, beforePicking);
                    }

                    TransactionOptions transactionOptions = new TransactionOptions
                    {
                        Timeout = TimeSpan.FromMinutes(5)
                    };

                    // Async flow keeps the ambient transaction usable in this async method.
                    // Without scope.Complete the bulk update rolls back when the scope is
                    // disposed, and the five-minute timeout aborts a longer run.
                    using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        var context = new DapperPlusContext(connection);

                        // The order and then its a_picking collection are written through the same
                        // DapperPlus context, so both land in the one transaction.
                        DapperExtensions.pipeline.Execute(() => {
                            // update
                            context.BulkUpdate(existOrder).ThenBulkUpdate(s => s.a_picking);
                        });
                        scope.Complete();
                    }

                    // after
                    var afterOrder = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);
                    // The after-copy is read once the scope has committed, so it reflects the
                    // written flags. Step1's result is passed back in so each record carries both
                    // states.
                    orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, afterOrder, null);
                    dapperOrderTran.Add(orderTran);

                    if(existPicking != null)
                    {
                        var afterPicking = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);
                        pickingTran = await InventoryHelper.UpdateOrderTransactionStep2Async(pickingTran, null, null, afterPicking);
                        dapperOrderTran.Add(pickingTran);
                    }

                    // The order entry is always added just above, so this guard only matters if
                    // that changes.
                    if(dapperOrderTran.Any())
                    {
                        // Update is the operation type recorded for a cancel, whereas CloseOrder
                        // records the same shape as Complete.
                        await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.Update);
                    }
                }

                await _logger.LogAsync(_compId, "CancelOrder", $"Reservation Order & Picking Order ({existOrder.RefNo}) have been cancelled successfully.");
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "CancelOrder", ex);
            }
        }

        /// <summary>
        /// Works like CancelOrder but closes instead of cancelling, and it needs an active picking.
        /// </summary>
        private async Task CloseOrder(a_order existOrder)
        {
            try
            {
                bool isAlreadyPickedup = existOrder.a_order_detail.Any(s => s.PickedQty > 0 || s.IssuedDOQty > 0 || s.IssuedQty > 0);
                if(isAlreadyPickedup == true)
                {
                    return;
                }

                a_picking existPicking = existOrder.a_picking.FirstOrDefault(s => s.IsActive == true);
                // Without an active picking it returns before any flag is set, so the order stays
                // open and nothing is logged.
                if(existPicking == null)
                {
                    return;
                }

                existOrder.IsClosed = true;
                existOrder.ClosedBy = _userId;
                existOrder.ClosedDate = DateTime.Now;

                // The picking is closed together with the order so that both carry the same user
                // and close time.
                existPicking.IsClosed = true;
                existPicking.ClosedBy = _userId;
                existPicking.ClosedDate = DateTime.Now;

                using (CyrivelDataEntities db = new CyrivelDataEntities())
                using (DbConnection connection = db.Database.Connection)
                {
                    var dapperOrderTran = new List<OrderTransactionModel>();

                    // before
                    var beforeOrder = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);
                    var orderTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, beforeOrder, null);

                    var beforePicking = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);
                    var pickingTran = await InventoryHelper.UpdateOrderTransactionStep1Async(null, null, beforePicking);

                    TransactionOptions transactionOptions = new TransactionOptions
                    {
                        Timeout = TimeSpan.FromMinutes(5)
                    };

                    using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        var context = new DapperPlusContext(connection);

                        // The order and the chosen picking are written as two separate bulk
                        // updates, so other pickings of the same order are left as they are.
                        DapperExtensions.pipeline.Execute(() => {
                            // update
                            context.BulkUpdate(existOrder).BulkUpdate(existPicking);
                        });
                        scope.Complete();
                    }

                    // after
                    var afterOrder = await db.a_order.AsNoTracking().FirstOrDefaultAsync(s => s.OrderId == existOrder.OrderId);
                    orderTran = await InventoryHelper.UpdateOrderTransactionStep2Async(orderTran, null, afterOrder, null);
                    dapperOrderTran.Add(orderTran);

                    var afterPicking = await db.a_picking.AsNoTracking().FirstOrDefaultAsync(s => s.PickingId == existPicking.PickingId);
                    pickingTran = await InventoryHelper.UpdateOrderTransactionStep2Async(pickingTran, null, null, afterPicking);
                    dapperOrderTran.Add(pickingTran);

                    if(dapperOrderTran.Any())
                    {
                        // Complete marks this record as a close, whereas the cancel path records
                        // Update.
                        await InventoryHelper.UpdateOrderTransactionWithConnAsync(dapperOrderTran, _userId, _logger.Username, _logger.ClientIP, _compId, OperationType.Complete);
                    }
                }

                await _logger.LogAsync(_compId, "CloseOrder", $"Reservation Order & Picking Order ({existOrder.RefNo}) have been closed successfully.");
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "CloseOrder", ex);
            }
        }

        /// <summary>
        /// Reports the still-unposted received quantities to Monitor ERP and marks them posted
        /// locally only after the ERP accepts them. Validation failures and caught exceptions come
        /// back as success=false with a message.
        /// </summary>
        public async Task<JsonSimpleResponse> PostReportArrivals(long receivingId, string supplierDONo, DateTime arrivalDate)
        {
            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
            {
                var response = new JsonSimpleResponse();
                try
                {
                    #region Validation

                    var receivingService = new ReceivingService(_logger);
                    var receiving = await receivingService.GetReceivingByIdAsync(receivingId, true, true, true);
                    if (receiving == null)
                    {
                        response.success = false;
                        response.message = "Receiving not found.";
                        return response;
                    }

                    // All on an empty sequence is true, so a receiving with no active details is
                    // also reported as already posted. For example, details at received/posted 5/5
                    // and 3/3 stop here, while 5/5 and 3/1 go on.
                    var isAllPosted = receiving.a_receiving_detail.Where(s => s.IsActive == true).All(s => s.ReceivedQty == s.PostedQty);
                    if (isAllPosted == true)
                    {
                        response.success = false;
                        response.message = "Receiving already posted before.";
                        return response;
                    }

                    #endregion

                    #region Post To Monitor ERP

                    // Create http client
                    var client = _httpClientFactory.CreateClient(HttpClientName);

                    // int.Parse throws on a non-numeric Port, which ends in the catch and is
                    // returned as the error message.
                    UriBuilder uriBuilder = new UriBuilder
                    {
                        Scheme = Scheme,
                        Host = Host,
                        Port = int.Parse(Port),
                        Path = $"{LanguageCode}/{CompanyNumber}/{ReportArrivalsEndpoint}"
                    };

                    // This is a deferred query. It is enumerated here for the rows and again by
                    // the foreach after the POST, with its filter evaluated afresh each time.
                    var receivingDetailsPendingForPost = receiving.a_receiving_detail.Where(s => s.IsActive == true && s.ReceivedQty > s.PostedQty);
                    // Each row sends the quantity still owed; for example, ReceivedQty 10 with
                    // PostedQty 4 sends 6. A detail without an IntegrationKey makes .Value throw,
                    // so the call fails before any request is sent.
                    var rows = receivingDetailsPendingForPost.Select(s => new ArrivalRow
                    {
                        PurchaseOrderRowId = s.IntegrationKey.Value,
                        Quantity = s.ReceivedQty - s.PostedQty,
                        DeleteFutureRest = false
                    }).ToList();

                    var reportArrival = new ReportArrival
                    {
                        ArrivalDate = arrivalDate,
                        DeliveryNoteNumber = supplierDONo,
                        Rows = rows
                    };

                    string jsonBody = JsonConvert.SerializeObject(reportArrival);

                    HttpRequestMessage httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                    {
                        Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json")
                    };
                    // The current session id travels in the header named by _authKeyName.
                    httpRequestMessage.Headers.Add(_authKeyName, MonitorSessionId);

                    var httpResponseMessage = await client.SendAsync(httpRequestMessage);
                    // A 401 triggers one session refresh and one resend. A second failure falls
                    // through to the error branch below.
                    if (httpResponseMessage.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        await RefreshMonitorSessionIdAsync();

                        // A new message is built because HttpClient refuses to send the same
                        // HttpRequestMessage instance twice.
                        httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                        {
                            Content = new StringContent(jsonBody, System.Text.Encoding.UTF8, "application/json")
                        };
                        httpRequestMessage.Headers.Add(_authKeyName, MonitorSessionId);

                        httpResponseMessage = await client.SendAsync(httpRequestMessage);
                    }

                    // On a non-success status the response body is logged and returned as the
                    // message, and no local field is changed.
                    if (httpResponseMessage.IsSuccessStatusCode == false)
                    {
                        string readErrorContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                        // The final true on RequestJsonBody destructures the payload, so it is
                        // logged as structured data rather than as its ToString.
                        Log
                            .ForContext("RequestType", "Outgoing", false)
                            .ForContext("RequestBy", "Cyrivel", false)
                            .ForContext("RequestUser", _logger.Username, false)
                            .ForContext("RequestMessage", $"{httpResponseMessage.RequestMessage?.Method} {httpResponseMessage.RequestMessage?.RequestUri}", false)
                            .ForContext("ResponseBody", readErrorContent, false)
                            .ForContext("RequestJsonBody", reportArrival, true)
                            .Error("[Outgoing] Post Report Arrival To Monitor ERP, Status Code: {StatusCode}, Receiving Ref No: {RefNo1}", httpResponseMessage.StatusCode, receiving.ReceivingRefNo);

                        response.success = false;
                        response.message = $"Status Code: {httpResponseMessage.StatusCode}, Error Message: {readErrorContent}";

                        return response;
                    }

                    string readContent = httpResponseMessage.Content.ReadAsStringAsync().Result;
                    Log
                        .ForContext("RequestType", "Outgoing", false)
                        .ForContext("RequestBy", "Cyrivel", false)
                        .ForContext("RequestUser", _logger.Username, false)
                        .ForContext("RequestMessage", $"{httpResponseMessage.RequestMessage?.Method} {httpResponseMessage.RequestMessage?.RequestUri}", false)
                        .ForContext("ResponseBody", readContent, false)
                        .ForContext("RequestJsonBody", reportArrival, true)
                        .Information("[Outgoing] Post Report Arrival To Monitor ERP, Status Code: {StatusCode}, Receiving Ref No: {RefNo1}", httpResponseMessage.StatusCode, receiving.ReceivingRefNo);

                    #endregion

                    #region Update After Post

                    // Header flags are set whenever the post succeeds, even if only some details
                    // were pending.
                    receiving.IsPosted = true;
                    receiving.PostedDate = DateTime.Now;
                    receiving.PostedBy = _userId;

                    // Each detail is tested by the filter before its PostedQty is raised in this
                    // loop, so the update does not skip any later pending detail.
                    foreach (var receivingDetail in receivingDetailsPendingForPost)
                    {
                        // PostedQty catches up to ReceivedQty, so 10 received and 4 posted becomes
                        // 10/10. A later call sends nothing for this detail unless more is
                        // received.
                        receivingDetail.PostedQty = receivingDetail.ReceivedQty;
                        receivingDetail.IsPosted = true;
                        receivingDetail.PostedDate = DateTime.Now;
                        receivingDetail.PostedBy = _userId;

                        // Only active, received serials that are not yet posted are stamped, and
                        // their Remarks take the supplier delivery note number.
                        foreach (var receivingSerial in receivingDetail.a_receiving_serial.Where(s => s.IsActive == true && s.IsReceived == true && s.IsPosted == false))
                        {
                            receivingSerial.IsPosted = true;
                            receivingSerial.PostedBy = _userId;
                            receivingSerial.PostedDate = DateTime.Now;

                            receivingSerial.Remarks = supplierDONo;
                        }
                    }

                    TransactionOptions transactionOptions = new TransactionOptions
                    {
                        Timeout = TimeSpan.FromMinutes(5)
                    };

                    using (TransactionScope scope = new TransactionScope(TransactionScopeOption.Required, transactionOptions, TransactionScopeAsyncFlowOption.Enabled))
                    {
                        var context = new DapperPlusContext(connection);

                        // The header, its detail collection and their serials are written in one
                        // transaction on the connection opened at the top.
                        context.BulkUpdate(receiving).ThenBulkUpdate(s => s.a_receiving_detail).ThenBulkUpdate(d => d.a_receiving_serial);
                        scope.Complete();
                    }

                    #endregion

                    response.success = true;

                    await _logger.LogAsync(_compId, "PostReportArrivals", $"Report arrivals for Receiving Order ({receiving.ReceivingRefNo}) have been posted successfully.");

                    return response;
                }
                catch (Exception ex)
                {
                    // The exception text becomes the caller-facing message, and the full exception
                    // goes to the log.
                    response.success = false;
                    response.message = ex.Message;

                    _logger.ExceptionLog(_compId, "PostReportArrivals", ex);

                    return response;
                }
            }
        }
    }
}
