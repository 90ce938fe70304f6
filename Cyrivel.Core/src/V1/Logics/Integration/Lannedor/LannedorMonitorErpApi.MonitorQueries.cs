/*
 * Reads single records and filtered lists from the Monitor ERP REST service and turns the JSON
 * replies into data-model objects. Every query method follows the same path: it builds a URL from
 * Scheme, Host, Port, LanguageCode, CompanyNumber and an endpoint, adds OData-style $select,
 * $filter and $expand options, and sends a GET with MonitorSessionId in the _authKeyName header.
 * If the reply is 401, the method calls RefreshMonitorSessionIdAsync and resends once. Failures
 * are logged through Serilog and the shared _logger and come back as null, or as an empty list for
 * order rows, rather than as exceptions. MonitorSessionId is state shared by all these calls.
 * InitializeMonitorSessionIdAsync fills it from a value stored in the database when that value is
 * under 30 minutes old, and otherwise requests a fresh one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.Threading;
using Cyrivel.Core.Helpers;
using Serilog;

namespace Cyrivel.Core.V1.Logics.Integration.Lannedor
{
    public partial class LannedorMonitorErpApi
    {
        // Get CustomerOrder by id
        private async Task<CustomerOrder> GetMonitorCustomerOrder(long id, a_order order = null)
        {
            // Fetches one customer order by its Monitor id, then its rows in a second call. It
            // returns null on a 404, on any other failure status, on a body whose Id is 0, and on
            // any exception. Only a 404 also cancels the local order, and only when the caller
            // passed one in.
            try
            {
                // The named client comes from the factory on each call; nothing HTTP-related is
                // kept between calls except MonitorSessionId.
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                // Int32.Parse throws FormatException if Port is not numeric; the catch below turns
                // that into a null result. For id 42 the path ends in
                // "/{GetCustomerOrdersEndpoint}/42".
                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetCustomerOrdersEndpoint}/{id}"
                };

                // $select limits the reply to the listed fields, so every other CustomerOrder
                // property keeps its default after deserializing; $expand pulls the related
                // OrderType entity into the same reply.
                var query = new Dictionary<string, string>
                {
                    { "$select", string.Join(",", new[] { "Id", "OrderNumber", "OrderDate", "CustomerId", "Status", "WarehouseId", "LifeCycleState" }) },
                    { "$expand", "OrderType" }
                };

                // FormUrlEncodedContent serves only as a query-string encoder here: "$" becomes
                // "%24", "," becomes "%2C" and spaces become "+". The content object is disposed
                // as soon as the string is read.
                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                // The header is read from MonitorSessionId at send time, so a refresh made by
                // another call is picked up here.
                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // On 401 the session is refreshed and the request is sent again, only once. A new
                // HttpRequestMessage is built because HttpClient will not send the same message
                // instance twice. A second 401 is not retried and falls through to the failure
                // branch below.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                // A 404 means Monitor has no customer order with this id.
                if (responseMessage.StatusCode == HttpStatusCode.NotFound)
                {
                    // The request and the raw body are logged at Error level, and the body is read
                    // synchronously through .Result. RefNo1 carries the order id so the log entry
                    // can be matched to the order.
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Customer Order From Monitor ERP, Status Code: {StatusCode}, CustomerOrderId: {RefNo1}", responseMessage.StatusCode, id);

                    // Only this 404 branch cancels, and only when a local order was passed.
                    // CancelOrder runs inside the try, so if it throws, the exception is logged by
                    // the catch and the method still returns null.
                    if (order != null)
                    {
                        await CancelOrder(order);
                    }

                    return null;
                }

                // Any other non-2xx status, including a second 401, returns null and leaves the
                // local order untouched.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Customer Order From Monitor ERP, Status Code: {StatusCode}, CustomerOrderId: {RefNo1}", responseMessage.StatusCode, id);

                    return null;
                }

                // The body is read once here and reused for both deserializing and the Information
                // log.
                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var customerOrder = JsonConvert.DeserializeObject<CustomerOrder>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Customer Order From Monitor ERP, Status Code: {StatusCode}, CustomerOrderId: {RefNo1}", responseMessage.StatusCode, id);

                // Id 0 is the default when the JSON has no Id, for example an empty object "{}",
                // so it is treated the same as not found.
                if (customerOrder.Id == 0)
                {
                    return null;
                }

                // Rows are fetched only once the order header has been read successfully.
                // GetMonitorCustomerOrderRows returns an empty list rather than null on every
                // failure path, so Count is safe to read here.
                var customerOrderRows = await GetMonitorCustomerOrderRows(customerOrder.Id);

                // Rows is assigned only when at least one row came back; otherwise it keeps
                // whatever the deserializer left in it.
                if (customerOrderRows.Count > 0)
                {
                    customerOrder.Rows = customerOrderRows;
                }

                return customerOrder;
            }
            catch (Exception ex)
            {
                // Any exception from URL building, the network, logging or JSON parsing is logged
                // with _compId and the method name, and the caller gets null.
                _logger.ExceptionLog(_compId, "GetMonitorCustomerOrder", ex);
                return null;
            }
        }

        // Get CustomerOrderRows by CustomerOrder id
        private async Task<List<CustomerOrderRow>> GetMonitorCustomerOrderRows(long id)
        {
            // Lists the rows of one customer order, keeping only rows whose OrderRowType is 1 and
            // expanding Part and Unit. Every failure path, an empty reply and any exception all
            // return a new empty list, so a caller cannot tell a failed call from an order without
            // rows except through the logs.
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetCustomerOrderRowsEndpoint}"
                };

                // Only these fields are requested; any other CustomerOrderRow property stays at
                // its default after deserializing.
                string[] queryList = { "ParentOrderId", "Id", "OrderRowType", "PartId", "OrderedQuantity", "UnitId", "Status", "RowIndex", "ConversionFactor" };
                string[] expandList = { "Part", "Unit" };

                // nameof produces the literal property names, so parent id 42 yields
                // "ParentOrderId eq 42 AND OrderRowType eq 1". The encoder then turns the spaces
                // into "+". Rows of any other type are filtered out on the server.
                var query = new Dictionary<string, string>
                {
                    { "$filter", $"{nameof(CustomerOrderRow.ParentOrderId)} eq {id} AND {nameof(CustomerOrderRow.OrderRowType)} eq {1}" },
                    { "$select", string.Join(",", queryList) },
                    { "$expand", string.Join(",", expandList) }
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single retry after a session refresh as in the order lookup.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                // Unlike the single-record lookups, a failed status returns an empty list here
                // rather than null.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Customer Order Rows From Monitor ERP, Status Code: {StatusCode}, CustomerOrderId: {RefNo1}", responseMessage.StatusCode, id);

                    return new List<CustomerOrderRow>();
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var customerOrderRows = JsonConvert.DeserializeObject<List<CustomerOrderRow>>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Customer Order Rows From Monitor ERP, Status Code: {StatusCode}, CustomerOrderId: {RefNo1}", responseMessage.StatusCode, id);

                // A body of "null" deserializes to null and a body of "[]" to an empty list; both
                // become a fresh empty list.
                if (customerOrderRows == null || customerOrderRows.Count == 0)
                {
                    return new List<CustomerOrderRow>();
                }

                return customerOrderRows;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorCustomerOrderRows", ex);
                return new List<CustomerOrderRow>();
            }
        }

        /// <summary>
        /// Fetches one warehouse by id with only Id, Code and Name filled. It returns null on a
        /// failure status, on Id 0, or on any exception.
        /// </summary>
        private async Task<Warehouse> GetMonitorWarehouse(long id)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetWarehousesEndpoint}/{id}"
                };

                // The trailing comma in the initializer is allowed by C#; the query holds only
                // $select.
                var query = new Dictionary<string, string>
                {
                    { "$select", string.Join(",", new[] { "Id", "Code", "Name" }) },
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single retry after RefreshMonitorSessionIdAsync; a second 401 ends in
                // the failure branch.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                // A 404 gets no special handling here; every non-2xx status, 404 included, is
                // logged and returns null.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Warehouse From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                    return null;
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var warehouse = JsonConvert.DeserializeObject<Warehouse>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Warehouse From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                // Id 0 means the JSON carried no Id, for example "{}", and is treated as not
                // found.
                if (warehouse.Id == 0)
                {
                    return null;
                }

                return warehouse;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorWarehouse", ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches one supplier by id. This endpoint is asked for SupplierCode instead of Code; the
        /// flow and the null results match the warehouse lookup.
        /// </summary>
        private async Task<Supplier> GetMonitorSupplier(long id)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetSuppliersEndpoint}/{id}"
                };

                var query = new Dictionary<string, string>
                {
                    { "$select", string.Join(",", new[] { "Id", "SupplierCode", "Name" }) },
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single resend after a session refresh.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Supplier From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                    return null;
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var supplier = JsonConvert.DeserializeObject<Supplier>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Supplier From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                // A default Id of 0 is reported as no supplier.
                if (supplier.Id == 0)
                {
                    return null;
                }

                return supplier;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorSupplier", ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches one customer by id with Id, Code and Name. It returns null on a failure status,
        /// on Id 0, or on any exception.
        /// </summary>
        private async Task<Customer> GetMonitorCustomer(long id)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetCustomersEndpoint}/{id}"
                };

                var query = new Dictionary<string, string>
                {
                    { "$select", string.Join(",", new[] { "Id", "Code", "Name" }) },
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single resend after a session refresh.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Customer From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                    return null;
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var customer = JsonConvert.DeserializeObject<Customer>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Customer From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                // A default Id of 0 is reported as no customer.
                if (customer.Id == 0)
                {
                    return null;
                }

                return customer;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorCustomer", ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches one product group by id. This endpoint is asked for Number and Description; the
        /// result rules are the same as in the other single-record lookups.
        /// </summary>
        private async Task<ProductGroup> GetMonitorProductGroup(long id)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetProductGroupsEndpoint}/{id}"
                };

                var query = new Dictionary<string, string>
                {
                    { "$select", string.Join(",", new[] { "Id", "Number", "Description" }) },
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single resend after a session refresh.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Product Group From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                    return null;
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var productGroup = JsonConvert.DeserializeObject<ProductGroup>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Product Group From Monitor ERP, Status Code: {StatusCode}, Id: {RefNo1}", responseMessage.StatusCode, id);

                // A default Id of 0 is reported as no product group.
                if (productGroup.Id == 0)
                {
                    return null;
                }

                return productGroup;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorProductGroup", ex);
                return null;
            }
        }

        /// <summary>
        /// Lists the locations of one part inside one warehouse that hold a positive balance. It
        /// returns null on a failure status or exception, but on success it returns the
        /// deserialized list unchanged. That list may be empty, or null when the body is "null", so
        /// callers must handle both null and empty.
        /// </summary>
        private async Task<List<PartLocation>> GetMonitorPartLocation(long partId, long warehouseId)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetPartLocationsEndpoint}"
                };

                // Only these fields are requested; any other PartLocation property stays at its
                // default after deserializing.
                string[] queryList = { "Id", "PartId", "WarehouseId", "Name", "Balance" };

                // For partId 7 and warehouseId 3 the filter reads "PartId eq 7 AND WarehouseId eq
                // 3 AND Balance gt 0". The server drops locations whose balance is zero or
                // negative.
                var query = new Dictionary<string, string>
                {
                    { "$filter", $"{nameof(PartLocation.PartId)} eq {partId} AND {nameof(PartLocation.WarehouseId)} eq {warehouseId} AND {nameof(PartLocation.Balance)} gt 0" },
                    { "$select", string.Join(",", queryList) },
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single resend after a session refresh.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Only partId is logged as RefNo1; the warehouse id is visible only inside the
                    // logged request URI.
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Part Location From Monitor ERP, Status Code: {StatusCode}, PartId: {RefNo1}", responseMessage.StatusCode, partId);

                    return null;
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                var partLocation = JsonConvert.DeserializeObject<List<PartLocation>>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Part Location From Monitor ERP, Status Code: {StatusCode}, PartId: {RefNo1}", responseMessage.StatusCode, partId);

                // No Id check and no empty-list replacement are applied here; the list is returned
                // exactly as deserialized.
                return partLocation;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorPartLocation", ex);
                return null;
            }
        }

        /// <summary>
        /// Looks up a reason code by its text code through a $filter query and returns the first
        /// match. It returns null on a failure status, on an empty or null list, on a first entry
        /// with Id 0, or on any exception.
        /// </summary>
        private async Task<UnplannedStockMovementReasonCode> GetMonitorUnplannedStockMovementReasonCode(string code)
        {
            try
            {
                var httpClient = _httpClientFactory.CreateClient(HttpClientName);

                var uriBuilder = new UriBuilder
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = Int32.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetUnplannedStockMovementReasonCodesEndpoint}"
                };

                // Each single quote is doubled to escape it inside the quoted OData string
                // literal, so "A'B" becomes 'A''B'. A null code makes the ?. chain yield null,
                // which interpolates as nothing and gives "Code eq ''".
                var query = new Dictionary<string, string>
                {
                    { "$filter", $"{nameof(UnplannedStockMovementReasonCode.Code)} eq '{code?.Replace("'", "''")}'"},
                    { "$select",  string.Join(",", new[] { "Id", "Code", "Description" }) }
                };

                using (var content = new FormUrlEncodedContent(query))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                request.Headers.Add(_authKeyName, MonitorSessionId);
                var responseMessage = await httpClient.SendAsync(request);
                // The same single resend after a session refresh.
                if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
                {
                    await RefreshMonitorSessionIdAsync();
                    request = new HttpRequestMessage(HttpMethod.Get, uriBuilder.Uri);
                    request.Headers.Add(_authKeyName, MonitorSessionId);
                    responseMessage = await httpClient.SendAsync(request);
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", _logger.Username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Unplanned Stock Movement Reason Code From Monitor ERP, Status Code: {StatusCode}, Code: {RefNo1}", responseMessage.StatusCode, code);

                    // Any failure status, 404 included, returns null.
                    return null;
                }

                var jsonStr = await responseMessage.Content.ReadAsStringAsync();
                // The filter endpoint replies with a JSON array, so the body is read as a list
                // even though one record is wanted.
                var infos = JsonConvert.DeserializeObject<List<UnplannedStockMovementReasonCode>>(jsonStr);

                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", _logger.Username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", jsonStr)
                    .Information("[Outgoing] Get Unplanned Stock Movement Reason Code From Monitor ERP, Status Code: {StatusCode}, Code: {RefNo1}", responseMessage.StatusCode, code);

                // No match on the server gives "[]", and a "null" body gives null; both report no
                // reason code.
                if (infos == null || infos.Count == 0)
                {
                    return null;
                }

                // Only the first entry is used; if several records share the code, the rest are
                // ignored.
                var info = infos[0];
                if (info.Id == 0)
                {
                    return null;
                }

                return info;
            }
            catch (Exception ex)
            {
                _logger.ExceptionLog(_compId, "GetMonitorUnplannedStockMovementReasonCode", ex);
                return null;
            }
        }

        /// <summary>
        /// Sets MonitorSessionId for the given compId from the a_system_parameter row named
        /// "LannedorMonitorSessionId". If that row cannot be used, it hands off to
        /// RefreshMonitorSessionIdAsync instead. The data context is created here and disposed when
        /// the method ends, after any refresh has finished.
        /// </summary>
        private async Task InitializeMonitorSessionIdAsync(int compId)
        {
            using CyrivelDataEntities db = new CyrivelDataEntities();
            // A synchronous query that takes the first row matching both CompanyId and the fixed
            // parameter name.
            var systemParameter = db.a_system_parameter.FirstOrDefault(s => s.CompanyId == compId && s.Name == "LannedorMonitorSessionId");

            // A refresh is triggered in three cases: no stored row, a timestamp that is missing or
            // more than 30 minutes old, or a blank stored session id. The method returns straight
            // after the refresh and does not read the stored string.
            if (systemParameter == null || IsSessionExpired(systemParameter.DateTimeValue) || string.IsNullOrWhiteSpace(systemParameter.StringValue))
            {
                await RefreshMonitorSessionIdAsync();
                return;
            }

            // The stored id is reused without contacting Monitor. If the server has already
            // dropped that session, the first query gets a 401 and its single retry refreshes it.
            MonitorSessionId = systemParameter.StringValue;
        }

        /// <summary>
        /// A missing timestamp counts as expired. The age is measured against DateTime.UtcNow, so
        /// DateTimeValue is treated as UTC; a local time would shift the age by the UTC offset.
        /// </summary>
        private static bool IsSessionExpired(DateTime? dateTime)
        {
            if (!dateTime.HasValue)
            {
                return true;
            }

            // For a stored 10:00 and a current time of 10:31 the span is 31 minutes; a future
            // timestamp gives a negative span.
            var timeSpan = DateTime.UtcNow - dateTime.Value;

            // The test is strictly greater than 30, so exactly 30 minutes still counts as valid
            // and 31 minutes counts as expired. A negative span is never expired.
            return timeSpan.TotalMinutes > 30;
        }
    }
}
