/*
 * Sends stock orders from the local database to a remote ERP service as purchase orders over HTTP
 * and records the outcome back on the local order. CreateStockOrder posts the whole order with its
 * active rows, then stores the returned entity id on the order as IntegrationKey2.
 * UpdateStockOrder later uses that id to add, update or remove the order's rows that are not yet
 * posted. Both methods build the request URI from the static connection properties, fetch a
 * session id before each request, log every request and response, and finish by calling
 * UpdateValritoOrderId. Exceptions are caught and returned as a failed JsonDefaultResponse rather
 * than thrown.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Net.Http;
using System.Web;
using System.Net.Http.Headers;
using System.Text;
using JsonDataClass;
using System.Linq;
using Cyrivel.Data.Model;
using System.Data.Entity;
using System.Threading.Tasks;

using Newtonsoft.Json;
using Cyrivel.Core.Helpers;
using Serilog;
using System.Collections.Generic;
using Cyrivel.Core.Services;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        /// <summary>
        /// Set from the static HttpClientFactoryProvider in the constructor; every request creates
        /// a fresh named client from it.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Connection settings are static, so one value is shared by every instance and must be set
        /// before any call, because each request builds its URI from them; int.Parse(Port) throws
        /// when Port is null or not numeric, and the calling method's catch turns that into a
        /// failed response.
        /// </summary>
        public static string Scheme { get; set; }
        public static string Host { get; set; }
        public static string Port { get; set; }

        /// <summary>
        /// These form the first two path segments: with LanguageCode en and CompanyNumber 001, a
        /// request goes to /en/001/ followed by the endpoint name.
        /// </summary>
        public static string LanguageCode { get; set; }
        public static string CompanyNumber { get; set; }

        public static string AuthEndpoint { get; set; }
        public static string Username { get; set; }
        public static string Password { get; set; }

        /// <summary>
        /// Each endpoint name is appended as the final path segment, after the language and company
        /// segments.
        /// </summary>
        public static string GetWarehousesEndpoint { get; set; }
        public static string GetSuppliersEndpoint { get; set; }
        public static string GetCustomersEndpoint { get; set; }
        public static string GetPartsEndpoint { get; set; }
        public static string GetPurchaseOrdersEndpoint { get; set; }   
        public static string ReportArrivalEndpoint { get; set; }
        public static string ReportDeliveriesEndpoint { get; set; }
        public static string CreateCustomerOrdersEndpoint { get; set; }
        public static string GetCustomerOrdersEndpoint { get; set; }
        public static string CreateAccountsPayablesEndpoint { get; set; }
        public static string AddDeliveryRowsEndpoint { get; set; }
        public static string GetPurchaseOrderDeliveryRowsEndpoint { get; set; }
        public static string CreatePurchaseOrdersEndpoint { get; set; }
        public static string AddPurchaseOrdersRowEndpoint { get; set; }
        public static string UpdatePurchaseOrdersRowEndpoint { get; set; }
        public static string RemovePurchaseOrdersRowEndpoint { get; set; }
        public static string GetPartLocationsEndpoint { get; set; }
        public static string CreateCustomerOrderInvoicesEndpoint { get; set; }

        public MonitorErpApi()
        {
            _httpClientFactory = HttpClientFactoryProvider.HttpClientFactory;
        }

        /// <summary>
        /// Creates the remote purchase order for local order id. It returns a failed response,
        /// without touching the order, when the warehouse mapping or session id is missing or the
        /// POST gets a non-success status; compId selects the system parameters and userId is used
        /// for logging and as PostedBy.
        /// </summary>
        public async Task<JsonDefaultResponse> CreateStockOrder(int compId, int userId, long id)
        {
            var username = AclHelper.GetUserName(userId);

            LogHelper log = new LogHelper();
            log.Controller = nameof(MonitorErpApi);
            log.Username = username;
            log.Action = nameof(CreateStockOrder);

            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();

            string monitorSessionId = "";

            try
            {
                // If no order matches id, order is null and the next dereference throws, so the
                // catch returns the exception message.
                var order = await db.a_order.FirstOrDefaultAsync(s => s.OrderId == id);
                // Each parameter falls back to "1" when the company has none set, and all three
                // are sent as strings.
                var supplierId = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.Integration_Valrito_Supplier_Key, "1");
                var purchaseOrderType = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.Integration_Valrito_PurchaseOrderType_Key, "1");
                var orderRowType = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.Integration_Valrito_PurchaseOrderRowType_Key, "1");

                // DestinationWarehouseId.Value throws when the order has no destination warehouse;
                // a null remote id from the mapping stops the call before any HTTP request is
                // made.
                var destWarehouseId = await GetValritoWarehouseId(compId, userId, order.DestinationWarehouseId.Value);
                if (destWarehouseId == null)
                {
                    response.Success = false;
                    response.Message = "Failed to get Valrito WarehouseId";
                    return response;
                }

                // Only active rows with a positive quantity are sent. Every row takes its
                // DeliveryDate from the parent order, so all rows carry the same date. The
                // DateTimeOffset constructor takes its offset from the DateTime's Kind, using the
                // local offset for Local or Unspecified values.
                var rows = order.a_order_detail.Where(s => s.IsActive && s.Qty > 0).Select(s => new
                {
                    PartId = s.a_item_master.IntegrationKey,
                    Quantity = s.Qty,
                    RowType = orderRowType,
                    DeliveryDate = new DateTimeOffset(s.a_order.DeliveryDate.Value)
                }).ToList();

                HttpClient client = _httpClientFactory.CreateClient(nameof(MonitorErpApi));

                var uriBuilder = new UriBuilder();
                uriBuilder.Scheme = Scheme;
                uriBuilder.Host = Host;
                uriBuilder.Port = int.Parse(Port);
                uriBuilder.Path = LanguageCode + "/" + CompanyNumber + "/" + CreatePurchaseOrdersEndpoint;

                // The session id is fetched after the URI is built but before the header is set;
                // an empty or whitespace id ends the call with no request sent.
                monitorSessionId = await GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    response.Success = false;
                    response.Message = "Error occurred while getting the Monitor Session Id";
                    return response;
                }

                // Added to the client's default headers, so it travels with the POST below.
                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                // DestinationWarehouseId here is the mapped remote id, not the local warehouse id,
                // and UsePreprinted is sent as true.
                var body = new
                {
                    SupplierId = supplierId,
                    OrderNo = order.RefNo,
                    OrderType = purchaseOrderType,
                    UsePreprinted = true,
                    DestinationWarehouseId = destWarehouseId,
                    Rows = rows
                };

                var jsonBody = JsonConvert.SerializeObject(body);
                var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = await client.PostAsync(uriBuilder.Uri, content);

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // The error body is read once so it can go both into the log entry and into
                    // the returned message.
                    var errorMessage = responseMessage.Content.ReadAsStringAsync().Result;

                    Log.ForContext("RequestType", "Outgoing")
                       .ForContext("RequestBy", "Cyrivel")
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                       .ForContext("ResponseBody", errorMessage)
                       .ForContext("RequestJsonBody", jsonBody)
                       .Error("[Outgoing] Post Stock Order Creation to Monitor ERP, Ref No: {RefNo}, Status Code: {StatusCode}",
                            order.RefNo, responseMessage.StatusCode);

                    response.Success = false;
                    // For a 400 reply this reads, for example, "Status Code: BadRequest (Bad
                    // Request), Error Message: " followed by the body text.
                    response.Message = string.Format("Status Code: {0} ({1}), Error Message: {2}",
                    responseMessage.StatusCode, responseMessage.ReasonPhrase, errorMessage);

                    return response;
                }
                else
                {
                    // Only EntityId from the parsed reply is used below.
                    var apiResponse = JsonConvert.DeserializeObject<MonitorResponse>(await responseMessage.Content.ReadAsStringAsync());

                    Log.ForContext("RequestType", "Outgoing")
                       .ForContext("RequestBy", "Cyrivel")
                       .ForContext("RequestUser", username)
                       .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                       .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result, true)
                       .ForContext("RequestJsonBody", jsonBody)
                       .Information("[Outgoing] Post Stock Order Creation to Monitor ERP, Ref No: {RefNo}, Status Code: {StatusCode}",
                            order.RefNo, responseMessage.StatusCode);

                    // Marks the order posted and stores the remote EntityId as IntegrationKey2.
                    // UpdateStockOrder sends that value as PurchaseOrderId when adding rows, so
                    // the save must complete before any update runs.
                    order.IsPosted = true;
                    order.PostedDate = DateTime.Now;
                    order.PostedBy = userId;
                    order.IntegrationKey2 = apiResponse.EntityId;
                    db.Entry(order).State = EntityState.Modified;

                    await db.SaveChangesAsync();

                    // The result of UpdateValritoOrderId becomes the returned response with
                    // Success forced to true, so only its Message can show a problem there; by
                    // this point the purchase order is already created remotely and saved locally.
                    response = await UpdateValritoOrderId(compId, userId, id);
                    if (!response.Success)
                        response.Success = true;

                    return response;
                }
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.Message = ex.Message;

                Log.Error(ex,
                    "[Outgoing] Post Stock Order Creation to Monitor ERP hit exception error.");

                return response;
            }
        }

        /// <summary>
        /// Syncs each not-yet-posted row of order id with the remote purchase order created by
        /// CreateStockOrder, sending one POST per row. Each row is classified by IsActive and its
        /// two integration keys into a remove, add or update request.
        /// </summary>
        public async Task<JsonDefaultResponse> UpdateStockOrder(int compId, int userId, long id)
        {
            var username = AclHelper.GetUserName(userId);

            LogHelper log = new LogHelper();
            log.Controller = nameof(MonitorErpApi);
            log.Username = username;
            log.Action = nameof(UpdateStockOrder);

            CyrivelDataEntities db = new CyrivelDataEntities();
            JsonDefaultResponse response = new JsonDefaultResponse();
            string monitorSessionId = "";

            try
            {
                var orderRowType = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.Integration_Valrito_PurchaseOrderRowType_Key, "1");

                var order = await db.a_order.FirstOrDefaultAsync(s => s.OrderId == id);

                // Only rows with IsPosted false are considered; rows already posted are left
                // alone.
                var details = order.a_order_detail.Where(s => !s.IsPosted).ToList();

                foreach (var detail in details)
                {
                    var endpoint = "";
                    object body = null;

                    // when active = false and w/ integration key2 -  delete
                    if (!detail.IsActive && detail.IntegrationKey2 != null)
                    {
                        // IntegrationKey2 on a detail is the remote row id, sent as
                        // PurchaseOrderRowId.
                        endpoint = RemovePurchaseOrdersRowEndpoint;
                        body = new
                        {
                            PurchaseOrderRowId = detail.IntegrationKey2
                        };
                    }
                    // when integration key1 is null -  add
                    else if (detail.IntegrationKey == null && detail.IntegrationKey2 == null)
                    {
                        // The branches are tested in order, so a row with both keys null takes
                        // this branch whether or not it is active. The remote order is identified
                        // by the IntegrationKey2 that CreateStockOrder stored on the order.
                        endpoint = AddPurchaseOrdersRowEndpoint;
                        body = new
                        {
                            PurchaseOrderId = order.IntegrationKey2,
                            ItemMasterId = detail.a_item_master.IntegrationKey,
                            Quantity = detail.Qty,
                            RowType = orderRowType,
                            DeliveryDate = new DateTimeOffset(order.DeliveryDate.Value)
                        };
                    }
                    // when active = true and integration key2 is not null
                    else if (detail.IsActive && detail.IntegrationKey2 != null)
                    {
                        // The update body wraps each field in an object with a Value property,
                        // serialized as for example "Quantity":{"Value":5}, while the row id stays
                        // a plain value.
                        endpoint = UpdatePurchaseOrdersRowEndpoint;
                        body = new
                        {
                            PurchaseOrderRowId = detail.IntegrationKey2,
                            ItemMasterId = new { Value = detail.a_item_master.IntegrationKey },
                            Quantity = new { Value = detail.Qty },
                            RowType = new { Value = orderRowType },
                            DeliveryDate = new { Value = new DateTimeOffset(order.DeliveryDate.Value) }
                        };
                    }

                    // A new client and a new session id are obtained for every row, so n rows mean
                    // n session lookups. A missing session id returns at once, and removals queued
                    // by earlier rows in this loop are then not saved, since SaveChangesAsync has
                    // not run yet.
                    HttpClient client = _httpClientFactory.CreateClient(nameof(MonitorErpApi));

                    var uriBuilder = new UriBuilder();
                    uriBuilder.Scheme = Scheme;
                    uriBuilder.Host = Host;
                    uriBuilder.Port = int.Parse(Port);
                    uriBuilder.Path = LanguageCode + "/" + CompanyNumber + "/" + endpoint;

                    monitorSessionId = await GetMonitorSessionIdAsync(compId);
                    if (string.IsNullOrWhiteSpace(monitorSessionId))
                    {
                        response.Success = false;
                        response.Message = "Error occurred while getting the Monitor Session Id";
                        return response;
                    }

                    client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                    var jsonBody = JsonConvert.SerializeObject(body);
                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    HttpResponseMessage responseMessage = await client.PostAsync(uriBuilder.Uri, content);

                    if (!responseMessage.IsSuccessStatusCode)
                    {
                        var errorMessage = responseMessage.Content.ReadAsStringAsync().Result;

                        Log.ForContext("RequestType", "Outgoing")
                           .ForContext("RequestBy", "Cyrivel")
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                           .ForContext("ResponseBody", errorMessage, true)
                           .ForContext("RequestJsonBody", jsonBody)
                           .Error("[Outgoing] Post Stock Order Update to Monitor ERP, Ref No: {RefNo}, Status Code: {StatusCode}",
                                order.RefNo, responseMessage.StatusCode);

                        // A failed row records its status in the response but does not stop the
                        // loop, so later rows are still sent.
                        response.Success = false;
                        response.Message = string.Format("Status Code: {0} ({1}), Error Message: {2}",
                        responseMessage.StatusCode, responseMessage.ReasonPhrase, errorMessage);
                    }
                    else
                    {
                        Log.ForContext("RequestType", "Outgoing")
                           .ForContext("RequestBy", "Cyrivel")
                           .ForContext("RequestUser", username)
                           .ForContext("RequestMessage", new { responseMessage.RequestMessage.Method, responseMessage.RequestMessage.RequestUri }, true)
                           .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                           .ForContext("RequestJsonBody", jsonBody)
                           .Information("[Outgoing] Post Stock Order Update to Monitor ERP, Ref No: {RefNo}, Status Code: {StatusCode}",
                                order.RefNo, responseMessage.StatusCode);

                        //remove the row from cyrivel as well
                        if (!detail.IsActive && detail.IntegrationKey2 != null)
                            db.a_order_detail.Remove(detail);
                    }

                    body = null;
                }

                // One save after the loop commits every local removal queued for rows that were
                // deleted remotely.
                await db.SaveChangesAsync();

                // As in CreateStockOrder, the final response comes from UpdateValritoOrderId with
                // Success forced to true, and it replaces the response built during the loop.
                response = await UpdateValritoOrderId(compId, userId, id);
                if (!response.Success)
                    response.Success = true;

                return response;
            }
            catch (Exception ex)
            {
                // Any exception ends here, including a missing order or a null DeliveryDate; rows
                // already sent before it are not saved locally.
                response.Success = false;
                response.Message = ex.Message;

                Log.Error(ex,
                    "[Outgoing] Post Stock Order Update to Monitor ERP hit exception error.");

                return response;
            }
        }
    }
}
