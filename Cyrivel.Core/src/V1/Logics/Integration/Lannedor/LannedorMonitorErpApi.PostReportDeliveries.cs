/*
 * Reports one delivery order to the ERP service and then marks it as posted locally. It loads the
 * order, its detail rows and its order's warehouse, then adds up the picked serial quantities for
 * each part and customer order row. Each total is spread across the part's stock locations, which
 * are fetched from the ERP. The report is sent as JSON with a session header and is sent one more
 * time after a session refresh if the first answer is 401. When the ERP accepts it, the order and
 * its details are flagged as posted in one transaction scope, an audit entry is written and, if
 * the reply carries a positive invoice id, an invoice row is added. Problems come back as a
 * JsonSimpleResponse with success set to false.
 */
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Transactions;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        #region PostReportDeliveries
        /// <summary>
        /// Nothing is written locally until the ERP has accepted the report, so a failed post
        /// leaves the order unposted and it can be sent again.
        /// </summary>
        public async Task<JsonSimpleResponse> PostReportDeliveries(long deliveryOrderId)
        {
            // Initialize
            CyrivelDataEntities db = new CyrivelDataEntities();
            // The Dapper queries and the bulk update below all share this connection, which the
            // finally block disposes.
            DbConnection connection = db.Database.Connection;

            try
            {
                JsonSimpleResponse response = new JsonSimpleResponse();
                // All three result sets come back in one round trip and must be read in the order
                // of the SELECTs: header, then details, then warehouse. The warehouse is reached
                // through the delivery's order, so it depends on both inner joins matching.
                var multi = await connection.QueryMultipleAsync(@"SELECT * FROM a_delivery_order WHERE DeliveryOrderId = @DeliveryOrderId;
                                                                  SELECT * FROM a_delivery_order_detail WHERE DeliveryOrderId = @DeliveryOrderId;
                                                                  SELECT w.* 
                                                                  FROM a_delivery_order d 
                                                                  INNER JOIN a_order o ON o.OrderId = d.OrderId
                                                                  INNER JOIN a_warehouse w ON w.WarehouseId = o.WarehouseId
                                                                  WHERE d.DeliveryOrderId = @DeliveryOrderId;",
                                                                  new { DeliveryOrderId = deliveryOrderId });

                // A missing order gives null here, and the method returns before reading the
                // remaining grids.
                a_delivery_order delivery = await multi.ReadFirstOrDefaultAsync<a_delivery_order>();
                if(delivery == null)
                {
                    response.success = false;
                    response.message = "Delivery Order not found.";
                    return response;
                }

                // The details are attached to the order so the posting loop and ThenBulkUpdate
                // later work on the same objects.
                delivery.a_delivery_order_detail = (await multi.ReadAsync<a_delivery_order_detail>()).AsList();
                
                // Null means the order row or the warehouse row behind it is missing, because the
                // joins are inner joins.
                a_warehouse warehouse = await multi.ReadFirstOrDefaultAsync<a_warehouse>();
                if (warehouse == null)
                {
                    response.success = false;
                    response.message = "Warehouse not found.";
                    return response;
                }

                // Checked after loading so an order that was already posted is never reported to
                // the ERP twice.
                if (delivery.IsPosted)
                {
                    response.success = false;
                    response.message = "Delivery Order already posted before.";
                    return response;
                }

                // The path is LanguageCode/CompanyNumber/endpoint. int.Parse throws on a port that
                // is not numeric, and that error ends in the catch block.
                HttpClient client = _httpClientFactory.CreateClient(HttpClientName);
                UriBuilder uriBuilder = new UriBuilder();
                uriBuilder.Scheme = Scheme;
                uriBuilder.Host = Host;
                uriBuilder.Port = int.Parse(Port);
                uriBuilder.Path = LanguageCode + "/" + CompanyNumber + "/" + ReportDeliveriesEndpoint;

                // Each delivered serial is traced back through its picking serial and picking
                // detail to the order row and the item. The order row and item integration keys
                // serve as the ERP's row id and part id.
                var deliveryDetailsSql = @"
                SELECT 
                    od.IntegrationKey AS CustomerOrderRowId,
                    ps.Qty AS Quantity,
                    im.IntegrationKey AS PartId,
                    im.Code AS Sku
                FROM a_delivery_order_serial ds
                INNER JOIN a_delivery_order_detail dd ON dd.DeliveryOrderDetailId = ds.DeliveryOrderDetailId
                INNER JOIN a_delivery_order d ON d.DeliveryOrderId = dd.DeliveryOrderId
                INNER JOIN a_picking_serial ps ON ps.PickingSerialId = ds.PickingSerialId
                INNER JOIN a_picking_detail pd ON pd.PickingDetailId = ps.PickingDetailId
                INNER JOIN a_order_detail od ON od.OrderDetailId = pd.OrderDetailId
                INNER JOIN a_item_master im ON im.ItemMasterId = od.ItemMasterId
                WHERE d.DeliveryOrderId = @DeliveryOrderId;";

                // This gives one dynamic row per delivered serial, not per detail line.
                IEnumerable<dynamic> deliveryDetails = await connection.QueryAsync(deliveryDetailsSql, new { DeliveryOrderId = deliveryOrderId });

                // Serial rows for the same part and customer order row are merged into one entry.
                // For example, serials of 2, 2 and 1 become one entry of 5. Sku is taken from the
                // first serial only, for messages.
                var deliveryDetailsList = deliveryDetails.GroupBy(s => new 
                {
                    PartId = s.PartId,
                    CustomerOrderRowId = s.CustomerOrderRowId
                })
                .Select(s => new 
                {
                    PartId = s.Key.PartId,
                    CustomerOrderRowId = s.Key.CustomerOrderRowId,
                    Quantity = s.Sum(d => (decimal)d.Quantity),
                    Sku = s.First().Sku
                }).ToList();

                // Maps each customer order row id to the locations it draws from. It also acts as
                // a running ledger, so later rows see how much earlier rows already took from each
                // location.
                Dictionary<long, List<DeliveryReportingLocation>> customerOrderRowDict = new Dictionary<long, List<DeliveryReportingLocation>>();

                foreach (var dynDetail in deliveryDetailsList)
                {
                    // The dynamic value has to be cast back. A warehouse with a null
                    // IntegrationKey throws at .Value in the call below, which ends in the catch
                    // block.
                    long partId = (long)(dynDetail.PartId);
                    decimal quantity = dynDetail.Quantity;

                    //Get Monitor Part Location
                    List<PartLocation> partLocationList = await GetMonitorPartLocation(partId, warehouse.IntegrationKey.Value);
                    // One part with no locations in the ERP stops the whole report before anything
                    // is sent.
                    if (partLocationList == null || partLocationList.Count == 0)
                    {
                        response.success = false;
                        response.message = string.Format("Part Location for SKU ({0}) not found in Monitor ERP.", dynDetail.Sku);
                        return response;
                    }

                    // This list is overwritten by the TryGetValue out parameter below. Only the
                    // lists stored in the dictionary reach the report.
                    List<DeliveryReportingLocation> deliveryLocationList = new List<DeliveryReportingLocation>();
                    // Locations are used in the order the ERP returns them. For example, with 10
                    // needed and free balances of 4 and 8, the first location gives 4, leaving 6,
                    // and the second covers the 6 and ends the loop.
                    foreach (PartLocation partLocation in partLocationList)
                    {
                        // Balance left after amounts already taken from this location by earlier rows
                        decimal balance = partLocation.Balance - customerOrderRowDict.Values
                            .SelectMany(l => l)
                            .Where(l => l.PartLocationId == partLocation.Id)
                            .Sum(l => l.Quantity);

                        // Skip No Balance Part Location
                        if (balance == 0) continue;

                        // If Part Location Balance is sufficient to fulfill the quantity, break the loop
                        if (balance >= quantity)
                        {
                            // This location covers everything still needed, so the remaining
                            // quantity is added to this row's list, or starts a new list for the
                            // row.
                            if (customerOrderRowDict.TryGetValue(dynDetail.CustomerOrderRowId, out deliveryLocationList))
                            {
                                deliveryLocationList.Add(new DeliveryReportingLocation
                                {
                                    Quantity = quantity,
                                    PartLocationId = partLocation.Id
                                });
                            }
                            else
                            {
                                deliveryLocationList = new List<DeliveryReportingLocation>
                                {
                                    new DeliveryReportingLocation
                                    {
                                        Quantity = quantity,
                                        PartLocationId = partLocation.Id
                                    }
                                };
                                // The first location for a row registers its list. Later rows read
                                // it back through the ledger sum above.
                                customerOrderRowDict[dynDetail.CustomerOrderRowId] = deliveryLocationList;
                            }

                            // Setting the quantity to zero lets the shortfall check after the loop
                            // pass.
                            quantity = 0;
                            break;
                        }

                        // If Part Location Balance is not sufficient to fulfill the quantity,
                        // minus the quantity with Part Location Balance
                        if (balance < quantity)
                        {
                            // This location is drained completely, and the rest is carried over to
                            // the next location.
                            quantity -= balance;

                            if (customerOrderRowDict.TryGetValue(dynDetail.CustomerOrderRowId, out deliveryLocationList))
                            {
                                deliveryLocationList.Add(new DeliveryReportingLocation
                                {
                                    Quantity = balance,
                                    PartLocationId = partLocation.Id
                                });
                                customerOrderRowDict[dynDetail.CustomerOrderRowId] = deliveryLocationList;
                            }
                            else
                            {
                                deliveryLocationList = new List<DeliveryReportingLocation>
                                {
                                    new DeliveryReportingLocation
                                    {
                                        Quantity = balance,
                                        PartLocationId = partLocation.Id
                                    }
                                };
                                // The list is stored so the partial amount counts against this
                                // location for later rows.
                                customerOrderRowDict[dynDetail.CustomerOrderRowId] = deliveryLocationList;
                            }

                            // Break the loop if the quantity is sufficient
                            if (quantity == 0) break;
                        }
                    }

                    // If Still Quantity left, means Monitor doesn't have enough inventory balance
                    if (quantity > 0)
                    {
                        // Reached when every location has been tried and some quantity is left.
                        // For example, 10 needed against balances of 4 and 3 leaves 3, so the
                        // order is refused and nothing is sent.
                        response.success = false;
                        response.message = string.Format("Insufficient inventory balance for SKU ({0}) to deliver in Monitor ERP.", dynDetail.Sku);
                        return response;
                    }
                }

                // One DeliveryRow is made per grouped entry, with the summed quantity and the
                // locations from the ledger. The indexer throws KeyNotFoundException for a row
                // that never got a location, which can happen when its total was zero and every
                // location was empty.
                var deliveryRows = deliveryDetailsList.Select(s => new DeliveryRow
                {
                    CustomerOrderRowId = (long)s.CustomerOrderRowId,
                    Quantity = s.Quantity,
                    DeleteFutureRest = false,
                    Locations = customerOrderRowDict[s.CustomerOrderRowId]
                }).ToList();

                // DeliveredDate.Value throws if the date is unset. For a DateTime of local or
                // unspecified kind, DateTimeOffset uses the local offset.
                ReportDelivery reportDeliveries = new ReportDelivery
                {
                    DeliveryDate = new DateTimeOffset(delivery.DeliveredDate.Value),
                    ExternalDeliveryNoteNumber = delivery.DeliveryRefNo,
                    Rows = deliveryRows
                };

                // The body is serialized once so the retry below can reuse it. An
                // HttpRequestMessage cannot be sent twice, so the retry builds a new message.
                string jsonBody = JsonConvert.SerializeObject(reportDeliveries);
                HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                {
                    Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                };
                // The session id goes in a custom header named by _authKeyName, not in
                // Authorization.
                message.Headers.Add(_authKeyName, MonitorSessionId);

                var resp = await client.SendAsync(message);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                {
                    // Only one retry is made, after the refresh. A second 401 falls through to the
                    // failure branch below.
                    await RefreshMonitorSessionIdAsync();

                    message = new HttpRequestMessage(HttpMethod.Post, uriBuilder.Uri)
                    {
                        Content = new StringContent(jsonBody, Encoding.UTF8, "application/json")
                    };
                    message.Headers.Add(_authKeyName, MonitorSessionId);

                    resp = await client.SendAsync(message);
                }
                if (!resp.IsSuccessStatusCode)
                {
                    // The error body is read by blocking on .Result, then logged and returned in
                    // the message.
                    var error = resp.Content.ReadAsStringAsync().Result;

                    // The failure log holds the request, the raw response body and the serialized
                    // report, so the exact payload can be checked.
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", resp.RequestMessage, true)
                        .ForContext("ResponseBody", error, false)
                        .ForContext("RequestJsonBody", reportDeliveries, true)
                        .Error("[Outgoing] Post Report Deliveries To Monitor ERP, Status Code: {StatusCode}, Delivery Ref No: {RefNo1}", resp.StatusCode, delivery.DeliveryRefNo);

                    response.success = false;
                    response.message = string.Format("Status Code: {0}, Error Message: {1}", resp.StatusCode, error);
                    return response;
                }

                string result = resp.Content.ReadAsStringAsync().Result;
                // The reply is kept for its invoice ids, which are used after the local update.
                var deliveryResult = JsonConvert.DeserializeObject<DeliveryResult>(result);

                Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", resp.RequestMessage, true)
                        .ForContext("ResponseBody", result, false)
                        .ForContext("RequestJsonBody", reportDeliveries, true)
                        .Information("[Outgoing] Post Report Deliveries To Monitor ERP, Status Code: {StatusCode}, Delivery Ref No: {RefNo1}", resp.StatusCode, delivery.DeliveryRefNo);

                // Setting these flags only changes the objects in memory. They are saved by the
                // bulk update below.
                delivery.IsPosted = true;
                delivery.PostedDate = DateTime.Now;
                delivery.PostedBy = _userId;

                List<string> remarkList = new List<string>();
                // Remarks are collected in detail order, including null ones, and are passed on to
                // the invoice row.
                foreach (a_delivery_order_detail detail in delivery.a_delivery_order_detail)
                {
                    detail.IsPosted = true;
                    detail.PostedDate = DateTime.Now;
                    detail.PostedBy = _userId;

                    remarkList.Add(detail.Remarks);
                }

                // The five-minute timeout covers the whole bulk update. If the timeout is reached,
                // the transaction is rolled back.
                TransactionOptions options = new TransactionOptions
                {
                    Timeout = TimeSpan.FromMinutes(5)
                };
                
                // With async flow enabled, the ambient transaction follows the code across awaits.
                // Required joins an existing transaction if there is one.
                using (TransactionScope scope = new TransactionScope(
                    TransactionScopeOption.Required,
                    options,
                    TransactionScopeAsyncFlowOption.Enabled))
                {
                    // The header is updated first, then its attached details. If Complete is not
                    // reached, both updates are rolled back together.
                    new DapperPlusContext(connection)
                    .BulkUpdate(delivery)
                    .ThenBulkUpdate(s => s.a_delivery_order_detail);

                    scope.Complete();
                }

                // Success is set before the audit log and the invoice call. If either of those
                // throws, the catch block returns a failure even though the ERP and the database
                // already show the order as posted.
                response.success = true;

                await _logger.LogAsync(_compId, "PostReportDeliveries", "Report deliveries for Delivery Order (" + delivery.DeliveryRefNo + ") have been posted successfully.");

                // Post A Invoice at the same time
                if (deliveryResult.CustomerOrderInvoiceIds[0] > 0)
                {
                    // Only the first invoice id in the reply is used, and only when it is
                    // positive. An empty id list throws at the index and ends in the catch block.
                    await PostAddCustomerOrderInvoiceRow(delivery.DeliveryRefNo, deliveryResult.CustomerOrderInvoiceIds[0], remarkList);
                }

                return response;
            }
            catch (Exception ex)
            {
                // A new response is built so that no message set earlier in the try block leaks
                // into the result.
                var response = new JsonSimpleResponse();

                response.success = false;
                response.message = ex.Message;

                // The exception is logged with the company id and the method name. The caller gets
                // only its message text.
                _logger.ExceptionLog(_compId, "PostReportDeliveries", ex);

                return response; ;
            }
            finally
            {
                // Dispose db context
                if (connection != null)
                    connection.Dispose();
            }
        }
        #endregion
    }
}
