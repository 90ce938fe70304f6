/*
 * Sends warehouse transactions as JSON POSTs through named HttpClients, and syncs entities,
 * warehouses, brands, zones, bins and warehouse custom fields from a paged site service into the
 * database. Each WMS post looks up the warehouse's entity code and maps it through WMSApiList to a
 * client name. It then runs the same loop of up to three attempts on transport errors, logs
 * through Serilog, and turns every exception into a failed response object. The posts on the test
 * client skip the entity check and take the username from AclHelper instead of the connection.
 * SyncEntityWarehouse runs strictly in order: parent site types, then child types, then normal
 * types, then a paged pass over every active warehouse. All of these passes share in-memory lists
 * that each pass extends. Every request joins one of the static endpoint paths to the client's
 * BaseAddress, so those properties are read at call time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using Cyrivel.Core.Services;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using JsonDataClass.Dorvanix.SAP;
using Newtonsoft.Json;
using Serilog;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    /// <summary>
    /// Posts warehouse transactions to the WMS or SAP services over named HttpClients, and syncs
    /// entities, warehouses, brands, zones and bins from SAP site data.
    /// </summary>
    public class ExternalApiCaller
    {
        /// <summary>
        /// Names passed to IHttpClientFactory.CreateClient. Every request in this class builds its
        /// URI with new UriBuilder(client.BaseAddress), and that constructor throws on a null Uri,
        /// so a client created without a base address fails before any request is sent.
        /// </summary>
        public static readonly string DorvanixSapHttpClientName = "DorvanixSAPApi";
        /// <summary>
        /// The client with this name serves the outlet, RDOGIRPO, PGRPGI and zone movement posts,
        /// as well as the site list and site detail calls made during the sync.
        /// </summary>
        public static readonly string DorvanixSapTestHttpClientName = "DorvanixSAPTestApi";
        /// <summary>
        /// The two WMS client names are reached only as values of WMSApiList, so adding another WMS
        /// means adding both a name here and a dictionary entry below.
        /// </summary>
        public static readonly string DorvanixWms15HttpClientName = "DorvanixWMS15Api";
        public static readonly string DorvanixWms21HttpClientName = "DorvanixWMS21Api";

        /// <summary>
        /// These names double as property names on DorvanixSiteDetailJson, which are read by
        /// reflection during the sync.
        /// </summary>
        public static readonly ReadOnlyCollection<string> DorvanixWarehouseCustomFieldNameList = new ReadOnlyCollection<string>(new List<string>
        {
            "Purch_org",
            "Sales_org",
            "Dist_channel",
            "Postal_code",
            "City",
            "Region",
            "Country"
        });
        /// <summary>
        /// Maps a warehouse's entity code to the named HttpClient of its WMS.
        /// </summary>
        public static readonly ReadOnlyDictionary<string, string> WMSApiList = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
        {
            { "Dorvanix Warehouse\u00A015", DorvanixWms15HttpClientName },
            { "Dorvanix Warehouse 21", DorvanixWms21HttpClientName }
        });

        /// <summary>
        /// Parent types create an entity per site. Child types attach to a parent found by name.
        /// Normal types share one entity per type code.
        /// </summary>
        public static readonly string[] ParentStoreTypes = new string[] { "04", "14" };
        /// <summary>
        /// A child type site never gets an entity of its own. Its warehouse is placed under the
        /// entity of an already known warehouse whose Description equals the tail end of the child
        /// site's name.
        /// </summary>
        public static readonly string[] ChildStoreTypes = new string[] { "03", "13" };
        /// <summary>
        /// For each code in this list the sync keeps one entity whose Code and Description are the
        /// code itself, for example "09", and places every site of that type under it. Type "09" is
        /// special in that an existing warehouse already under another entity is not moved.
        /// </summary>
        public static readonly string[] NormalStoreTypes = new string[] { "01", "02", "06", "09", "11", "12" };

        /// <summary>
        /// The endpoints are static, so one assignment applies to every instance.
        /// </summary>
        public static string PostASNScanningEndpoint { get; set; }
        public static string PostScanningAmendmentEndpoint { get; set; }
        public static string PostOutboundScanningEndpoint { get; set; }
        public static string PostScanningCancellationEndpoint { get; set; }
        /// <summary>
        /// These three paths, and the zone movement path below, are joined to the test client's
        /// base address. The WMS paths are joined to whichever WMS client the warehouse's entity
        /// selects.
        /// </summary>
        public static string PostOutletGRNEndpoint { get; set; }
        public static string PostOutletRDOGIRPOEndpoint { get; set; }
        public static string PostPGRPGIEndpoint { get; set; }
        public static string PostInventoryContainerTransferEndpoint { get; set; }
        public static string PostZoneMovementEndpoint { get; set; }
        /// <summary>
        /// This is the only GET made against a WMS client. The container id is appended as a
        /// containerId query value in GetContainerLocation.
        /// </summary>
        public static string GetContainerLocationEndpoint { get; set; }
        /// <summary>
        /// The site list path receives store_type, offset and page_size query values. The site
        /// detail path receives a single site value. Both are used with the same client during the
        /// sync.
        /// </summary>
        public static string GetSiteListEndpoint { get; set; }
        public static string GetSiteDetailEndpoint { get; set; }

        /// <summary>
        /// The factory comes from a static provider, so every instance of this class uses the same
        /// factory. A fresh HttpClient is created from it for each call and is not kept in a field.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// This constructor takes no arguments and copies whatever factory the provider holds right
        /// now. If that value is null, the later CreateClient calls throw; the posts catch this and
        /// return it as a failed response.
        /// </summary>
        public ExternalApiCaller()
        {
            _httpClientFactory = HttpClientFactoryProvider.HttpClientFactory;
        }

        /// <summary>
        /// Only transport-level failures count as retryable: a response that ended prematurely, or
        /// a socket reset, abort or timeout. Any other HttpRequestException, including one with no
        /// inner exception, is rethrown at once.
        /// </summary>
        private static bool IsRetryableHttpRequestException(HttpRequestException ex)
        {
            if (ex.InnerException == null)
            {
                return false;
            }

            switch (ex.InnerException)
            {
                case System.IO.IOException ioEx:
                    // The match is on exact English message text, so an IOException whose message
                    // is worded differently or localized is not treated as retryable and fails on
                    // the first attempt.
                    return ioEx.Message.Contains("The response ended prematurely");

                case SocketException socketEx:
                    // Only these three socket error codes allow another attempt. Any other code,
                    // such as a refused connection or a failed host lookup, breaks out of the
                    // switch and reaches the final false.
                    switch (socketEx.SocketErrorCode)
                    {
                        case SocketError.ConnectionReset:
                        case SocketError.ConnectionAborted:
                        case SocketError.TimedOut:
                            return true;
                    }
                    // This break leaves the outer switch, not a loop, so control falls to the
                    // return false below.
                    break;
            }
            return false;
        }

        /// <summary>
        /// The compId and userId parameters reach this method from its caller. Only userId is used
        /// here, to look up the name that goes into the log context.
        /// </summary>
        public async Task<JsonSimpleResponse> PostASNScanning(DbConnection connection, int compId, int userId, DorvanixASNScanningJson data)
        {
            // The username lookup runs before the try. GetUserName swallows its own errors and
            // returns an empty string, so a failed lookup only leaves the log user blank and never
            // stops the post.
            var username = await GetUserName(connection, userId);
            // In this method the LogHelper records only the transport retries. The final outcome
            // of the post goes to Serilog.
            var logger = new LogHelper { Controller = nameof(ExternalApiCaller), Username = username, Action = nameof(PostASNScanning) };

            try
            {
                // check warehouse belongs to dorvanix 15/21
                string entityCode = await GetWarehouseEntityCode(connection, data.WarehouseId);
                if (string.IsNullOrEmpty(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity not found." };
                }

                // Only entities listed in WMSApiList have a WMS client. The key must match
                // exactly, including the no-break space in the first key.
                if (!WMSApiList.ContainsKey(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity do not belong to Dorvanix Warehouse 15/21." };
                }

                // The dictionary value is the name of the client to create, so each listed entity
                // posts to the base address registered for its own WMS.
                HttpClient client = _httpClientFactory.CreateClient(WMSApiList[entityCode]);

                // Setting Path replaces whatever path the base address had, while its scheme, host
                // and port are kept. No query is added, so the endpoint receives only the JSON
                // body.
                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostASNScanningEndpoint
                };

                string formattedReceiptDate = data.ReceiptDate.ToString("yyyy-MM-dd HH:mm:ss");

                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                // The request content is built once, before the loop, and the same StringContent
                // instance is passed to every attempt.
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                // This placeholder is replaced by the first PostAsync that returns. The loop can
                // end normally only after a response arrives, because every failure path either
                // loops again or rethrows.
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                // retryCount counts the attempts that remain: 3 before the first, 2 before the
                // second, 1 before the last. It is set to 0 after a response so the while
                // condition ends the loop.
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        // Any HTTP status, including 4xx and 5xx, counts as a response here and
                        // ends the loop. Only an exception can lead to another attempt.
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        // Three attempts in total. Before each retry the wait is a random 1 to 4
                        // times 500 ms, so 500 to 2000 ms. On the last attempt the exception
                        // propagates to the outer catch, which turns it into a failed response.
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            // Each wait creates a new Random. For example, if r.Next(1, 5) returns
                            // 3, the pause before the next attempt is 3 × 500 = 1500 ms.
                            Random r = new Random();
                            // The retry is logged with company id 0 and the inner exception's
                            // message. The exception filter has already made sure that
                            // InnerException is not null.
                            await logger.LogAsync(0, nameof(PostASNScanning), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        // Every other exception goes straight to the outer catch. This includes
                        // the TaskCanceledException that HttpClient throws when its timeout
                        // elapses.
                        throw;
                    }
                }

                // A non-success status is never retried. It is logged with the request, the
                // response body and the JSON that was sent, and is then returned as a failure.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post ASN Scanning to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // The message identifies the ASN and includes the status and raw response for
                    // the caller.
                    string errorMsg = $"ASN Number ({data.AsnNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";
                    // The caller gets the formatted text with the raw response body embedded. A
                    // failed ASN post is not written to the retry table.
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                // The success log records the same context at Information level. The response body
                // is logged but not parsed, so any 2xx status counts as success.
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post ASN Scanning to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                // A success response carries no message.
                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                var jsonBody = JsonConvert.SerializeObject(data);
                Log.ForContext("JsonBody", jsonBody)
                    .Error(ex, "Post ASN Scanning hit an exception error. ASN Number ({AsnNumber})", data.AsnNumber);
                // The caller sees only the top-level ex.Message. The full exception, with its
                // inner exceptions and stack, goes to the Serilog error entry above.
                return new JsonSimpleResponse { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// This follows the same flow as PostASNScanning: the entity check, the three-attempt loop,
        /// Serilog logging and the catch-all. Only the endpoint and the identifiers in its messages
        /// differ.
        /// </summary>
        public async Task<JsonSimpleResponse> PostScanningAmendment(DbConnection connection, int compId, int userId, DorvanixScanningAmendmentJson data)
        {
            var username = await GetUserName(connection, userId);
            var logger = new LogHelper { Controller = nameof(ExternalApiCaller), Username = username, Action = nameof(PostScanningAmendment) };

            try
            {
                // check warehouse belongs to dorvanix 15/21
                string entityCode = await GetWarehouseEntityCode(connection, data.WarehouseId);
                if (string.IsNullOrEmpty(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity not found." };
                }

                // The dictionary uses the default ordinal comparer, so the lookup is
                // case-sensitive. An entity code with different letter case or a trailing space is
                // rejected.
                if (!WMSApiList.ContainsKey(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity do not belong to Dorvanix Warehouse 15/21." };
                }

                // The client name comes from the dictionary entry matched on the line above, so
                // the indexer cannot miss here.
                HttpClient client = _httpClientFactory.CreateClient(WMSApiList[entityCode]);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostScanningAmendmentEndpoint
                };

                string formattedScanTs = data.ScanTs.ToString("yyyy-MM-dd HH:mm:ss");

                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                // There are at most two waits before the last attempt, so the added delay before a
                // transport failure is reported ranges from 2 × 500 = 1000 ms to 2 × 2000 = 4000
                // ms.
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostScanningAmendment), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // Unlike outbound scanning and container transfer, a failed amendment is never
                // written to the retry table, whatever the status code.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Scanning Amendment to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // Status codes print as enum names. For example, DocType "DO", order "123" and
                    // a 500 give "DO Order Number (123), Status Code: InternalServerError,
                    // Response: " followed by the body.
                    string errorMsg = $"{data.DocType} Order Number ({data.OrderNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post Scanning Amendment to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                var jsonBody = JsonConvert.SerializeObject(data);
                Log.ForContext("JsonBody", jsonBody)
                    .Error(ex, "Post Scanning Amendment hit an exception error. Doc Type ({DocType}), Order Number ({OrderNumber})", data.DocType, data.OrderNumber);
                // Any exception in the try, including a failed client creation or a non-retryable
                // transport error, ends up here as a failed response.
                return new JsonSimpleResponse { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// Outbound scanning is one of only two posts in this class that queue failed requests in
        /// a_api_retry. The other is container transfer.
        /// </summary>
        public async Task<JsonSimpleResponse> PostOutboundScanning(DbConnection connection, int compId, int userId, DorvanixOutboundScanningJson data)
        {
            var username = await GetUserName(connection, userId);
            var logger = new LogHelper { Controller = nameof(ExternalApiCaller), Username = username, Action = nameof(PostOutboundScanning) };

            try
            {
                // check warehouse belongs to dorvanix 15/21
                string entityCode = await GetWarehouseEntityCode(connection, data.WarehouseId);
                if (string.IsNullOrEmpty(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity not found." };
                }

                if (!WMSApiList.ContainsKey(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity do not belong to Dorvanix Warehouse 15/21." };
                }

                HttpClient client = _httpClientFactory.CreateClient(WMSApiList[entityCode]);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostOutboundScanningEndpoint
                };

                string formattedScanTs = data.ScannedDate.ToString("yyyy-MM-dd HH:mm:ss");

                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostOutboundScanning), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // Every non-success status is logged and returned as a failure. Whether the
                // request is also stored for replay depends on the status check further down.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Outbound Scanning to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // errorMsg is built before the status check because the same text is both
                    // returned and, for queued failures, stored as the retry Description. There
                    // WriteApiRetry collapses whitespace runs and cuts the text to 200 characters.
                    string errorMsg = $"{data.DocType} Order Number ({data.OrderNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                    // Only server errors (5xx) and 408 are stored for later retry. Other 4xx
                    // responses are returned as failures and not queued.
                    if ((int)responseMessage.StatusCode >= 500 || responseMessage.StatusCode == HttpStatusCode.RequestTimeout) // EH + timeout
                    {
                        // save to retry table
                        WriteApiRetry(data, username, errorMsg, ApiTransactionType.SCANN.ToString());
                    }

                    // WriteApiRetry runs synchronously before this return. If it threw, control is
                    // already in the outer catch, and the caller gets that exception's message
                    // instead of errorMsg.
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post Outbound Scanning to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                // A 2xx response is reported as success without reading any field of the body.
                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                var jsonBody = JsonConvert.SerializeObject(data);
                Log.ForContext("JsonBody", jsonBody)
                    .Error(ex, "Post Outbound Scanning hit an exception error. Doc Type ({DocType}), Order Number ({OrderNumber})", data.DocType, data.OrderNumber);
                return new JsonSimpleResponse { success = false, message = ex.Message };
            }
        }

        /// <summary>
        /// This follows the WMS post flow. Its messages use OrderType where the other posts use
        /// DocType, and a failed cancellation is never queued for retry.
        /// </summary>
        public async Task<JsonSimpleResponse> PostScanningCancellation(DbConnection connection, int compId, int userId, DorvanixScanningCancellationJson data)
        {
            var username = await GetUserName(connection, userId);
            var logger = new LogHelper { Controller = nameof(ExternalApiCaller), Username = username, Action = nameof(PostScanningCancellation) };

            try
            {
                // check warehouse belongs to dorvanix 15/21
                string entityCode = await GetWarehouseEntityCode(connection, data.WarehouseId);
                if (string.IsNullOrEmpty(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity not found." };
                }

                if (!WMSApiList.ContainsKey(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity do not belong to Dorvanix Warehouse 15/21." };
                }

                HttpClient client = _httpClientFactory.CreateClient(WMSApiList[entityCode]);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostScanningCancellationEndpoint
                };

                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                // This is the same three-attempt loop as in the other posts: only the transport
                // errors accepted by IsRetryableHttpRequestException lead to a wait and another
                // PostAsync.
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostScanningCancellation), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                // A non-success status produces a failure with the raw body. The body is not
                // parsed.
                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Scanning Cancellation to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // For example, OrderType "TO" and order "55" with a 404 give "TO Order Number
                    // (55), Status Code: NotFound, Response: " followed by the body.
                    string errorMsg = $"{data.OrderType} Order Number ({data.OrderNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post Scanning Cancellation to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                var jsonBody = JsonConvert.SerializeObject(data);
                Log.ForContext("JsonBody", jsonBody)
                    .Error(ex, "Post Scanning Cancellation hit an exception error. Order Type ({OrderType}), Order Number ({OrderNumber})", data.OrderType, data.OrderNumber);
                return new JsonSimpleResponse { success = false, message = ex.Message };
            }
        }
        /// <summary>
        /// Unlike the other posts, a non-success status here can still end in a success result.
        /// That happens when the WMS body's first detail does not report Success as false.
        /// </summary>
        public async Task<JsonSimpleResponse> PostInventoryContainerTransfer(DbConnection connection, int compId, int userId, DorvanixInventoryContainerTransferJson data)
        {
            var username = await GetUserName(connection, userId);
            var logger = new LogHelper { Controller = nameof(ExternalApiCaller), Username = username, Action = nameof(PostInventoryContainerTransfer) };

            try
            {
                // The warehouse must map to a WMS entity in the same way as for the other WMS
                // posts. Both failed checks return before any client is created.
                string entityCode = await GetWarehouseEntityCode(connection, data.WarehouseId);
                if (string.IsNullOrEmpty(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity not found." };
                }

                if (!WMSApiList.ContainsKey(entityCode))
                {
                    return new JsonSimpleResponse { success = false, message = "Entity do not belong to Dorvanix Warehouse 15/21." };
                }

                HttpClient client = _httpClientFactory.CreateClient(WMSApiList[entityCode]);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostInventoryContainerTransferEndpoint
                };


                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostInventoryContainerTransfer), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // The body is read once for parsing. The later ReadAsStringAsync calls read
                    // the same content again, since HttpClient buffers the whole response by
                    // default. An empty body deserializes to null, so the ResponseDetail access
                    // below throws, and the outer catch turns that into a failure.
                    var jsonString = await responseMessage.Content.ReadAsStringAsync();
                    // The error body is assumed to follow the container-location shape with a
                    // ResponseDetail list.
                    var responseResult = JsonConvert.DeserializeObject<DorvanixContainerLocationJson>(jsonString);

                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Inventory Container Transfer to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // The message names both containers. For example, a 503 moving "C1" to "C2"
                    // gives "From Container (C1) to Container (C2), Status Code:
                    // ServiceUnavailable, Response: " followed by the body.
                    string errorMsg = $"From Container ({data.FromContainer}) to Container ({data.ToContainer}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                    // Server errors and timeouts are queued for retry before the body is checked.
                    // The queuing happens even if the method returns through the detail message
                    // below.
                    if ((int)responseMessage.StatusCode >= 500 || responseMessage.StatusCode == HttpStatusCode.RequestTimeout)
                    {
                        // save to retry table
                        WriteApiRetry(data, username, errorMsg, ApiTransactionType.CTRFR.ToString());
                    }

                    // On a non-success status, a failure is returned only if the first detail says
                    // Success is false, or if the detail list is empty. A first detail with
                    // Success null or true falls through and the method returns success.
                    if (responseResult.ResponseDetail.Any())
                    {
                        // Only the first detail decides the result. Later details are ignored even
                        // if they report a failure.
                        var responseDetail = responseResult.ResponseDetail[0];
                        if (responseDetail.Success != null)
                        {
                            if (!responseDetail.Success.Value)
                            {
                                // The WMS's own detail message is returned in place of errorMsg,
                                // even though a 5xx or 408 failure has already been queued for
                                // retry.
                                return new JsonSimpleResponse { success = false, message = responseDetail.Message };
                            }
                        }

                    }
                    else
                    {
                        // With an empty detail list, the raw response body becomes the message.
                        return new JsonSimpleResponse { success = false, message = responseMessage.Content.ReadAsStringAsync().Result };
                    }
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                // This point is reached for 2xx responses and also for non-success responses whose
                // first detail has Success true or null. Both are logged at Information level and
                // reported as success.
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post Inventory Container Transfer to WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                // The exception message is captured before logging, and the caller receives
                // exactly that text.
                var exMessage = ex.Message;
                var jsonBody = JsonConvert.SerializeObject(data);
                Log.ForContext("JsonBody", jsonBody)
                    .Error(ex, "Post Inventory Container Transfer hit an exception error. From Container ({FromContainer}) to Container ({ToContainer})", data.FromContainer, data.ToContainer);
                return new JsonSimpleResponse { success = false, message = exMessage };
            }
        }

        /// <summary>
        /// This makes a single GET with no retry. On success, Data carries the first detail's
        /// Location_code and Active carries its active flag.
        /// </summary>
        public async Task<JsonDynamicResponse<string>> GetContainerLocation(DbConnection connection, int compId, int userId, int warehouseId, string containerId)
        {
            // Only Serilog is used for logging here. There is no LogHelper, because this method
            // has no retry loop.
            var username = await GetUserName(connection, userId);
            try
            {
                // check warehouse belongs to dorvanix 15/21
                string entityCode = await GetWarehouseEntityCode(connection, warehouseId);
                if (string.IsNullOrEmpty(entityCode))
                {
                    return new JsonDynamicResponse<string> { Success = false, Message = "Failed to get warehouse entity code.", Data = string.Empty };
                }

                if (!WMSApiList.ContainsKey(entityCode))
                {
                    return new JsonDynamicResponse<string>
                    {
                        Success = false,
                        Message = "Entity code not belongs to Dorvanix Warehouse\u00A015/Dorvanix Warehouse\u00A021.",
                        Data = string.Empty
                    };
                }

                HttpClient client = _httpClientFactory.CreateClient(WMSApiList[entityCode]);

                // The query is built by string interpolation, unlike the site calls, which build
                // theirs with ParseQueryString. For example, containerId "C001" gives the query
                // "containerId=C001".
                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = GetContainerLocationEndpoint,
                    Query = $"containerId={containerId}"
                };

                // This is a single attempt. A transport error skips all the checks below, goes to
                // the outer catch, and comes back as a failed response with the exception message.
                HttpResponseMessage responseMessage = await client.GetAsync(uriBuilder.Uri);

                if (!responseMessage.IsSuccessStatusCode)
                {
                    var json = await responseMessage.Content.ReadAsStringAsync();
                    // The body of a failed request is parsed before it is logged. A body that is
                    // not JSON makes DeserializeObject throw, and the outer catch returns that
                    // exception's message.
                    var responseResult = JsonConvert.DeserializeObject<DorvanixContainerLocationJson>(json);

                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Container Location from WMS, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // On a non-success status the same first-detail rule as container transfer
                    // applies. A detail with Success true or null lets control fall through to the
                    // success-path parsing below.
                    if (responseResult.ResponseDetail.Any())
                    {
                        var responseDetail = responseResult.ResponseDetail[0];
                        if (responseDetail.Success != null)
                        {
                            if (!responseDetail.Success.Value)
                            {
                                return new JsonDynamicResponse<string>
                                {
                                    Success = false,
                                    Message = responseDetail.Message,
                                    Data = string.Empty
                                };
                            }
                        }

                    }
                    else
                    {
                        return new JsonDynamicResponse<string>
                        {
                            Success = false,
                            Message = responseMessage.Content.ReadAsStringAsync().Result,
                            Data = string.Empty
                        };
                    }
                }

                // The body is parsed a second time here. This happens after a 2xx, and also after
                // a non-success status whose first detail did not report failure.
                var jsonString = await responseMessage.Content.ReadAsStringAsync();
                var responseResultSuccess = JsonConvert.DeserializeObject<DorvanixContainerLocationJson>(jsonString);

                // A 2xx response with no details is still reported as a failure.
                if (!responseResultSuccess.ResponseDetail.Any())
                {
                    return new JsonDynamicResponse<string>
                    {
                        Success = false,
                        Message = "WMS return empty data.",
                        Data = string.Empty
                    };
                }

                // Only the first detail is used. Its location becomes the result and any later
                // details are ignored.
                var responseDetailSuccess = responseResultSuccess.ResponseDetail[0];
                // Success null counts as success. For example, a first detail with Success null
                // and Location_code "B-01" returns Success true and Data "B-01".
                if (responseDetailSuccess.Success != null)
                {
                    if (!responseDetailSuccess.Success.Value)
                    {
                        return new JsonDynamicResponse<string>
                        {
                            Success = false,
                            Message = responseDetailSuccess.Message,
                            Data = string.Empty
                        };
                    }
                }

                // The detail's Message is passed through on success too. Active is set only on
                // this path; every failure returns Data as an empty string and leaves Active
                // unset.
                return new JsonDynamicResponse<string>
                {
                    Success = true,
                    Message = responseDetailSuccess.Message,
                    Active = responseDetailSuccess.Active,
                    Data = responseDetailSuccess.Location_code
                };
            }
            catch (Exception ex)
            {
                string exMessage = ex.Message;
                // Only the container id is logged with the exception. Neither the warehouse nor
                // the user appears in this entry.
                Log.Error(ex, "Get Container Location hit an exception error. ContainerId ({ContainerId})", containerId);
                return new JsonDynamicResponse<string>
                {
                    Success = false,
                    Message = exMessage,
                    Data = string.Empty
                };
            }
        }

        /// <summary>
        /// Returns empty on no match or on any query error. Callers treat both as "Entity not
        /// found".
        /// </summary>
        private async Task<string> GetWarehouseEntityCode(DbConnection connection, int warehouseId)
        {
            // The query runs on the caller's connection and joins a_warehouse to a_entity. It
            // returns the first row's entity Code, or an empty string when there is no row or the
            // query fails.
            try
            {
                string sql = "SELECT e.Code FROM a_warehouse w INNER JOIN a_entity e ON e.EntityId = w.EntityId WHERE w.WarehouseId = @WarehouseId;";
                // A row whose Code column is null also comes back as an empty string, through the
                // null-coalescing operator.
                return await connection.QueryFirstOrDefaultAsync<string>(sql, new { WarehouseId = warehouseId }) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Returns empty on no match or on error, so logging never blocks the post.
        /// </summary>
        private static async Task<string> GetUserName(DbConnection connection, int userId)
        {
            // Unlike the AclHelper.GetUserName used by the test-client posts, this version reads
            // a_user directly through the caller's connection.
            try
            {
                // A missing user, a null Username column and a failed query all give an empty
                // string, which is then used as the log user.
                string sql = "SELECT Username FROM a_user WHERE UserId = @userId;";
                return await connection.QueryFirstOrDefaultAsync<string>(sql, new { userId }) ?? string.Empty;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// These test-client posts take no connection. The username comes from AclHelper, and there
        /// is no warehouse or entity check, so data is posted exactly as received.
        /// </summary>
        public async Task<JsonSimpleResponse> PostOutletGRN(int compId, int userId, DorvanixOutletGRNJson data)
        {

            // compid is a copy of compId and is used only by the exception log in the catch block.
            int compid = compId;
            string username = AclHelper.GetUserName(userId);

            // Here the LogHelper records retries, response errors, success and exceptions. The WMS
            // posts use it only for retries.
            LogHelper logger = new LogHelper
            {
                Controller = "ExternalApiCaller",
                Username = username,
                Action = "PostOutletGRN"
            };

            try
            {
                // The SAP posts use the SAP test client, with no entity check and no retry-table
                // fallback.
                HttpClient client = _httpClientFactory.CreateClient(DorvanixSapTestHttpClientName);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostOutletGRNEndpoint
                };

                string formattedReceiptDate = data.ReceiptDate.ToString("yyyy-MM-dd HH:mm:ss");


                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostOutletGRN), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Outlet GRN to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // For example, DocType "GR" and order "9" with a 400 give "GR Order Number
                    // (9), Status Code: BadRequest, Response: " followed by the body. Failed
                    // test-client posts are never queued for retry, whatever the status.
                    string errorMsg = $"{data.DocType} Order Number ({data.OrderNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                    // Failures are also written through LogHelper with the company id.
                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    // The same error text is both written through LogHelper and returned to the
                    // caller.
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post Outlet GRN to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                // A success is also recorded through LogHelper with the company id, the document
                // type and the order number.
                await logger.LogAsync(compId, nameof(PostOutletGRN), $"{data.DocType} Order Number ({data.OrderNumber}) Post Outlet GRN successful");


                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                // The returned message comes from LogHelper.GetExceptionMessage, not from
                // ex.Message as in the WMS posts.
                logger.ExceptionLog(compid, nameof(PostOutletGRN), ex);
                var exceptionMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = exceptionMessage };
            }
        }

        /// <summary>
        /// This follows the PostOutletGRN flow on the test client. Its messages name the order by
        /// CyrivelOrderNumber instead of OrderNumber.
        /// </summary>
        public async Task<JsonSimpleResponse> PostOutletRDOGIRPO(int compId, int userId, DorvanixOutletRDOGIRPOJson data)
        {

            int compid = compId;
            string username = AclHelper.GetUserName(userId);

            LogHelper logger = new LogHelper
            {
                Controller = "ExternalApiCaller",
                Username = username,
                Action = "PostOutletRDOGIRPO"
            };

            try
            {
                HttpClient client = _httpClientFactory.CreateClient(DorvanixSapTestHttpClientName);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostOutletRDOGIRPOEndpoint
                };

                string formattedOrderDate = data.OrderDate.ToString("yyyy-MM-dd HH:mm:ss");
                string formattedPostingDate = data.PostingDate.ToString("yyyy-MM-dd HH:mm:ss");


                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostOutletRDOGIRPO), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Outlet RDOGIRPO to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // The order is identified by CyrivelOrderNumber, both in this returned text
                    // and in the LogHelper entry that follows.
                    string errorMsg = $"{data.DocType} Order Number ({data.CyrivelOrderNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                // The success log for this post includes the response body, but it carries no
                // JsonBody property.
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .Information("[Outgoing] Post Outlet RDOGIRPO to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                // The success entry is written with compId after the Serilog line. Both happen
                // only after a 2xx response.
                await logger.LogAsync(compId, nameof(PostOutletRDOGIRPO), $"{data.DocType} Order Number ({data.CyrivelOrderNumber}) Post Outlet RDOGIRPO GRN successful");


                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compid, nameof(PostOutletRDOGIRPO), ex);
                var exceptionMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = exceptionMessage };
            }
        }

        /// <summary>
        /// This posts to PostPGRPGIEndpoint with the test client. The entity check is skipped, and
        /// the flow otherwise matches PostOutletGRN.
        /// </summary>
        public async Task<JsonSimpleResponse> PostPGRPGICancelllation(int compId, int userId, DorvanixPGRPGICancellationJson data)
        {

            int compid = compId;
            string username = AclHelper.GetUserName(userId);

            LogHelper logger = new LogHelper
            {
                Controller = "ExternalApiCaller",
                Username = username,
                Action = "PostPGRPGICancelllation"
            };

            try
            {
                HttpClient client = _httpClientFactory.CreateClient(DorvanixSapTestHttpClientName);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostPGRPGIEndpoint
                };


                // POST
                var jsonBody = JsonConvert.SerializeObject(data);
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostPGRPGICancelllation), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post PGRPGI to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // The failure text names the document by DocType and OrderNumber. It is logged
                    // through LogHelper as "ResponseError" and then returned.
                    string errorMsg = $"{data.DocType} Order Number ({data.OrderNumber}), Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post PGRPGI to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                await logger.LogAsync(compId, nameof(PostOutletRDOGIRPO), $"{data.DocType} Order Number ({data.OrderNumber}) Post PGRPGI GRN successful");


                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compid, nameof(PostPGRPGICancelllation), ex);
                var exceptionMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = exceptionMessage };
            }
        }

        /// <summary>
        /// The payload carries a list of movements, and the whole object is posted in one request.
        /// Only the first movement is named in messages.
        /// </summary>
        public async Task<JsonSimpleResponse> PostZoneMovement(int compId, int userId, DorvanixZoneMovementDetailJson data)
        {

            int compid = compId;
            string username = AclHelper.GetUserName(userId);

            LogHelper logger = new LogHelper
            {
                Controller = "ExternalApiCaller",
                Username = username,
                Action = "PostZoneMovement"
            };

            try
            {
                HttpClient client = _httpClientFactory.CreateClient(DorvanixSapTestHttpClientName);

                UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
                {
                    Path = PostZoneMovementEndpoint
                };

                // POST
                var jsonBody = JsonConvert.SerializeObject(data);

                // The body is built from the whole detail object, so every movement in
                // MovementDetails goes out in the same request.
                var body = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                HttpResponseMessage responseMessage = new HttpResponseMessage();
                int retryCount = 3;
                while (retryCount > 0)
                {
                    try
                    {
                        responseMessage = await client.PostAsync(uriBuilder.Uri, body);
                        retryCount = 0;
                    }
                    catch (HttpRequestException ex) when (IsRetryableHttpRequestException(ex))
                    {
                        if (retryCount > 1)
                        {
                            retryCount -= 1;
                            int delayInMs = 500;
                            Random r = new Random();
                            await logger.LogAsync(0, nameof(PostZoneMovement), ex.InnerException.Message);
                            await Task.Delay(r.Next(1, 5) * delayInMs);
                        }
                        else
                        {
                            throw;
                        }
                    }
                    catch (Exception)
                    {
                        throw;
                    }
                }

                if (!responseMessage.IsSuccessStatusCode)
                {
                    // Logging
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Zone Movement to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);

                    // This assumes MovementDetails holds at least one item, because its first
                    // element is read for the message.
                    string errorMsg = $"Operating Site: {data.MovementDetails.FirstOrDefault().OperatingSite}, To: {data.MovementDetails.FirstOrDefault().ToZone}, Status Code: {responseMessage.StatusCode}, Response: {responseMessage.Content.ReadAsStringAsync().Result}";

                    // The response error is written with the first movement's operating site and
                    // target zone, and then returned.
                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Logging
                var stringContent = await responseMessage.Content.ReadAsStringAsync();
                Log.ForContext("RequestType", "Outgoing")
                   .ForContext("RequestBy", "Cyrivel")
                   .ForContext("RequestUser", username)
                   .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                   .ForContext("ResponseBody", stringContent, destructureObjects: true)
                   .ForContext("JsonBody", jsonBody)
                   .Information("[Outgoing] Post Zone Movement to SAP POSDb, Status Code: {StatusCode}", responseMessage.StatusCode);


                // The success entry names the first movement's operating site and target zone.
                await logger.LogAsync(compId, nameof(PostZoneMovement), $"Operating Site: {data.MovementDetails.FirstOrDefault().OperatingSite}, To: {data.MovementDetails.FirstOrDefault().ToZone}, Post Zone Movement successful");

                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compid, nameof(PostZoneMovement), ex);
                var exceptionMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = exceptionMessage };
            }
        }

        /// <summary>
        /// Everything runs inside one CyrivelDataEntities context, and no transaction is opened.
        /// Each bulk call and SaveChangesAsync commits on its own, so rows written by earlier
        /// passes stay in the database if a later pass throws.
        /// </summary>
        public async Task<JsonSimpleResponse> SyncEntityWarehouse(int compId, int userId)
        {
            string username = AclHelper.GetUserName(userId);

            LogHelper logger = new LogHelper
            {
                Controller = "ExternalApiCaller",
                Username = username,
                Action = "SyncEntityWarehouse"
            };

            try
            {
                // The context is disposed when the sync returns or throws, and that closes the
                // connection shared with Dapper below.
                using (var db = new CyrivelDataEntities())
                {
                    // The EF context's connection is reused for Dapper queries and Dapper Plus
                    // bulk operations, so all of them work against the same database.
                    var connection = db.Database.Connection;
                    // The mappings are registered on this context instance only. Each Identity
                    // call names the key that the database generates, which Dapper Plus reads back
                    // after an insert.
                    var context = new DapperPlusContext(connection);
                    context.Entity<a_warehouse>()
                        .Identity(warehouse => warehouse.WarehouseId);
                    context.Entity<a_item_brand>()
                        .Identity(brand => brand.ItemBrandId);
                    // After an entity is inserted or merged, its new EntityId is copied onto its
                    // child warehouses. ThenBulkInsert depends on this, because it writes the
                    // children with the parent's identity. The navigation property is ignored so
                    // the parent insert does not try to map it.
                    context.Entity<a_entity>()
                        .Identity(entity => entity.EntityId)
                        .Ignore(entity => entity.a_warehouse)
                        .AfterAction((ActionType, entity) =>
                        {
                            // Only Insert and Merge produce new identity values. An Update leaves
                            // the child warehouses untouched.
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                // For example, an entity inserted with EntityId 42 sets EntityId
                                // 42 on its pending warehouse before ThenBulkInsert writes it.
                                entity.a_warehouse.ToList().ForEach(warehouse => warehouse.EntityId = entity.EntityId);
                            }
                        });
                    // This copies the new ItemBrandId onto pending brand maps, so that
                    // ThenBulkInsert of a_warehouse_brand_map gets a valid foreign key.
                    context.Entity<a_item_brand>()
                        .Identity(itemBrand => itemBrand.ItemBrandId)
                        .Ignore(itemBrand => itemBrand.a_warehouse_brand_map)
                        .AfterAction((ActionType, itemBrand) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                // For example, a brand that receives ItemBrandId 7 stamps 7 on
                                // every map queued under it. Those are the maps created for
                                // warehouses whose brand was new in the page.
                                itemBrand.a_warehouse_brand_map.ToList().ForEach(map => map.ItemBrandId = itemBrand.ItemBrandId);
                            }
                        });
                    // This copies the new ZoneId onto the zone's bins before they are bulk
                    // inserted.
                    context.Entity<a_zone>()
                        .Identity(zone => zone.ZoneId)
                        .Ignore(zone => zone.a_bin)
                        .AfterAction((ActionType, zone) =>
                        {
                            if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                            {
                                // For example, a new zone inserted with ZoneId 300 sets ZoneId 300
                                // on its staging or RFID bins before they are written.
                                zone.a_bin.ToList().ForEach(bin => bin.ZoneId = zone.ZoneId);
                            }
                        });

                    // The defaults are fetched or created before any rows are built, because every
                    // new entity and warehouse references their ids.
                    a_entity_group defaultEntityGroup = await GetDefaultEntityGroup(compId, userId);
                    // Both defaults are read through their own separate contexts and saved there
                    // if missing. This way they exist in the database before any bulk insert below
                    // references their ids.
                    a_region defaultRegion = await GetDefaultRegion(compId, userId);

                    // Only active entities are loaded, so an inactive entity with a site's code is
                    // treated as missing and a new entity is created.
                    var existEntityList = (await connection.QueryAsync<a_entity>("SELECT * FROM a_entity WHERE IsActive")).AsList();
                    // All warehouses are loaded, active or not. An inactive warehouse whose code
                    // matches a site is reused, not duplicated, and it stays inactive.
                    var existWarehouseList = (await connection.QueryAsync<a_warehouse>("SELECT * FROM a_warehouse")).AsList();
                    // Only active brands are loaded, so a site whose brand exists only as an
                    // inactive row gets a new active brand with the same code.
                    var existItemBrandList = (await connection.QueryAsync<a_item_brand>("SELECT * FROM a_item_brand WHERE IsActive")).AsList();

                    // These lists collect the pending rows for one pass. Between passes they are
                    // flushed by bulk calls and then cleared.
                    var dapperEntity = new List<a_entity>();
                    var dapperWarehouse = new List<a_warehouse>();
                    var dapperItemBrand = new List<a_item_brand>();

                    // One client serves every site list and site detail call in the sync.
                    HttpClient client = _httpClientFactory.CreateClient(DorvanixSapTestHttpClientName);

                    // offset restarts at 0 for each store type, and pageSize is set back to 100
                    // before each later pass.
                    int pageSize = 100;
                    int offset = 0;

                    // Parent sites are synced first, because child matching relies on their
                    // warehouses.
                    foreach (var storeType in ParentStoreTypes)
                    {
                        offset = 0;
                        while (true)
                        {
                            // GetSiteList does not throw on HTTP errors. A transport exception,
                            // however, propagates to the outer catch and ends the whole sync.
                            var siteList = await GetSiteList(username, client, storeType, offset, pageSize);
                            foreach (var site in siteList)
                            {
                                // A brand is queued only if it is neither in the database list nor
                                // already pending. Without the second check, several sites with
                                // the same brand would each insert a duplicate row.
                                if (existItemBrandList.Find(s => s.Code == site.Store_brand) == null && dapperItemBrand.Find(s => s.Code == site.Store_brand) == null)
                                {
                                    // A new brand's Code and Description are both the site's
                                    // Store_brand, and its CompanyId is the caller's compId.
                                    dapperItemBrand.Add(new a_item_brand
                                    {
                                        CompanyId = compId,
                                        Code = site.Store_brand,
                                        Description = site.Store_brand,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    });
                                }

                                // An existing entity counts only if its code matches the site code
                                // within the DORVANIX entity group. An entity with the same code
                                // in another group is ignored, and a new one is created.
                                var existEntity = existEntityList.Find(s => s.Code == site.Site_code && s.EntityGroupId == defaultEntityGroup.EntityGroupId);
                                if (existEntity == null)
                                {
                                    // The new entity carries its warehouse as a child. The
                                    // warehouse's Code and Description copy the site's, and
                                    // LocationTypeId stores the store type string, for example
                                    // "04".
                                    dapperEntity.Add(new a_entity
                                    {
                                        EntityGroupId = defaultEntityGroup.EntityGroupId,
                                        Code = site.Site_code,
                                        Description = site.Name,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        a_warehouse = new List<a_warehouse>
                                        {
                                            new a_warehouse
                                            {
                                                // Every warehouse created by the sync, of any type,
                                                // gets the single default region. The region is
                                                // never taken from the site data.
                                                RegionId = defaultRegion.RegionId,
                                                Code = site.Site_code,
                                                Description = site.Name,
                                                LocationTypeId = storeType,
                                                IsActive = true,
                                                IsTrackInventory = false,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // Warehouses are matched by Code alone, across every entity. A
                                    // site whose code already exists under another entity is
                                    // therefore moved, not duplicated.
                                    var existWarehouse = existWarehouseList.Find(s => s.Code == site.Site_code);
                                    if (existWarehouse == null)
                                    {
                                        // A new warehouse under an existing entity can take
                                        // EntityId directly, because that entity already has its
                                        // database id.
                                        dapperWarehouse.Add(new a_warehouse
                                        {
                                            EntityId = existEntity.EntityId,
                                            RegionId = defaultRegion.RegionId,
                                            Code = site.Site_code,
                                            Description = site.Name,
                                            LocationTypeId = storeType,
                                            IsActive = true,
                                            IsTrackInventory = false,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                    else if (existWarehouse.EntityId != existEntity.EntityId)
                                    {
                                        // The warehouse is removed from the in-memory list before
                                        // it is queued. After the merge it is added back, so the
                                        // list never holds two copies of the same row.
                                        existWarehouseList.Remove(existWarehouse);
                                        // The reassigned warehouse keeps its other columns and
                                        // records the user and time of the change before it is
                                        // queued for the merge.
                                        existWarehouse.EntityId = existEntity.EntityId;
                                        existWarehouse.UpdatedBy = userId;
                                        existWarehouse.UpdatedDate = DateTime.Now;
                                        dapperWarehouse.Add(existWarehouse);
                                    }
                                }
                            }

                            // A page shorter than pageSize ends the loop. With 250 sites and a
                            // page size of 100, the offsets fetched are 0, 100 and 200, and the
                            // loop stops after the third page returns 50. GetSiteList returns an
                            // empty list on any failure, and that also ends the loop.
                            if (siteList.Count < pageSize) { break; }
                            offset = offset + pageSize;
                        }
                    }

                    // Nothing is written until every parent type has been paged, so all new parent
                    // rows go out in one bulk call.
                    if (dapperEntity.Count > 0)
                    {
                        // Warehouses are inserted after their entities so that AfterAction has
                        // already filled in EntityId. The new rows are then added to the in-memory
                        // lists, so later passes match against them without querying again.
                        context.BulkInsert(dapperEntity).ThenBulkInsert(entity => entity.a_warehouse);
                        // The entities in dapperEntity now carry their database ids, read back by
                        // the insert.
                        existEntityList.AddRange(dapperEntity);
                        // The new warehouses join the list here, so the child pass can find them
                        // by Description.
                        existWarehouseList.AddRange(dapperEntity.SelectMany(s => s.a_warehouse));
                    }

                    if (dapperWarehouse.Count > 0)
                    {
                        // This is a merge, because the list mixes new warehouses with existing
                        // ones whose EntityId was reassigned.
                        context.BulkMerge(dapperWarehouse);
                        // A reassigned warehouse that was removed earlier is added back here with
                        // its new EntityId.
                        existWarehouseList.AddRange(dapperWarehouse);
                    }

                    if (dapperItemBrand.Count > 0)
                    {
                        // Brands are inserted last in the pass. No warehouse refers to them yet,
                        // so their order does not matter here.
                        context.BulkInsert(dapperItemBrand);
                        existItemBrandList.AddRange(dapperItemBrand);
                    }

                    // The lists are cleared so the child pass starts empty. Everything written so
                    // far is kept in the exist lists.
                    dapperEntity.Clear();
                    dapperWarehouse.Clear();
                    dapperItemBrand.Clear();

                    // This is the same page size as the parent pass. The child loop pages its own
                    // site list from offset 0.
                    pageSize = 100;

                    // This pass depends on the parent pass having finished and written its results
                    // into existWarehouseList. Child sites attach to their parent warehouse's
                    // entity, so the parents must already be in that list.
                    foreach (var storeType in ChildStoreTypes)
                    {
                        offset = 0;
                        while (true)
                        {
                            var siteList = await GetSiteList(username, client, storeType, offset, pageSize);
                            foreach (var site in siteList)
                            {
                                // Brand handling repeats the parent pass. Brands inserted there
                                // are already in existItemBrandList, so they are not queued again.
                                if (existItemBrandList.Find(s => s.Code == site.Store_brand) == null && dapperItemBrand.Find(s => s.Code == site.Store_brand) == null)
                                {
                                    dapperItemBrand.Add(new a_item_brand
                                    {
                                        CompanyId = compId,
                                        Code = site.Store_brand,
                                        Description = site.Store_brand,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    });
                                }

                                // A child site's parent is found by its display name. The code
                                // drops one leading word at a time and looks for a known warehouse
                                // whose Description equals the rest. For "Kiosk Mid Valley" it
                                // tries "Mid Valley", then "Valley", and stops at the first match.
                                // If no suffix matches, the site is skipped and no warehouse is
                                // created for it.
                                var findIndex = site.Name.IndexOf(" ");

                                a_warehouse parentWarehouse = null;

                                // A name with no space gives findIndex -1 and skips the search
                                // entirely, so a one-word child name never finds a parent.
                                while (findIndex != -1)
                                {
                                    // Substring(findIndex + 1) takes everything after the current
                                    // space. A trailing space yields an empty description, which
                                    // matches only a warehouse with an empty Description.
                                    var parentWarehouseDescription = site.Name.Substring(findIndex + 1);
                                    // The search covers every warehouse in the list, not only
                                    // parent types, and takes the first exact, case-sensitive
                                    // Description match.
                                    parentWarehouse = existWarehouseList.Find(s => s.Description == parentWarehouseDescription);
                                    if (parentWarehouse != null)
                                    {
                                        break;
                                    }
                                    // The next search starts after the current space, so each
                                    // round drops one more leading word. When no space remains,
                                    // IndexOf returns -1 and the loop ends.
                                    findIndex = site.Name.IndexOf(" ", findIndex + 1);
                                }

                                // The child warehouse takes the parent warehouse's EntityId, so
                                // both sit under the same entity. A child is never linked to
                                // another warehouse directly.
                                if (parentWarehouse != null)
                                {
                                    // Existing child warehouses are matched by Code as in the
                                    // parent pass. One already under the parent's entity is left
                                    // unchanged.
                                    var existWarehouse = existWarehouseList.Find(s => s.Code == site.Site_code);
                                    if (existWarehouse == null)
                                    {
                                        dapperWarehouse.Add(new a_warehouse
                                        {
                                            EntityId = parentWarehouse.EntityId,
                                            RegionId = defaultRegion.RegionId,
                                            Code = site.Site_code,
                                            Description = site.Name,
                                            LocationTypeId = storeType,
                                            IsActive = true,
                                            IsTrackInventory = false,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                    else if (existWarehouse.EntityId != parentWarehouse.EntityId)
                                    {
                                        existWarehouseList.Remove(existWarehouse);
                                        existWarehouse.EntityId = parentWarehouse.EntityId;
                                        existWarehouse.UpdatedBy = userId;
                                        existWarehouse.UpdatedDate = DateTime.Now;
                                        dapperWarehouse.Add(existWarehouse);
                                    }
                                }
                            }

                            if (siteList.Count < pageSize) { break; }
                            offset = offset + pageSize;
                        }
                    }

                    // No entity insert follows the child pass, because child sites never create
                    // entities.
                    if (dapperWarehouse.Count > 0)
                    {
                        context.BulkMerge(dapperWarehouse);
                        existWarehouseList.AddRange(dapperWarehouse);
                    }

                    if (dapperItemBrand.Count > 0)
                    {
                        context.BulkInsert(dapperItemBrand);
                        existItemBrandList.AddRange(dapperItemBrand);
                    }

                    dapperEntity.Clear();
                    dapperWarehouse.Clear();
                    dapperItemBrand.Clear();

                    pageSize = 100;

                    foreach (var storeType in NormalStoreTypes)
                    {
                        // Normal store types are not grouped under a parent site. Each type code
                        // gets one entity of its own, whose Code and Description are the type code
                        // itself.
                        if (existEntityList.Find(s => s.Code == storeType) == null)
                        {
                            // Unlike the parent entities, these type entities are built without a
                            // warehouse child. Their warehouses are created in the next loop, once
                            // the ids exist.
                            dapperEntity.Add(new a_entity
                            {
                                EntityGroupId = defaultEntityGroup.EntityGroupId,
                                Code = storeType,
                                Description = storeType,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            });
                        }
                    }

                    if (dapperEntity.Count > 0)
                    {
                        // A plain BulkInsert is enough here, because these entities have no child
                        // warehouses queued under them.
                        context.BulkInsert(dapperEntity);
                        existEntityList.AddRange(dapperEntity);
                    }

                    // This loop only runs after the type entities above are inserted. The insert
                    // gives them their EntityId, which the new warehouses reference.
                    foreach (var storeType in NormalStoreTypes)
                    {
                        offset = 0;
                        // This lookup runs after the insert, so EntityId is the database value.
                        // The match is by Code only, across every entity group.
                        var existEntity = existEntityList.Find(s => s.Code == storeType);
                        if (existEntity == null) { continue; }
                        while (true)
                        {
                            // This pages through the sites of one normal type in the same way as
                            // the earlier passes, and attaches each new site to the type entity
                            // found above.
                            var siteList = await GetSiteList(username, client, storeType, offset, pageSize);
                            foreach (var site in siteList)
                            {
                                if (existItemBrandList.Find(s => s.Code == site.Store_brand) == null && dapperItemBrand.Find(s => s.Code == site.Store_brand) == null)
                                {
                                    dapperItemBrand.Add(new a_item_brand
                                    {
                                        CompanyId = compId,
                                        Code = site.Store_brand,
                                        Description = site.Store_brand,
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    });
                                }

                                var existWarehouse = existWarehouseList.Find(s => s.Code == site.Site_code);
                                if (existWarehouse == null)
                                {
                                    dapperWarehouse.Add(new a_warehouse
                                    {
                                        EntityId = existEntity.EntityId,
                                        RegionId = defaultRegion.RegionId,
                                        Code = site.Site_code,
                                        Description = site.Name,
                                        LocationTypeId = storeType,
                                        IsActive = true,
                                        IsTrackInventory = false,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now
                                    });
                                }
                                else if (existWarehouse.EntityId != existEntity.EntityId && storeType != "09")
                                {
                                    // Reassignment is skipped for type "09". An existing "09"
                                    // warehouse under another entity keeps that entity, while new
                                    // "09" sites still get the type entity.
                                    existWarehouseList.Remove(existWarehouse);
                                    existWarehouse.EntityId = existEntity.EntityId;
                                    existWarehouse.UpdatedBy = userId;
                                    existWarehouse.UpdatedDate = DateTime.Now;
                                    dapperWarehouse.Add(existWarehouse);
                                }
                            }

                            // The same short-page rule ends the paging for each normal type.
                            if (siteList.Count < pageSize) { break; }
                            offset = offset + pageSize;
                        }
                    }

                    if (dapperWarehouse.Count > 0)
                    {
                        context.BulkMerge(dapperWarehouse);
                        existWarehouseList.AddRange(dapperWarehouse);
                    }

                    if (dapperItemBrand.Count > 0)
                    {
                        context.BulkInsert(dapperItemBrand);
                        existItemBrandList.AddRange(dapperItemBrand);
                    }

                    // Sync Custom Field
                    var existCustomField = await db.a_custom_field.FirstOrDefaultAsync(s => s.Database == "a_warehouse");
                    // The custom field header is matched on Database alone, not on company. It is
                    // created with this company's id only when no header exists.
                    if (existCustomField == null)
                    {
                        existCustomField = new a_custom_field
                        {
                            CompanyId = compId,
                            Database = "a_warehouse",
                            Description = "Warehouse",
                            EnableCustomField = true
                        };

                        // The header is added to the EF context, not through Dapper Plus, so its
                        // details below are tracked and saved through the same context.
                        db.a_custom_field.Add(existCustomField);
                        // The custom field is saved here so CustomFieldId is assigned before
                        // detail rows reference it.
                        await db.SaveChangesAsync();
                    }
                    // Sync Custom Field List
                    foreach (var customFieldName in DorvanixWarehouseCustomFieldNameList)
                    {
                        // Only an active detail with the exact field name counts. An inactive
                        // detail with the same name is left alone, and a new active one is added.
                        var customFieldDetail = existCustomField.a_custom_field_detail.FirstOrDefault(s => s.IsActive && s.FieldName == customFieldName);
                        if (customFieldDetail == null)
                        {
                            // New details are plain text fields that are hidden from display. They
                            // are added to the header's collection, so the save below writes them.
                            existCustomField.a_custom_field_detail.Add(new a_custom_field_detail
                            {
                                CustomFieldId = existCustomField.CustomFieldId,
                                FieldName = customFieldName,
                                FieldType = (int)CustomFieldDetailType.TextField,
                                ToDisplay = false,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            });
                        }
                    }

                    // Details are saved before the dictionary is built, so every
                    // CustomFieldDetailId is populated.
                    await db.SaveChangesAsync();
                    // The dictionary maps each field name to its detail id for the per-warehouse
                    // loop below. It is built once and used across every page.
                    var dorvanixCustomFieldIdDict = new Dictionary<string, int>();
                    foreach (var customField in existCustomField.a_custom_field_detail.Where(s => s.IsActive))
                    {
                        // Dictionary.Add throws if two active details share a FieldName.
                        dorvanixCustomFieldIdDict.Add(customField.FieldName, customField.CustomFieldDetailId);
                    }

                    // The bin type is fetched once before paging. Every staging and RFID bin
                    // created below uses this BinTypeId.
                    a_bin_type defaultBinType = await GetDefaultBinType(userId);

                    var dapperWarehouseExt = new List<a_warehouse_ext>();
                    var dapperWarehouseBrandMap = new List<a_warehouse_brand_map>();
                    var dapperZone = new List<a_zone>();
                    var dapperBin = new List<a_bin>();
                    // The list is copied before paging. Warehouses deactivated during this loop
                    // are still processed in their own page, and the offset walks a list that does
                    // not shrink.
                    var activeWarehouseList = existWarehouseList.Where(s => s.IsActive).ToList();
                    offset = 0;
                    pageSize = 100;
                    while (true)
                    {
                        // Every pending list is emptied at the start of each page. This includes
                        // dapperWarehouse and dapperItemBrand, which still hold rows from the site
                        // passes on the first round.
                        dapperWarehouse.Clear();
                        dapperZone.Clear();
                        dapperBin.Clear();
                        dapperItemBrand.Clear();
                        dapperWarehouseExt.Clear();
                        dapperWarehouseBrandMap.Clear();

                        // This holds, for the current page only, each warehouse whose brand has no
                        // ItemBrandId yet, mapped to that brand's code.
                        var warehouseIdWithBrandCodeDict = new Dictionary<int, string>();

                        // Warehouses are paged from the in-memory list 100 at a time. Each page
                        // makes one query per related table, and one site-detail call per
                        // warehouse.
                        var warehouseList = activeWarehouseList.Skip(offset).Take(pageSize).ToList();
                        // Dapper expands the IN list from the enumerable. The queries are limited
                        // to this page's warehouses and zones.
                        var existWarehouseExtList = (await connection.QueryAsync<a_warehouse_ext>("SELECT * FROM a_warehouse_ext WHERE WarehouseId IN @WarehouseIdList", new { WarehouseIdList = warehouseList.Select(s => s.WarehouseId) })).AsList();
                        var existWarehouseBrandMapList = (await connection.QueryAsync<a_warehouse_brand_map>("SELECT * FROM a_warehouse_brand_map WHERE IsActive AND WarehouseId IN @WarehouseIdList", new { WarehouseIdList = warehouseList.Select(s => s.WarehouseId) })).AsList();
                        var existZoneList = (await connection.QueryAsync<a_zone>("SELECT * FROM a_zone WHERE IsActive AND WarehouseId IN @WarehouseIdList", new { WarehouseIdList = warehouseList.Select(s => s.WarehouseId) })).AsList();
                        // Bins are loaded by the zone ids just fetched, so only bins in active
                        // zones of this page's warehouses are seen.
                        var existBinList = (await connection.QueryAsync<a_bin>("SELECT * FROM a_bin WHERE IsActive AND ZoneId IN @ZoneIdList", new { ZoneIdList = existZoneList.Select(s => s.ZoneId) })).AsList();

                        foreach (var warehouse in warehouseList)
                        {
                            // One site-detail GET is made per warehouse, keyed by the warehouse
                            // Code. Warehouses created earlier in this sync are included, because
                            // they were added to the list.
                            var dorvanixSiteDetail = await GetSiteDetail(username, client, warehouse.Code);
                            if (dorvanixSiteDetail != null)
                            {

                                // A closing date is read only in yyyy-MM-dd format. A missing or
                                // unparsable date leaves the warehouse active. A date strictly
                                // before today deactivates it, so a site closing today stays
                                // active.
                                if (dorvanixSiteDetail.Closing_date != null && DateTime.TryParseExact(dorvanixSiteDetail.Closing_date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var closingDate))
                                {
                                    if (closingDate < DateTime.Today)
                                    {
                                        // The deactivation is written by this page's BulkUpdate.
                                        // The warehouse's address, brand, zones and custom fields
                                        // are still updated in the same visit.
                                        warehouse.IsActive = false;
                                        warehouse.DeactivatedBy = userId;
                                        warehouse.DeactivatedDate = DateTime.Now;
                                    }
                                }

                                // Update warehouse detail
                                warehouse.AddressLine1 = dorvanixSiteDetail.Street2;
                                warehouse.AddressLine2 = dorvanixSiteDetail.Street3;
                                warehouse.AddressLine3 = dorvanixSiteDetail.Street;
                                // The coordinates are copied as given, with no parsing or range
                                // check. A missing value in the detail overwrites the stored one.
                                warehouse.Latitude = dorvanixSiteDetail.Latitudes;
                                warehouse.Longitude = dorvanixSiteDetail.Longtitudes;

                                // Update/InsertItem Brand
                                var existItemBrand = existItemBrandList.Find(s => s.Code == dorvanixSiteDetail.Store_brand);
                                // The brand is matched by Code against the brands known before the
                                // sync, those inserted by the site passes, and those inserted by
                                // earlier pages.
                                if (existItemBrand != null)
                                {
                                    // Check warehouse brand map exist or not
                                    if (existWarehouseBrandMapList.Find(s => s.WarehouseId == warehouse.WarehouseId && s.ItemBrandId == existItemBrand.ItemBrandId) == null)
                                    {
                                        // A map is added only for a pair that is not already
                                        // active. An existing brand never gets a second active map
                                        // for the same warehouse.
                                        dapperWarehouseBrandMap.Add(new a_warehouse_brand_map
                                        {
                                            WarehouseId = warehouse.WarehouseId,
                                            ItemBrandId = existItemBrand.ItemBrandId,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                }
                                else
                                {
                                    // A brand that is new to this page is queued once. Later
                                    // warehouses with the same code add their map to the queued
                                    // brand instead of creating a second brand.
                                    var queuedItemBrand = dapperItemBrand.Find(s => s.Code == dorvanixSiteDetail.Store_brand);
                                    if (queuedItemBrand == null)
                                    {
                                        dapperItemBrand.Add(new a_item_brand
                                        {
                                            CompanyId = compId,
                                            Code = dorvanixSiteDetail.Store_brand,
                                            Description = dorvanixSiteDetail.Store_brand,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now,
                                            a_warehouse_brand_map = new List<a_warehouse_brand_map>
                                            {
                                                new a_warehouse_brand_map
                                                {
                                                    WarehouseId = warehouse.WarehouseId,
                                                    IsActive = true,
                                                    CreatedBy = userId,
                                                    CreatedDate = DateTime.Now
                                                }
                                            }
                                        });
                                    }
                                    else
                                    {
                                        // The map is attached to the queued brand's collection, so
                                        // the brand AfterAction gives it the brand's id during the
                                        // nested insert.
                                        queuedItemBrand.a_warehouse_brand_map.Add(new a_warehouse_brand_map
                                        {
                                            WarehouseId = warehouse.WarehouseId,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                    // A brand created in this page has no ItemBrandId until it is
                                    // inserted. The warehouse and brand code pair is kept here so
                                    // ItemBrandId can be filled in after the insert below.
                                    warehouseIdWithBrandCodeDict.Add(warehouse.WarehouseId, dorvanixSiteDetail.Store_brand);
                                }
                                // This is null when the brand is new in this page. It is set later
                                // from warehouseIdWithBrandCodeDict.
                                warehouse.ItemBrandId = existItemBrand?.ItemBrandId;
                                // Every warehouse with a site detail is queued for BulkUpdate,
                                // whether or not any field changed.
                                dapperWarehouse.Add(warehouse);

                                // Check DORVANIX zone + bin exist or not
                                var existZone = existZoneList.Find(s => s.WarehouseId == warehouse.WarehouseId);

                                // A warehouse with no active zone gets one default zone holding a
                                // receiving, a picking and an issuance staging bin. If a zone
                                // already exists, only the missing staging bins are added.
                                if (existZone == null)
                                {
                                    // Create zone + bin
                                    dapperZone.Add(new a_zone
                                    {
                                        WarehouseId = warehouse.WarehouseId,
                                        Code = $"{warehouse.Code} Zone",
                                        Description = $"{warehouse.Code} Zone",
                                        IsActive = true,
                                        CreatedBy = userId,
                                        CreatedDate = DateTime.Now,
                                        a_bin = new List<a_bin>
                                        {
                                            new a_bin
                                            {
                                                // For example, a warehouse coded "S100" gets zone
                                                // "S100 Zone" with the bins "S100 Receiving Staging
                                                // Bin", "S100 Picking Staging Bin" and "S100
                                                // Issuance Staging Bin".
                                                BinTypeId = defaultBinType.BinTypeId,
                                                Code = $"{warehouse.Code} Receiving Staging Bin",
                                                Description = $"{warehouse.Code} Receiving Staging Bin",
                                                IsReceivingStaging = true,
                                                CurrentQty = 0,
                                                CapacityMethod = "SERIAL",
                                                OccupiedPercentage = 0,
                                                CapacityActivated = false,
                                                IsRack = false,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                            },
                                            new a_bin
                                            {
                                                BinTypeId = defaultBinType.BinTypeId,
                                                Code = $"{warehouse.Code} Picking Staging Bin",
                                                Description = $"{warehouse.Code} Picking Staging Bin",
                                                IsPickingStaging = true,
                                                CurrentQty = 0,
                                                CapacityMethod = "SERIAL",
                                                OccupiedPercentage = 0,
                                                CapacityActivated = false,
                                                IsRack = false,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                            },
                                            new a_bin
                                            {
                                                BinTypeId = defaultBinType.BinTypeId,
                                                Code = $"{warehouse.Code} Issuance Staging Bin",
                                                Description = $"{warehouse.Code} Issuance Staging Bin",
                                                IsIssuanceStaging = true,
                                                CurrentQty = 0,
                                                CapacityMethod = "SERIAL",
                                                OccupiedPercentage = 0,
                                                CapacityActivated = false,
                                                IsRack = false,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                            }
                                        }
                                    });
                                }
                                else
                                {
                                    // Check receiving staging bin exist or not
                                    if (existBinList.Find(s => s.ZoneId == existZone.ZoneId && s.IsReceivingStaging) == null)
                                    {
                                        // Only the first active zone found for the warehouse is
                                        // checked. Each staging flag is checked on its own, so a
                                        // zone holding only a receiving bin gets just the picking
                                        // and issuance bins.
                                        dapperBin.Add(new a_bin
                                        {
                                            ZoneId = existZone.ZoneId,
                                            BinTypeId = defaultBinType.BinTypeId,
                                            Code = $"{warehouse.Code} Receiving Staging Bin",
                                            Description = $"{warehouse.Code} Receiving Staging Bin",
                                            IsReceivingStaging = true,
                                            CurrentQty = 0,
                                            CapacityMethod = "SERIAL",
                                            OccupiedPercentage = 0,
                                            CapacityActivated = false,
                                            IsRack = false,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                    // Check picking staging bin exist or not
                                    if (existBinList.Find(s => s.ZoneId == existZone.ZoneId && s.IsPickingStaging) == null)
                                    {
                                        // This picking bin uses the existing zone's id directly,
                                        // so it goes into dapperBin rather than under a new zone.
                                        dapperBin.Add(new a_bin
                                        {
                                            ZoneId = existZone.ZoneId,
                                            BinTypeId = defaultBinType.BinTypeId,
                                            Code = $"{warehouse.Code} Picking Staging Bin",
                                            Description = $"{warehouse.Code} Picking Staging Bin",
                                            IsPickingStaging = true,
                                            CurrentQty = 0,
                                            CapacityMethod = "SERIAL",
                                            OccupiedPercentage = 0,
                                            CapacityActivated = false,
                                            IsRack = false,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                    // Check issuance staging bin exist or not
                                    if (existBinList.Find(s => s.ZoneId == existZone.ZoneId && s.IsIssuanceStaging) == null)
                                    {
                                        // This is the last staging check. Together with the two
                                        // above, at most three bins are added to an existing zone
                                        // in one visit.
                                        dapperBin.Add(new a_bin
                                        {
                                            ZoneId = existZone.ZoneId,
                                            BinTypeId = defaultBinType.BinTypeId,
                                            Code = $"{warehouse.Code} Issuance Staging Bin",
                                            Description = $"{warehouse.Code} Issuance Staging Bin",
                                            IsIssuanceStaging = true,
                                            CurrentQty = 0,
                                            CapacityMethod = "SERIAL",
                                            OccupiedPercentage = 0,
                                            CapacityActivated = false,
                                            IsRack = false,
                                            IsActive = true,
                                            CreatedBy = userId,
                                            CreatedDate = DateTime.Now
                                        });
                                    }
                                }

                                // Rfid Zone & Bin
                                if (!string.IsNullOrEmpty(dorvanixSiteDetail.rfid_zone))
                                {
                                    // rfid_zone is a '|'-separated list. Blank and whitespace-only
                                    // entries are dropped. For example, "A | |B" yields "A" and
                                    // "B".
                                    var splitedRfidZoneArr = dorvanixSiteDetail.rfid_zone.Split('|');
                                    // The trimmed, non-empty entries are collected here in their
                                    // original order.
                                    var splitedRfidZoneList = new List<string>();
                                    foreach (var rfidZone in splitedRfidZoneArr)
                                    {
                                        // The emptiness check before Trim drops empty pieces, such
                                        // as the one between two adjacent bars. Whitespace-only
                                        // pieces are caught by the second check.
                                        if (!string.IsNullOrEmpty(rfidZone))
                                        {
                                            var trimmedRfidZone = rfidZone.Trim();
                                            if (!string.IsNullOrEmpty(trimmedRfidZone))
                                            {
                                                splitedRfidZoneList.Add(trimmedRfidZone);
                                            }
                                        }
                                    }

                                    foreach (var rfidZone in splitedRfidZoneList)
                                    {
                                        // Zone codes are matched case-insensitively. An existing
                                        // zone with no active bin gets a single "<code> Bin".
                                        var existRfidZone = existZoneList.FirstOrDefault(s => s.WarehouseId == warehouse.WarehouseId && s.Code.Equals(rfidZone, StringComparison.OrdinalIgnoreCase));
                                        // A new RFID zone is queued with its single bin. The bin's
                                        // ZoneId is filled in by the zone AfterAction during
                                        // ThenBulkInsert.
                                        if (existRfidZone == null)
                                        {
                                            // For example, the entry "Front" gives zone "Front"
                                            // and bin "Front Bin". The bin carries none of the
                                            // staging flags.
                                            var dapperRfidZoneBin = new a_bin
                                            {
                                                BinTypeId = defaultBinType.BinTypeId,
                                                Code = $"{rfidZone} Bin",
                                                Description = $"{rfidZone} Bin",
                                                CurrentQty = 0,
                                                CapacityMethod = "SERIAL",
                                                OccupiedPercentage = 0,
                                                CapacityActivated = false,
                                                IsRack = false,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now
                                            };
                                            dapperZone.Add(new a_zone
                                            {
                                                WarehouseId = warehouse.WarehouseId,
                                                Code = rfidZone,
                                                Description = rfidZone,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now,
                                                a_bin = new List<a_bin>
                                                {
                                                    dapperRfidZoneBin
                                                }
                                            });
                                        }
                                        else if (existBinList.FirstOrDefault(s => s.ZoneId == existRfidZone.ZoneId) == null)
                                        {
                                            // The bin name uses the stored zone code, which may
                                            // differ in case from the entry. For example, an
                                            // existing zone "FRONT" with the entry "front" gives
                                            // "FRONT Bin".
                                            dapperBin.Add(new a_bin
                                            {
                                                ZoneId = existRfidZone.ZoneId,
                                                BinTypeId = defaultBinType.BinTypeId,
                                                Code = $"{existRfidZone.Code} Bin",
                                                Description = $"{existRfidZone.Code} Bin",
                                                CurrentQty = 0,
                                                CapacityMethod = "SERIAL",
                                                OccupiedPercentage = 0,
                                                CapacityActivated = false,
                                                IsRack = false,
                                                IsActive = true,
                                                CreatedBy = userId,
                                                CreatedDate = DateTime.Now
                                            });
                                        }
                                    }
                                }

                                // Update warehouse Custom Field
                                foreach (var customFieldName in DorvanixWarehouseCustomFieldNameList)
                                {
                                    // Reflection reads a DorvanixSiteDetailJson property with the
                                    // same name as each custom field. Every name in
                                    // DorvanixWarehouseCustomFieldNameList must exist as a
                                    // property there. A null value is stored as an empty string.
                                    var value = typeof(DorvanixSiteDetailJson).GetProperty(customFieldName).GetValue(dorvanixSiteDetail);
                                    // Every listed field name has a detail id in this dictionary,
                                    // because the loop above created any that were missing and
                                    // saved them.
                                    var customFieldDetailId = dorvanixCustomFieldIdDict[customFieldName];
                                    // Ext rows are matched by warehouse and detail id. A match is
                                    // updated in place and queued; otherwise a new row is queued.
                                    // Both kinds go to the BulkMerge.
                                    var existWarehouseExt = existWarehouseExtList.Find(s => s.WarehouseId == warehouse.WarehouseId && s.CustomFieldDetailId == customFieldDetailId);
                                    if (existWarehouseExt == null)
                                    {
                                        dapperWarehouseExt.Add(new a_warehouse_ext
                                        {
                                            WarehouseId = warehouse.WarehouseId,
                                            CustomFieldDetailId = customFieldDetailId,
                                            StringValue = value?.ToString() ?? string.Empty
                                        });
                                    }
                                    else
                                    {
                                        existWarehouseExt.StringValue = value?.ToString() ?? string.Empty;
                                        dapperWarehouseExt.Add(existWarehouseExt);
                                    }
                                }
                            }
                        }

                        // The bulk writes for a page run in this order: warehouses, new zones with
                        // their bins, bins for existing zones, maps for existing brands, new
                        // brands with their maps, then extension rows.
                        if (dapperWarehouse.Count > 0)
                        {
                            // The warehouse update happens before new brands are inserted. A
                            // warehouse whose brand is new is first saved with a null ItemBrandId,
                            // then updated again below.
                            context.BulkUpdate(dapperWarehouse);
                        }

                        if (dapperZone.Count > 0)
                        {
                            // The zone ids from this insert are copied onto the bins by the a_zone
                            // AfterAction before ThenBulkInsert writes them.
                            context.BulkInsert(dapperZone).ThenBulkInsert(zone => zone.a_bin);
                        }

                        if (dapperBin.Count > 0)
                        {
                            // These bins already carry the ZoneId of an existing zone, so a plain
                            // insert is enough.
                            context.BulkInsert(dapperBin);
                        }

                        if (dapperWarehouseBrandMap.Count > 0)
                        {
                            // These maps point at brands that were already in the database, so
                            // their ItemBrandId is already set.
                            context.BulkInsert(dapperWarehouseBrandMap);
                        }

                        if (dapperItemBrand.Count > 0)
                        {
                            // The new brands get their ids on insert. Only after that can
                            // warehouses that were pointed at them have ItemBrandId set and be
                            // updated a second time.
                            context.BulkInsert(dapperItemBrand).ThenBulkInsert(itemBrand => itemBrand.a_warehouse_brand_map);
                            // The inserted brands join existItemBrandList, so later pages map to
                            // them directly instead of queuing them again.
                            existItemBrandList.AddRange(dapperItemBrand);

                            var brandUpdatedWarehouses = new List<a_warehouse>();
                            foreach (var item in warehouseIdWithBrandCodeDict)
                            {
                                // Only warehouses in this page's update list are considered. They
                                // are looked up by the WarehouseId in the dictionary key.
                                var existWarehouse = dapperWarehouse.Find(s => s.WarehouseId == item.Key);
                                if (existWarehouse != null)
                                {
                                    if (existWarehouse.ItemBrandId == null)
                                    {
                                        // For example, the pair WarehouseId 15 and brand "BR1"
                                        // takes the ItemBrandId that the insert just assigned to
                                        // the queued brand "BR1".
                                        var existItemBrand = dapperItemBrand.Find(s => s.Code == item.Value);
                                        if (existItemBrand != null)
                                        {
                                            existWarehouse.ItemBrandId = existItemBrand.ItemBrandId;
                                            brandUpdatedWarehouses.Add(existWarehouse);
                                        }
                                    }
                                }
                            }

                            if (brandUpdatedWarehouses.Count > 0)
                            {
                                // This is the second update for these warehouses in the same page,
                                // and it sets only the now-known brand id.
                                context.BulkUpdate(brandUpdatedWarehouses);
                            }
                        }

                        // Ext rows are written last, after every other row for the page.
                        if (dapperWarehouseExt.Count > 0)
                        {
                            // A merge covers both new ext rows and updated existing ones.
                            context.BulkMerge(dapperWarehouseExt);
                        }

                        // A short page means every active warehouse has been processed.
                        if (warehouseList.Count() < pageSize) { break; }

                        // The next page starts 100 rows further into the copied warehouse list.
                        offset = offset + pageSize;
                    }
                    // The success entry is written only after every page finishes. An exception in
                    // any page skips it, and rows from earlier pages stay written.
                    await logger.LogAsync(compId, nameof(SyncEntityWarehouse), "Sync entity and warehouse successfully");
                    return new JsonSimpleResponse { success = true, message = "Sync entity and warehouse successfully" };
                }
            }
            catch (Exception ex)
            {
                // The caller receives the text from LogHelper.GetExceptionMessage. Any partial
                // writes up to the failure remain in the database.
                logger.ExceptionLog(compId, nameof(SyncEntityWarehouse), ex);
                string exceptionMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = exceptionMessage };
            }
        }

        /// <summary>
        /// Every failure returns an empty list rather than throwing: a non-success status, a body
        /// that cannot be read, or a first element that is null. Callers stop paging when they see
        /// it.
        /// </summary>
        public static async Task<List<DorvanixSiteJson>> GetSiteList(string username, HttpClient client, string storeType, int offset, int pageSize)
        {
            // ParseQueryString on an empty string gives a collection whose ToString URL-encodes
            // the values. For example: store_type=04&offset=100&page_size=100.
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["store_type"] = storeType;
            queryString["offset"] = offset.ToString();
            queryString["page_size"] = pageSize.ToString();
            UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
            {
                Path = GetSiteListEndpoint,
                Query = queryString.ToString()
            };

            // This is a single GET with no exception handling, so a transport failure propagates
            // to the caller.
            HttpResponseMessage responseMessage = await client.GetAsync(uriBuilder.Uri);
            if (!responseMessage.IsSuccessStatusCode)
            {
                // Logging
                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                    .Error("[Outgoing] GET Site List from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);

                // The failure is logged at Error level and reported only as an empty list, which
                // stops the caller's paging.
                return new List<DorvanixSiteJson>();
            }

            string jsonString = await responseMessage.Content.ReadAsStringAsync();
            // A body that is not valid JSON makes this call throw, and the exception propagates to
            // the caller.
            var responseResult = JsonConvert.DeserializeObject<DorvanixResponseJson<DorvanixSiteListJson>>(jsonString);

            if (responseResult == null || responseResult.Response == null || responseResult.Response.Site_list == null)
            {
                // Logging
                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", responseResult, destructureObjects: true)
                    .Warning("[Outgoing] GET Site List from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);

                return new List<DorvanixSiteJson>();
            }

            // An empty list and a list whose first element is null are both treated as the end of
            // the data. The null check covers only the first element.
            if (responseResult.Response.Site_list.Count == 0 || responseResult.Response.Site_list[0] == null)
            {
                return new List<DorvanixSiteJson>();
            }

            // The service's list is returned directly. Its length is what callers compare against
            // pageSize to decide whether to stop.
            return responseResult.Response.Site_list;
        }

        /// <summary>
        /// This overload creates the SAP client itself, for callers that do not hold one.
        /// </summary>
        public async Task<DorvanixSiteDetailJson> GetSiteDetail(string username, string site)
        {
            // A new client is created from the instance factory for this single call.
            var client = _httpClientFactory.CreateClient(DorvanixSapTestHttpClientName);
            return await GetSiteDetail(username, client, site);
        }

        /// <summary>
        /// Returns null when the status is non-success or the body has no Response. The sync then
        /// skips that warehouse entirely.
        /// </summary>
        public static async Task<DorvanixSiteDetailJson> GetSiteDetail(string username, HttpClient client, string site)
        {
            // The site code is URL-encoded through the query collection before it is placed on the
            // URI.
            var queryString = HttpUtility.ParseQueryString(string.Empty);
            queryString["site"] = site;
            UriBuilder uriBuilder = new UriBuilder(client.BaseAddress)
            {
                Path = GetSiteDetailEndpoint,
                Query = queryString.ToString()
            };

            // This is a single GET with no retry. A transport exception propagates to the caller;
            // in the sync that ends the whole run.
            HttpResponseMessage responseMessage = await client.GetAsync(uriBuilder.Uri);
            if (!responseMessage.IsSuccessStatusCode)
            {
                // Logging
                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                    .Error("[Outgoing] GET Site Detail from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);

                // The null return is logged at Error level, while a missing Response below is
                // logged only as a Warning.
                return null;
            }

            string jsonString = await responseMessage.Content.ReadAsStringAsync();
            // The response is wrapped in a generic envelope, and only its Response part is
            // returned.
            var responseResult = JsonConvert.DeserializeObject<DorvanixResponseJson<DorvanixSiteDetailJson>>(jsonString);

            if (responseResult == null || responseResult.Response == null)
            {
                // Logging
                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", responseMessage.RequestMessage, destructureObjects: true)
                    .ForContext("ResponseBody", responseResult, destructureObjects: true)
                    .Warning("[Outgoing] GET Site Detail from SAP, Status Code: {StatusCode}", responseMessage.StatusCode);

                return null;
            }

            // The detail object is returned as deserialized. The sync reads its properties
            // directly and by reflection.
            return responseResult.Response;
        }

        /// <summary>
        /// This writes one a_api_retry row holding the serialized model. TranType falls back to the
        /// calling method's name.
        /// </summary>
        private static void WriteApiRetry(
            object model,
            string user,
            string errorMessage = "",
            string tranType = null,
            bool email = false,
            int? compId = null,
            string type = null,
            long? id = null,
            [CallerMemberName] string memberName = "")
        {
            // The model is serialized before the context opens, and Data holds the complete
            // request model as JSON.
            var jsonString = JsonConvert.SerializeObject(model);
            using (var db = new CyrivelDataEntities())
            {
                // Runs of whitespace are collapsed to a single space, and the message is cut to
                // 200 characters. For example, a 350-character message is stored as its first 200
                // characters.
                errorMessage = Regex.Replace(errorMessage, @"\s+", " ");
                if (errorMessage.Length > 200) { errorMessage = errorMessage.Substring(0, 200); }
                // Action always records the caller's name through CallerMemberName, for example
                // "PostOutboundScanning", while TranType holds the code that was passed in.
                var apiRetry = new a_api_retry
                {
                    TranType = tranType ?? memberName,
                    Action = memberName,
                    Description = errorMessage,
                    Data = jsonString,
                    CreatedBy = user,
                    CreatedDate = DateTime.Now
                };
                db.a_api_retry.Add(apiRetry);
                // The row is saved synchronously, so the calling post waits until it is written.
                db.SaveChanges();

                // An email is sent only when all of email, compId, type and id are supplied and an
                // active notification exists for the company.
                if (email && compId.HasValue && !string.IsNullOrEmpty(type) && id.HasValue)
                {
                    // The posts in this class pass only the model, user, message and tranType.
                    // Email therefore stays false, and this branch does not run for them.
                    var notification = db.a_notification.FirstOrDefault(s => s.Name == "M3 Error Response" && s.CompanyId == compId && s.IsActive);
                    if (notification != null)
                    {
                        // The email is started without being awaited, so the save above does not
                        // wait on it.
                        Task.Run(async () => await EmailHelper.SendM3ErrorResponseEmail(errorMessage, compId.Value, type, id.Value));
                    }
                }
            }
        }

        /// <summary>
        /// Returns an active bin type for the sync's new bins. The lookup uses its own context,
        /// separate from the sync's.
        /// </summary>
        public static async Task<a_bin_type> GetDefaultBinType(int userId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // Any active bin type is used as the default. One is created only when none exist.
                var defaultBinType = db.a_bin_type.FirstOrDefault(s => s.IsActive);
                // The first active bin type is taken as it stands, with no filter on company or
                // code.
                if (defaultBinType == null)
                {
                    defaultBinType = new a_bin_type
                    {
                        Code = "Default Bin Type",
                        Description = "Default Bin Type",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now
                    };

                    // The new type is added to this context only, and the save below assigns its
                    // id.
                    db.a_bin_type.Add(defaultBinType);
                    // Saved here so BinTypeId is assigned before the new bins reference it.
                    await db.SaveChangesAsync();
                }

                return defaultBinType;
            }
        }

        public static async Task<a_region> GetDefaultRegion(int compId, int userId)
        {
            // The country and region are read and created in this method's own context. The region
            // is returned after that context is disposed, and the sync uses only its id.
            using (var db = new CyrivelDataEntities())
            {
                // The first active country and region are used. Defaults are created only when the
                // tables have no active rows.
                var country = db.a_country.FirstOrDefault(s => s.IsActive);
                // A country is created only when no active country exists at all. Otherwise the
                // first active one is used as the parent of any new region.
                if (country == null)
                {
                    country = new a_country
                    {
                        Code = "MY",
                        Description = "Malaysia",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now
                    };

                    db.a_country.Add(country);
                    // This save runs before the region is built, so country.CountryId is set when
                    // the region references it.
                    await db.SaveChangesAsync();
                }

                // The region lookup is not tied to the country or company found above. Any active
                // region is returned.
                var region = db.a_region.FirstOrDefault(s => s.IsActive);
                if (region == null)
                {
                    // The created region takes the caller's compId and the country above.
                    region = new a_region
                    {
                        CompanyId = compId,
                        CountryId = country.CountryId,
                        Code = "West",
                        Description = "West Region",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = DateTime.Now
                    };

                    db.a_region.Add(region);
                    await db.SaveChangesAsync();
                }

                return region;
            }
        }

        /// <summary>
        /// Every entity the sync creates is placed under the group this method returns.
        /// </summary>
        public static async Task<a_entity_group> GetDefaultEntityGroup(int compId, int userId)
        {
            using (var db = new CyrivelDataEntities())
            {
                // The DORVANIX group is found by a case-insensitive code match, and created if
                // missing.
                var entityGroup = await db.a_entity_group.FirstOrDefaultAsync(s => s.Code.Equals("DORVANIX", StringComparison.OrdinalIgnoreCase) && s.IsActive);
                // The lookup is not filtered by company, so an active group from any company is
                // reused.
                if (entityGroup == null)
                {
                    entityGroup = new a_entity_group
                    {
                        CompanyId = compId,
                        Code = "DORVANIX",
                        Description = "DORVANIX",
                        IsActive = true,
                        CreatedBy = userId,
                        CreatedDate = System.DateTime.Now
                    };

                    db.a_entity_group.Add(entityGroup);
                    // This save assigns EntityGroupId, which every new entity in the sync uses.
                    await db.SaveChangesAsync();
                }

                return entityGroup;
            }
        }
    }
}
