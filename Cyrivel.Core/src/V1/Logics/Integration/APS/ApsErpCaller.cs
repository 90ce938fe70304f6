/*
 * Posts receipts, stock transfers and sales returns to an ERP over HTTP for one company. The
 * constructor loads the endpoints, credentials and session interval from a_system_layout. It
 * inserts any missing settings with defaults, so later posts can rely on the properties being set.
 * Each post method first gets a session id, which is cached in a_system_parameter and renewed
 * through the login endpoint when it is absent, stale or blank. It sends that id as the fSessionId
 * header with the serialized payload. A non-success status or a negative Result is written to
 * Serilog and LogHelper and saved to a_api_retry. Every outcome, exceptions included, comes back
 * as a JsonSimpleResponse.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using Cyrivel.Core.V1.Helpers;
using Cyrivel.Data.Model;
using Dapper;
using JsonDataClass;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using JsonDataClass.APS;
using Serilog;
using Z.Dapper.Plus;

namespace Cyrivel.Core.V1.Logics.Integration.APS
{
    /// <summary>
    /// Posts receipts, stock transfers and sales returns to the ERP, logging each call and saving
    /// failed posts for retry. Each instance holds the settings of the company it was made for.
    /// </summary>
    public class ApsErpCaller
    {
        /// <summary>
        /// Comes from a static provider. Each call creates its own "ApsErpApi" client from it, so
        /// headers added to one client do not carry over to the next call.
        /// </summary>
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// The endpoint URLs are used both as the POST target and as the retry row's Description,
        /// so a saved retry records where it was meant to go.
        /// </summary>
        public string ErpReceivingEndpoint { get; set; }
        public string ErpRCVTransferEndpoint { get; set; }
        public string ErpSalesReturnEndpoint { get; set; }

        /// <summary>
        /// These hold whatever StringValue the layout row had, which may be null or empty if the
        /// row exists but was never filled. Only absent rows get defaults.
        /// </summary>
        public string ErpCompanyId { get; set; }
        public string ErpAuthEndpoint { get; set; }
        public string ErpUsername { get; set; }
        public string ErpPassword { get; set; }
        /// <summary>
        /// Kept as text. GetSessionIdAsync parses it and uses 15 minutes when parsing fails, e.g.
        /// "abc" → 15.
        /// </summary>
        public string ErpGetSessionIdIntervalMinutes { get; set; }

        /// <summary>
        /// Each construction loads the settings of compId into this instance.
        /// </summary>
        public ApsErpCaller(int compId, int userId)
        {
            // The factory must already be set on the provider before any instance is built,
            // because every HTTP call here goes through it.
            _httpClientFactory = HttpClientFactoryProvider.HttpClientFactory;
            UpdateIntegrationDetails(compId, userId);
        }

        /// <summary>
        /// Reads every layout row for the company in one query, then resolves each setting in
        /// memory. A second construction for the same company finds all rows and inserts nothing.
        /// </summary>
        private void UpdateIntegrationDetails(int compId, int userId)
        {
            using var conn = new CyrivelDataEntities().Database.Connection;
            var dapperSystemLayout = new List<a_system_layout>();
            // If two rows share a name, Find below returns the first one in query order.
            var systemLayoutList = conn.Query<a_system_layout>("SELECT * FROM a_system_layout WHERE CompanyId = @CompanyId;", new { CompanyId = compId }).ToList();

            // Returns the stored StringValue when a row with this name exists. Otherwise it queues
            // a new row holding the default, the user id and the local time, and returns the
            // default.
            string GetOrAdd(string name, string defaultValue)
            {
                var item = systemLayoutList.Find(s => s.Name == name);
                if (item == null)
                {
                    item = new a_system_layout
                    {
                        CompanyId = compId,
                        Name = name,
                        StringValue = defaultValue,
                        IntValue = userId,
                        DateTimeValue = DateTime.Now
                    };
                    // Rows are only collected here and are written together after all settings are
                    // resolved, so a missing setting costs no separate insert.
                    dapperSystemLayout.Add(item);
                }
                return item.StringValue;
            }

            ErpCompanyId = GetOrAdd("ErpCompanyId", "144");
            ErpUsername = GetOrAdd("ErpUsername", "<erp-username>");
            ErpPassword = GetOrAdd("ErpPassword", "<erp-password>");
            ErpAuthEndpoint = GetOrAdd("ErpAuthEndpoint", "http://203.0.113.10/Focus8API/Login");
            ErpReceivingEndpoint = GetOrAdd("ErpReceivingEndpoint", "http://203.0.113.10/Focus8API/Transactions/Excesses%20in%20Stocks");
            ErpRCVTransferEndpoint = GetOrAdd("ErpRCVTransferEndpoint", "http://203.0.113.10/Focus8API/Transactions/Stock%20Transfers");
            ErpSalesReturnEndpoint = GetOrAdd("ErpSalesReturnEndpoint", "http://203.0.113.10/Focus8API/Transactions/Goods%20Return%20Inward");
            ErpGetSessionIdIntervalMinutes = GetOrAdd("ErpGetSessionIdIntervalMinutes", "15");

            // Skips the insert when every setting already existed.
            if (dapperSystemLayout.Any())
            {
                conn.BulkInsert(dapperSystemLayout);
            }
        }

        /// <summary>
        /// userId only supplies the username for logs and retry rows. compId picks the session row
        /// and log scope, while the endpoints and credentials come from the company given to the
        /// constructor.
        /// </summary>
        public async Task<JsonSimpleResponse> PostReceiving(int compId, int userId, object data)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper
            {
                Controller = nameof(ApsErpCaller),
                Username = username,
                Action = nameof(PostReceiving)
            };

            try
            {
                var client = _httpClientFactory.CreateClient("ApsErpApi");
                var uriBuilder = new UriBuilder(ErpReceivingEndpoint);

                // Get session id
                var sessionId = await GetSessionIdAsync(compId);
                // A session failure returns before anything is posted and writes no retry row.
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return new JsonSimpleResponse { success = false, message = "Error occurred while getting the APS ERP Session Id" };
                }
                // The header goes on this client's defaults, so it is sent with the single POST
                // below.
                client.DefaultRequestHeaders.Add("fSessionId", sessionId);

                // Prepare content
                var jsonBody = JsonConvert.SerializeObject(data);
                var json = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                // Call API
                var responseMessage = await client.PostAsync(uriBuilder.Uri, json);
                // The body is parsed only on a 2xx status. A 2xx reply whose Result is negative
                // still takes the failure path: for example, 200 with Result -1 logs an error,
                // writes a retry row and returns success = false.
                var msg = responseMessage.IsSuccessStatusCode ? JsonConvert.DeserializeObject<ApsErpResponseJson>(await responseMessage.Content.ReadAsStringAsync()) : null;
                if (!responseMessage.IsSuccessStatusCode || msg.Result < 0)
                {
                    // This branch reads the body synchronously with .Result, both for the log and
                    // for the message. It logs the raw request message alongside the response body
                    // and payload.
                    SerilogHelper.CreateLogContext("Outgoing", "Cyrivel", username, responseMessage.RequestMessage)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Receiving to ERP, Status Code: {StatusCode}", responseMessage.StatusCode);

                    var errorMsg = string.Format("Post Receiving to ERP failed, Status Code: {0}, Response: {1}", responseMessage.StatusCode, responseMessage.Content.ReadAsStringAsync().Result);
                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    // Called from here, CallerMemberName fills in "PostReceiving" as both TranType
                    // and Action, and the receiving endpoint is saved as Description.
                    WriteApiRetry(data, username, ErpReceivingEndpoint);
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                // Log API Response
                var responseBody = await responseMessage.Content.ReadAsStringAsync();
                // On success the response body is logged with destructuring, unlike the error
                // branch, which logs it as plain text.
                SerilogHelper.CreateLogContext("Outgoing", "Cyrivel", username, responseMessage.RequestMessage)
                    .ForContext("ResponseBody", responseBody, true)
                    .ForContext("JsonBody", jsonBody)
                    .Information("[Outgoing] Post Receiving to ERP, Status Code: {StatusCode}", responseMessage.StatusCode);

                await logger.LogAsync(compId, nameof(PostReceiving), "Post Receiving to ERP successful");
                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                // Any exception raised before the retry write, such as a database error, network
                // error or bad JSON, lands here. It is logged and returned as a failure. This path
                // saves no retry row.
                logger.ExceptionLog(compId, nameof(PostReceiving), ex);
                var errorMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = errorMessage };
            }
        }

        /// <summary>
        /// Same flow as PostReceiving, but it posts to the stock transfer endpoint. Failed posts
        /// are saved for retry under the name PostRCVTransfer.
        /// </summary>
        public async Task<JsonSimpleResponse> PostRCVTransfer(int compId, int userId, object data)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper
            {
                Controller = nameof(ApsErpCaller),
                Username = username,
                Action = nameof(PostRCVTransfer)
            };

            try
            {
                var client = _httpClientFactory.CreateClient("ApsErpApi");
                var uriBuilder = new UriBuilder(ErpRCVTransferEndpoint);

                // Get session id
                var sessionId = await GetSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return new JsonSimpleResponse { success = false, message = "Error occurred while getting the APS ERP Session Id" };
                }
                client.DefaultRequestHeaders.Add("fSessionId", sessionId);

                // Prepare content
                var jsonBody = JsonConvert.SerializeObject(data);
                var json = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                // Call API
                var responseMessage = await client.PostAsync(uriBuilder.Uri, json);
                var msg = responseMessage.IsSuccessStatusCode ? JsonConvert.DeserializeObject<ApsErpResponseJson>(await responseMessage.Content.ReadAsStringAsync()) : null;
                if (!responseMessage.IsSuccessStatusCode || msg.Result < 0)
                {
                    SerilogHelper.CreateLogContext("Outgoing", "Cyrivel", username, responseMessage.RequestMessage)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post RCV Transfer to ERP, Status Code: {StatusCode}", responseMessage.StatusCode);

                    var errorMsg = string.Format("Post RCV Transfer to ERP failed, Status Code: {0}, Response: {1}", responseMessage.StatusCode, responseMessage.Content.ReadAsStringAsync().Result);
                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    // The retry row gets TranType and Action "PostRCVTransfer" and the transfer
                    // endpoint as Description.
                    WriteApiRetry(data, username, ErpRCVTransferEndpoint);
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                var responseBody = await responseMessage.Content.ReadAsStringAsync();
                SerilogHelper.CreateLogContext("Outgoing", "Cyrivel", username, responseMessage.RequestMessage)
                    .ForContext("ResponseBody", responseBody, true)
                    .ForContext("JsonBody", jsonBody)
                    .Information("[Outgoing] Post RCV Transfer to ERP, Status Code: {StatusCode}", responseMessage.StatusCode);

                await logger.LogAsync(compId, nameof(PostRCVTransfer), "Post RCV Transfer to ERP successful");
                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, nameof(PostRCVTransfer), ex);
                var errorMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = errorMessage };
            }
        }

        /// <summary>
        /// Same flow as PostReceiving, but it posts to the sales return endpoint. Failed posts are
        /// saved for retry under the name PostSalesReturn.
        /// </summary>
        public async Task<JsonSimpleResponse> PostSalesReturn(int compId, int userId, object data)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper
            {
                Controller = nameof(ApsErpCaller),
                Username = username,
                Action = nameof(PostSalesReturn)
            };

            try
            {
                var client = _httpClientFactory.CreateClient("ApsErpApi");
                var uriBuilder = new UriBuilder(ErpSalesReturnEndpoint);

                // Get session id
                var sessionId = await GetSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return new JsonSimpleResponse { success = false, message = "Error occurred while getting the APS ERP Session Id" };
                }
                client.DefaultRequestHeaders.Add("fSessionId", sessionId);

                // Prepare content
                var jsonBody = JsonConvert.SerializeObject(data);
                var json = new StringContent(jsonBody, Encoding.UTF8, "application/json");

                // Call API
                var responseMessage = await client.PostAsync(uriBuilder.Uri, json);
                var msg = responseMessage.IsSuccessStatusCode ? JsonConvert.DeserializeObject<ApsErpResponseJson>(await responseMessage.Content.ReadAsStringAsync()) : null;
                if (!responseMessage.IsSuccessStatusCode || msg.Result < 0)
                {
                    SerilogHelper.CreateLogContext("Outgoing", "Cyrivel", username, responseMessage.RequestMessage)
                        .ForContext("ResponseBody", responseMessage.Content.ReadAsStringAsync().Result)
                        .ForContext("JsonBody", jsonBody)
                        .Error("[Outgoing] Post Sales Return to ERP, Status Code: {StatusCode}", responseMessage.StatusCode);

                    var errorMsg = string.Format("Post Sales Return to ERP failed, Status Code: {0}, Response: {1}", responseMessage.StatusCode,
                        responseMessage.Content.ReadAsStringAsync().Result);
                    await logger.LogAsync(compId, "ResponseError", errorMsg);
                    // The retry row gets TranType and Action "PostSalesReturn" and the sales
                    // return endpoint as Description.
                    WriteApiRetry(data, username, ErpSalesReturnEndpoint);
                    return new JsonSimpleResponse { success = false, message = errorMsg };
                }

                var responseBody = await responseMessage.Content.ReadAsStringAsync();
                SerilogHelper.CreateLogContext("Outgoing", "Cyrivel", username, responseMessage.RequestMessage)
                    .ForContext("ResponseBody", responseBody, true)
                    .ForContext("JsonBody", jsonBody)
                    .Information("[Outgoing] Post Sales Return to ERP, Status Code: {StatusCode}", responseMessage.StatusCode);

                await logger.LogAsync(compId, nameof(PostSalesReturn), "Post Sales Return to ERP successful");
                return new JsonSimpleResponse { success = true };
            }
            catch (Exception ex)
            {
                logger.ExceptionLog(compId, nameof(PostSalesReturn), ex);
                var errorMessage = LogHelper.GetExceptionMessage(ex);
                return new JsonSimpleResponse { success = false, message = errorMessage };
            }
        }

        /// <summary>
        /// Returns the cached session id unless a new login is needed. That happens when no row
        /// exists, when the row is older than the interval, or when its value is blank. Each of
        /// these cases logs in and stores the new id; if login fails, the method returns an empty
        /// string.
        /// </summary>
        private async Task<string> GetSessionIdAsync(int compId)
        {
            using var db = new CyrivelDataEntities();
            var paraName = "ApsErpSessionId";
            var sessionRow = db.a_system_parameter.FirstOrDefault(s => s.CompanyId == compId && s.Name == paraName);
            // Session Id not found in database, re-login to get new session id
            if (sessionRow == null)
            {
                // An empty result here makes the post methods fail with the session error message.
                var sessionId = await GetSessionIdFromLoginApiAsync();
                if (sessionId == string.Empty)
                {
                    return string.Empty;
                }
                await StoreSessionId(compId, sessionId);
                return sessionId;
            }

            var intervalPara = 15;
            if (int.TryParse(ErpGetSessionIdIntervalMinutes, out var interval))
            {
                intervalPara = interval;
            }
            // Ages are measured in UTC to match how StoreSessionId stamps the row. With an
            // interval of 15 and a row stamped 20 minutes ago, 20 > 15 forces a new login. A null
            // timestamp skips this check and falls through to the blank check.
            if (sessionRow.DateTimeValue != null && (DateTime.UtcNow - sessionRow.DateTimeValue.Value).TotalMinutes > intervalPara)
            {
                var sessionId = await GetSessionIdFromLoginApiAsync();
                if (sessionId == string.Empty)
                {
                    return string.Empty;
                }
                await StoreSessionId(compId, sessionId); // Update new session id to database
                return sessionId;
            }

            // Covers a row that exists and is recent but holds no usable id.
            if (string.IsNullOrWhiteSpace(sessionRow.StringValue))
            {
                var sessionId = await GetSessionIdFromLoginApiAsync();
                if (sessionId == string.Empty)
                {
                    return string.Empty;
                }
                await StoreSessionId(compId, sessionId); // Update new session id to database
                return sessionId;
            }
            return sessionRow.StringValue;
        }

        /// <summary>
        /// Logs in with the company id, username and password loaded at construction, sent as a
        /// one-element Data list. It returns the first reply element's FSessionId. A non-success
        /// status, an empty Data list, a blank id or any exception yields an empty string, and
        /// exceptions are only written to the console.
        /// </summary>
        private async Task<string> GetSessionIdFromLoginApiAsync()
        {
            try
            {
                var client = _httpClientFactory.CreateClient("ApsErpApi");
                var uriBuilder = new UriBuilder(ErpAuthEndpoint);

                var data = new ApsErpLoginRequestJson
                {
                    Data = new List<ApsErpLoginRequestDetailJson>
                    {
                        new ApsErpLoginRequestDetailJson
                        {
                            CompanyId = ErpCompanyId,
                            Username = ErpUsername,
                            Password = ErpPassword
                        }
                    }
                };

                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");
                var response = await client.PostAsync(uriBuilder.Uri, content);

                if (!response.IsSuccessStatusCode)
                {
                    return string.Empty;
                }

                var resContent = await response.Content.ReadAsStringAsync();
                var apsErpLoginResponseJson = JsonConvert.DeserializeObject<ApsErpLoginResponseJson>(resContent);
                // Only the first element is read; any others are ignored.
                if (apsErpLoginResponseJson.Data.Any())
                {
                    if (!string.IsNullOrWhiteSpace(apsErpLoginResponseJson.Data[0].FSessionId))
                    {
                        return apsErpLoginResponseJson.Data[0].FSessionId;
                    }
                }
                return string.Empty;
            }
            catch (Exception e)
            {
                Console.WriteLine(MethodBase.GetCurrentMethod().Name + ": " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Uses a fresh context and looks the row up again. It inserts the row if it is still
        /// missing, or updates the value and timestamp if not. The UTC stamp restarts the age
        /// window used by GetSessionIdAsync.
        /// </summary>
        private async Task StoreSessionId(int compId, string sessionId)
        {
            using var db = new CyrivelDataEntities();
            var paraName = "ApsErpSessionId";
            var sessionRow = await db.a_system_parameter.FirstOrDefaultAsync(s => s.CompanyId == compId && s.Name == paraName);
            if (sessionRow == null)
            {
                // Insert
                // New session rows are stored with Type StringType (2).
                var apsErpSessionPara = new a_system_parameter
                {
                    CompanyId = compId,
                    Name = paraName,
                    Type = (int)SystemParameterType.StringType,
                    StringValue = sessionId,
                    DateTimeValue = DateTime.UtcNow
                };
                db.a_system_parameter.Add(apsErpSessionPara);
            }
            else
            {
                // Update
                sessionRow.StringValue = sessionId;
                sessionRow.DateTimeValue = DateTime.UtcNow;
                // Marking the entity Modified makes EF write all its columns on save, not just the
                // two changed above.
                db.Entry(sessionRow).State = System.Data.Entity.EntityState.Modified;
            }
            await db.SaveChangesAsync();
        }

        /// <summary>
        /// Saves the payload as JSON with its own context and a blocking SaveChanges. When tranType
        /// is null, which is the case for every call in this class, TranType falls back to the
        /// calling method's name. CreatedDate uses local time, unlike the UTC session stamps. A
        /// save error propagates to the caller's catch block.
        /// </summary>
        private static void WriteApiRetry(object model, string user, string description = "", string tranType = null, [CallerMemberName] string memberName = "")
        {
            var modelJson = JsonConvert.SerializeObject(model);
            using var db = new CyrivelDataEntities();
            db.a_api_retry.Add(new a_api_retry
            {
                TranType = tranType == null ? memberName : tranType,
                Action = memberName,
                Description = description,
                Data = modelJson,
                CreatedBy = user,
                CreatedDate = DateTime.Now
            });
            // If this save throws, the post method's catch returns the exception message instead
            // of the ERP error message.
            db.SaveChanges();
        }
    }
}
