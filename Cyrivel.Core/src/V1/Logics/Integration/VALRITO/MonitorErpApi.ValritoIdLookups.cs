/*
 * Looks up Monitor ERP identifiers over HTTP and stores them on local order, warehouse and
 * customer records. Each method loads its local row through a fresh CyrivelDataEntities context.
 * It builds the URL from Scheme, Host, Port, LanguageCode, CompanyNumber and an endpoint, and
 * sends the session id from GetMonitorSessionIdAsync as a header. It then issues a GET with
 * $filter and $select query options and reads the reply as a JSON array of dynamic objects. Values
 * from the first element are written back and saved through the same context. UpdateValritoOrderId
 * reports failures in a JsonDefaultResponse, while the two id lookups log the failure and return
 * null.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using JsonDataClass;
using Newtonsoft.Json;
using Serilog;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        /// <summary>
        /// Doubles each single quote so the value stays inside the quoted literal of a $filter
        /// expression, e.g. A'1 becomes A''1. Null stays null, which string.Format then renders as
        /// an empty string.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Finds the order by OrderId and asks the purchase orders endpoint for the entry whose Id
        /// equals order.IntegrationKey2, with its Rows expanded. Each returned row is matched to an
        /// order detail by item master IntegrationKey against the row's PartId. Returns Success
        /// true even when nothing matched and nothing was saved.
        /// </summary>
        private async Task<JsonDefaultResponse> UpdateValritoOrderId(int compId, int userId, long id)
        {
            var username = AclHelper.GetUserName(userId);

            var lh = new LogHelper { Controller = nameof(MonitorErpApi), Username = username, Action = nameof(UpdateValritoOrderId) };
            // The order and its details are changed and saved through this one context, so the
            // query and SaveChangesAsync must use the same instance.
            var db = new CyrivelDataEntities();

            var response = new JsonDefaultResponse();

            try
            {
                // Yields null for an unknown id; reading order.IntegrationKey2 below then throws,
                // and the catch turns that into a failed response.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.OrderId == id);

                var client = _httpClientFactory.CreateClient(nameof(MonitorErpApi));

                // Port is parsed on each call, so a non-numeric value throws and ends in the
                // catch. With LanguageCode "en" and CompanyNumber "001", the path is "en/001/"
                // followed by the endpoint.
                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = LanguageCode + "/" + CompanyNumber + "/" + GetPurchaseOrdersEndpoint
                };

                var monitorSessionId = await this.GetMonitorSessionIdAsync(compId);
                // Without a session id, no request is sent and the caller gets a failure message
                // instead.
                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    response.Success = false;
                    response.Message = "Error occurred while getting the Monitor Session Id";
                    return response;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                // $expand Rows makes the order rows come back inline, so no second request per row
                // is needed.
                var queryParams = new Dictionary<string, string>
                {
                    { "$filter", string.Format("Id eq '{0}'", order.IntegrationKey2) },
                    { "$select", "CustomerOrderId" },
                    { "$expand", "Rows" }
                };

                // FormUrlEncodedContent is used only to percent-encode the pairs. For
                // IntegrationKey2 123 the query becomes
                // %24filter=Id+eq+%27123%27&%24select=CustomerOrderId&%24expand=Rows.
                using (var content = new FormUrlEncodedContent(queryParams))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var responseMessage = await client.GetAsync(uriBuilder.Uri);
                if (!responseMessage.IsSuccessStatusCode)
                {
                    // The error body is read once so it can go into both the log entry and the
                    // returned message.
                    var errorMessage = responseMessage.Content.ReadAsStringAsync().Result;

                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                        .ForContext("ResponseBody", errorMessage)
                        .Error("[Outgoing] Get Purchase Orders From Monitor ERP, Ref No: {RefNo}, Status Code: {StatusCode}", order.RefNo, responseMessage.StatusCode);

                    response.Success = false;
                    response.Message = string.Format("Status Code: {0} ({1}), Error Message: {2}", responseMessage.StatusCode, responseMessage.ReasonPhrase, errorMessage);

                    return response;
                }

                var responseJson = await responseMessage.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<List<dynamic>>(responseJson);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                    .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                    .Information("[Outgoing] Get Purchase Orders From Monitor ERP, Ref No: {RefNo}, Status Code: {StatusCode}", order.RefNo, responseMessage.StatusCode);

                // An empty array means the ERP has no purchase order with that Id; the local order
                // and its details stay unchanged.
                if (result.Count > 0)
                {
                    // Only the first purchase order in the reply is used, and its rows drive the
                    // detail updates.
                    foreach (var row in result.FirstOrDefault().Rows)
                    {
                        // The cast makes PartId comparable with the long item master
                        // IntegrationKey in the lookup below.
                        var partId = (long)row.PartId;

                        // A row whose PartId matches no detail is skipped. When several details
                        // share the item, only the first one receives this row's keys.
                        var item = order.a_order_detail.FirstOrDefault(s => s.a_item_master.IntegrationKey == partId);
                        if (item != null)
                        {
                            // LinkedStockOrderRowId goes into IntegrationKey and the row's own Id
                            // into IntegrationKey2, and the detail is stamped as posted by userId
                            // at local time.
                            item.IntegrationKey = row.LinkedStockOrderRowId;
                            item.IntegrationKey2 = row.Id;
                            item.IsPosted = true;
                            item.PostedBy = userId;
                            item.PostedDate = DateTime.Now;

                            db.Entry(item).State = EntityState.Modified;
                        }
                    }

                    // One SaveChangesAsync commits the detail changes and the order's
                    // CustomerOrderId together.
                    order.IntegrationKey = result.FirstOrDefault().CustomerOrderId;
                    db.Entry(order).State = EntityState.Modified;

                    await db.SaveChangesAsync();
                }

                response.Success = true;

                return response;
            }
            catch (Exception ex)
            {
                // The caller sees only the exception message, while the log keeps the full
                // exception.
                response.Success = false;
                response.Message = ex.Message;

                Log.Error(ex, "[Outgoing] Get Purchase Orders From Monitor ERP hit exception error.");
                return response;
            }
        }

        /// <summary>
        /// Returns the Monitor warehouse Id for a local warehouse and caches it in
        /// a_warehouse.IntegrationKey. Both null and 0 count as not yet linked. Returns null on a
        /// missing session, an HTTP error or an exception.
        /// </summary>
        private async Task<long?> GetValritoWarehouseId(int compId, int userId, int warehouseId)
        {
            var username = AclHelper.GetUserName(userId);
            var lh = new LogHelper { Controller = nameof(MonitorErpApi), Username = username, Action = nameof(GetValritoWarehouseId) };

            try
            {
                var db = new CyrivelDataEntities();

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.WarehouseId == warehouseId);
                // An unknown warehouseId gives null here, so the property access throws and the
                // method returns null from the catch.
                if (warehouse.IntegrationKey != null && warehouse.IntegrationKey != 0)
                {
                    return warehouse.IntegrationKey;
                }

                var client = _httpClientFactory.CreateClient(nameof(MonitorErpApi));

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = LanguageCode + "/" + CompanyNumber + "/" + GetWarehousesEndpoint
                };

                var monitorSessionId = await this.GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    return null;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                // The lookup matches on the warehouse Code, e.g. code A'1 becomes the filter Code
                // eq 'A''1', and asks only for Id.
                var queryParams = new Dictionary<string, string>
                {
                    { "$filter", string.Format("Code eq '{0}'", EscapeFilterValue(warehouse.Code)) },
                    { "$select", "Id" }
                };

                using (var content = new FormUrlEncodedContent(queryParams))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var responseMessage = await client.GetAsync(uriBuilder.Uri);
                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Warehouse From Monitor ERP, Code: {WarehouseCode}, Status Code: {StatusCode}", warehouse.Code, responseMessage.StatusCode);

                    return null;
                }

                var responseJson = await responseMessage.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<List<dynamic>>(responseJson);

                // Once the first match's Id is saved, later calls return early at the cached-key
                // check without a network call.
                if (result.Count > 0)
                {
                    warehouse.IntegrationKey = result.FirstOrDefault().Id;

                    db.Entry(warehouse).State = EntityState.Modified;
                    await db.SaveChangesAsync();
                }

                // If no warehouse matched, this returns the unchanged key, which can still be null
                // or 0.
                return warehouse.IntegrationKey;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Outgoing] Get Warehouse From Monitor ERP hit exception error.");
                return null;
            }
        }

        /// <summary>
        /// Takes a warehouse id, but resolves the local customer whose Code equals that warehouse's
        /// Code. The ERP customer Id is then cached in a_customer.IntegrationKey, with null and 0
        /// treated as not linked.
        /// </summary>
        private async Task<long?> GetValritoCustomerId(int compId, int userId, int warehouseId)
        {
            var username = AclHelper.GetUserName(userId);
            var lh = new LogHelper { Controller = nameof(MonitorErpApi), Username = username, Action = nameof(GetValritoCustomerId) };

            try
            {
                var db = new CyrivelDataEntities();

                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.WarehouseId == warehouseId);

                // If no customer shares the warehouse code, customer is null, the next line throws
                // and the method returns null.
                var customer = await db.a_customer.FirstOrDefaultAsync(s => s.Code == warehouse.Code);
                if (customer.IntegrationKey != null && customer.IntegrationKey != 0)
                {
                    return customer.IntegrationKey;
                }

                var client = _httpClientFactory.CreateClient(nameof(MonitorErpApi));

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = LanguageCode + "/" + CompanyNumber + "/" + GetCustomersEndpoint
                };

                var monitorSessionId = await this.GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    return null;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                var queryParams = new Dictionary<string, string>
                {
                    { "$filter", string.Format("Code eq '{0}'", EscapeFilterValue(customer.Code)) },
                    { "$select", "Id" }
                };

                using (var content = new FormUrlEncodedContent(queryParams))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var responseMessage = await client.GetAsync(uriBuilder.Uri);
                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Customers From Monitor ERP, Code: {CustomerCode}, Status Code: {StatusCode}", customer.Code, responseMessage.StatusCode);

                    return null;
                }

                var responseJson = await responseMessage.Content.ReadAsStringAsync();
                var result = JsonConvert.DeserializeObject<List<dynamic>>(responseJson);

                // Only the first match is stored, so a code shared by several ERP customers
                // resolves to whichever comes first in the reply.
                if (result.Count > 0)
                {
                    customer.IntegrationKey = result.FirstOrDefault().Id;

                    db.Entry(customer).State = EntityState.Modified;
                    await db.SaveChangesAsync();
                }

                // Without a match this is the stored key unchanged, possibly null or 0.
                return customer.IntegrationKey;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Outgoing] Get Customers From Monitor ERP hit exception error.");
                return null;
            }
        }
    }
}
