/*
 * Looks up part locations in the Monitor ERP web API and imports its parts as local items. It
 * reuses a session id cached per company in the a_system_parameter table. Each public method first
 * gets a session id from GetMonitorSessionIdAsync, adds it as the X-Monitor-SessionId header and
 * sends an OData-style GET built from the shared Scheme, Host, Port, LanguageCode and
 * CompanyNumber settings. GetMonitorSessionIdAsync logs in again through
 * GetMonitorSessionIdFromLoginApiAsync when the cached id is missing, blank or older than 30
 * minutes, and saves the new id with StoreMonitorSessionId. GetValritoSku pages through parts and
 * bulk-merges them with a resume point, and GetOrderNumber builds the next sales order number from
 * system parameters.
 */
using Newtonsoft.Json;
using System.Net.Http;
using System;
using System.Data.Common;
using System.Data.Entity;
using System.Collections.Generic;
using Z.Dapper.Plus;
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using System.Threading.Tasks;
using System.Linq;
using JsonDataClass;
using Serilog;
using System.Text;
using System.Reflection;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        /// <summary>
        /// Finds the part-location product record whose ProductRecordId matches, searching every
        /// part location of the given part in the given warehouse. It returns null when no session
        /// id is available, the call fails, nothing matches, or any exception is thrown.
        /// </summary>
        public async Task<PartLocationProductRecord> GetValritoPartLocationIdByProductRecordId(int compId, int userId, int warehouseId, long partId, long productRecordId)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper { Controller = "MonitorErpApi", Username = username, Action = "GetValritoPartLocationIdByProductRecordId" };

            try
            {
                var db = new CyrivelDataEntities();
                // The warehouse's IntegrationKey is the id Monitor uses in the filter. If no
                // warehouse matches, reading IntegrationKey throws, and the catch turns that into
                // null.
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.WarehouseId == warehouseId);

                var client = _httpClientFactory.CreateClient("MonitorErpApi");

                var uriBuilder = new UriBuilder()
                {
                    Scheme = MonitorErpApi.Scheme,
                    Host = MonitorErpApi.Host,
                    Port = int.Parse(MonitorErpApi.Port),
                    Path = $"{MonitorErpApi.LanguageCode}/{MonitorErpApi.CompanyNumber}/{MonitorErpApi.GetPartLocationsEndpoint}"
                };

                // Without a session id the request would not be authorised, so the method stops
                // before any HTTP call.
                var sessionId = await GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return null;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", sessionId);

                // Only each location's Id is selected, and $expand inlines its
                // PartLocationProductRecords list so the match can be done locally without a
                // second request.
                var values = new Dictionary<string, string>
                {
                    { "$filter", $"WarehouseId eq '{warehouse.IntegrationKey}' AND PartId eq '{partId}'" },
                    { "$select", "Id" },
                    { "$expand", "PartLocationProductRecords" }
                };

                // FormUrlEncodedContent gives an encoded "key=value&key=value" string, with "$"
                // and spaces escaped, which is used as the whole query.
                using (var content = new FormUrlEncodedContent(values))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var response = await client.GetAsync(uriBuilder.Uri);
                // A failed response is logged with its method, URI and body, and the caller gets
                // null as if nothing was found.
                if (!response.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", new { Method = response.RequestMessage?.Method?.Method, RequestUri = response.RequestMessage?.RequestUri }, true)
                        .ForContext("ResponseBody", response.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Part Location From Monitor ERP, Status Code: {StatusCode}", response.StatusCode);
                    return null;
                }

                var contentString = await response.Content.ReadAsStringAsync();
                var jsonResponseContent = JsonConvert.DeserializeObject<List<PartLocation>>(contentString);

                // Locations are scanned in response order, and the first matching product record
                // is returned, so a later location with the same ProductRecordId is never reached.
                foreach (var obj in jsonResponseContent)
                {
                    var valritoPartLocationProductRecord = obj.PartLocationProductRecords
                        .Find(s => s.ProductRecordId == productRecordId);
                    if (valritoPartLocationProductRecord != null)
                    {
                        return valritoPartLocationProductRecord;
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Outgoing] Get Part Location From Monitor ERP hit exception error.");
                return null;
            }
        }

        /// <summary>
        /// Returns the Monitor Id of the first part location in the warehouse that holds the part
        /// with the given batch number. It returns 0 for no session, a failed call, no match, a
        /// missing warehouse or any exception, so 0 also means "not found".
        /// </summary>
        public async Task<long> GetValritoPartLocationIdByBatch(int compId, int userId, int warehouseId, long partId, string batchNumber)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper { Controller = "MonitorErpApi", Username = username, Action = "GetValritoPartLocationIdByBatch" };

            try
            {
                var db = new CyrivelDataEntities();
                var warehouse = await db.a_warehouse.FirstOrDefaultAsync(s => s.WarehouseId == warehouseId);

                var client = _httpClientFactory.CreateClient("MonitorErpApi");

                var uriBuilder = new UriBuilder()
                {
                    Scheme = MonitorErpApi.Scheme,
                    Host = MonitorErpApi.Host,
                    Port = int.Parse(MonitorErpApi.Port),
                    Path = $"{MonitorErpApi.LanguageCode}/{MonitorErpApi.CompanyNumber}/{MonitorErpApi.GetPartLocationsEndpoint}"
                };

                var sessionId = await GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    return 0;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", sessionId);

                // Single quotes in the batch number are doubled to keep it inside the quoted OData
                // literal. For example, A'1 becomes A''1, and a null batch number gives an empty
                // literal.
                var values = new Dictionary<string, string>
                {
                    { "$filter", $"WarehouseId eq '{warehouse.IntegrationKey}' AND PartId eq '{partId}' AND BatchNumber eq '{batchNumber?.Replace("'", "''")}'" },
                    { "$select", "Id" },
                };

                using (var content = new FormUrlEncodedContent(values))
                {
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                var response = await client.GetAsync(uriBuilder.Uri);
                if (!response.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", new { Method = response.RequestMessage?.Method?.Method, RequestUri = response.RequestMessage?.RequestUri }, true)
                        .ForContext("ResponseBody", response.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Part Location From Monitor ERP, Status Code: {StatusCode}", response.StatusCode);
                    return 0;
                }

                var contentString = await response.Content.ReadAsStringAsync();
                var jsonResponseContent = JsonConvert.DeserializeObject<List<dynamic>>(contentString);

                var partLocationId = 0L;
                // The response is read as dynamic JSON objects. Only the first element's Id is
                // used, converted to long.
                if (jsonResponseContent.Count > 0)
                {
                    partLocationId = (long)jsonResponseContent.FirstOrDefault().Id;
                }

                return partLocationId;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Outgoing] Get Part Location From Monitor ERP hit exception error.");
                return 0;
            }
        }

        /// <summary>
        /// Builds the next sales order number as delimiter + date part + counter. The counter is
        /// one more than the number of non-transfer orders created in the current calendar month.
        /// </summary>
        private static string GetOrderNumber(int compId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var delimiter = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.ItemDelimiter);
                var orderNoFormat = StandardHelper.GetSystemParameter<string>(compId, SystemParameter.SalesOrderNumberFormat);
                var current_date = DateTime.Now;

                //Get total delimiter letter used for number of digit
                var digit_by_format = orderNoFormat.ToLower().Count(s => s == 'c');
                // Removing every c or C leaves a .NET date format string. For example, format
                // yyMMcccc gives a four-digit counter and the prefix yyMM, which the current date
                // fills in.
                var orderNoPrefix = System.Text.RegularExpressions.Regex.Replace(orderNoFormat, @"[Cc]", string.Empty);
                var orderNoDateFormat = current_date.ToString(orderNoPrefix);

                // The count is taken when the method runs. Two calls before either order is saved
                // get the same number.
                var currentMonthOrderCount = db.a_order
                    .Where(s => (s.CreatedDate.Year == current_date.Year && s.CreatedDate.Month == current_date.Month) && !s.IsTransfer)
                    .Count() + 1;

                // PadLeft only widens, so the counter grows past the format width instead of being
                // cut. With cccc, 11 earlier orders give 0012, and 12345 earlier orders give
                // 12346.
                var nextOrderNumber = currentMonthOrderCount.ToString().PadLeft(digit_by_format, '0');
                return delimiter + orderNoDateFormat + nextOrderNumber;
            }
        }

        /// <summary>
        /// Imports Monitor parts, in pages, as local item masters, each with a single PCS base
        /// unit. It starts after the stored ValritoLastPartId and advances that value after every
        /// committed page, so a rerun continues where the last successful page ended.
        /// </summary>
        public async Task<JsonDefaultResponse> GetValritoSku(int compId, int userId)
        {
            var username = AclHelper.GetUserName(userId);
            var logger = new LogHelper { Controller = "MonitorErpApi", Username = username, Action = "GetValritoSku" };
            var db = new CyrivelDataEntities();
            var response = new JsonDefaultResponse();

            try
            {
                // A missing parameter falls back to "0", so the first run requests every part with
                // an Id greater than 0.
                var lastPartId = long.Parse(StandardHelper.GetSystemParameter<string>(compId, SystemParameter.ValritoLastPartId, "0"));

                var client = _httpClientFactory.CreateClient("MonitorErpApi");

                var uriBuilder = new UriBuilder()
                {
                    Scheme = MonitorErpApi.Scheme,
                    Host = MonitorErpApi.Host,
                    Port = int.Parse(MonitorErpApi.Port),
                    Path = $"{MonitorErpApi.LanguageCode}/{MonitorErpApi.CompanyNumber}/{MonitorErpApi.GetPartsEndpoint}"
                };

                var sessionId = await GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(sessionId))
                {
                    response.Success = false;
                    response.Message = "Error occurred while getting the Monitor Session Id";
                    return response;
                }

                // The client is created once for the whole loop, so the header is added once and
                // sent with every page request.
                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", sessionId);

                bool continueFetching;
                // Each loop pass fetches and commits one page. The loop repeats only while a page
                // comes back full. With 250 parts, pages of 100, 100 and 50 mean three requests.
                // With exactly 200, a third request returns nothing and ends the loop.
                do
                {
                    var batchSize = 100;
                    // Id gt lastPartId works as a cursor. After each page, lastPartId holds the Id
                    // of the page's last part, and the next request asks only for higher Ids.
                    var values = new Dictionary<string, string>
                    {
                        { "$filter", $"Id gt {lastPartId}" },
                        { "$select", "Id,PartNumber,Description" },
                        { "$top", $"{batchSize}" },
                    };

                    using (var content = new FormUrlEncodedContent(values))
                    {
                        uriBuilder.Query = await content.ReadAsStringAsync();
                    }

                    var result = await client.GetAsync(uriBuilder.Uri);
                    // A failed page ends the whole import with a failed response carrying the
                    // status and body. Pages committed before it stay saved, along with their
                    // resume point.
                    if (!result.IsSuccessStatusCode)
                    {
                        var resultString = result.Content.ReadAsStringAsync().Result;
                        Log.ForContext("RequestType", "Outgoing")
                            .ForContext("RequestBy", "Cyrivel")
                            .ForContext("RequestUser", username)
                            .ForContext("RequestMessage", new { Method = result.RequestMessage?.Method?.Method, RequestUri = result.RequestMessage?.RequestUri }, true)
                            .ForContext("ResponseBody", resultString)
                            .Error("[Outgoing] Get Parts From Monitor ERP, Status Code: {StatusCode}", result.StatusCode);

                        response.Success = false;
                        response.Message = $"Status Code: {result.StatusCode} ({result.ReasonPhrase}), Error Message: {resultString}";
                        return response;
                    }


                    var contentString = await result.Content.ReadAsStringAsync();
                    var jsonResponseContent = JsonConvert.DeserializeObject<List<dynamic>>(contentString);

                    if (jsonResponseContent.Count > 0)
                    {
                        // The first active item group and brand are given to every imported item.
                        // If either is missing, reading its Id throws, and the outer catch returns
                        // a failed response.
                        var defaultItemGroup = await db.a_item_group.FirstOrDefaultAsync(x => x.IsActive);
                        var defaultItemBrand = await db.a_item_brand.FirstOrDefaultAsync(x => x.IsActive);
                        var dapperItemMaster = new List<a_item_master>();
                        foreach (var obj in jsonResponseContent)
                        {
                            // The Monitor PartNumber becomes the local Code, and the Monitor Id is
                            // kept as IntegrationKey. PrintingTemplateId is fixed to 1.
                            var itemResponse = new a_item_master
                            {
                                Code = obj.PartNumber,
                                Description = obj.Description,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now,
                                PrintingTemplateId = 1,
                                IntegrationKey = obj.Id,
                                ItemGroupId = defaultItemGroup.ItemGroupId,
                                ItemBrandId = defaultItemBrand.ItemBrandId,
                            };

                            // Each item gets its own PCS unit with multiplier 1. It is the base,
                            // default inbound, default outbound and default display unit, so
                            // quantities need no conversion.
                            var newUom = new a_item_uom
                            {
                                CompanyId = compId,
                                Code = "PCS",
                                Description = "PCS",
                                IsBase = true,
                                IsDefaultInbound = true,
                                IsDefaultOutbound = true,
                                Multiplier = 1m,
                                IsDefaultDisplay = true,
                                IsActive = true,
                                CreatedBy = userId,
                                CreatedDate = DateTime.Now
                            };

                            itemResponse.a_item_uom.Add(newUom);

                            dapperItemMaster.Add(itemResponse);
                            // Updated for every part, so after the loop lastPartId is the Id of
                            // the page's last element. It is stored only after the commit below.
                            lastPartId = obj.Id;
                        }

                        if (dapperItemMaster.Count > 0)
                        {
                            //bulk import the data into sql table using dapper.bulk library - stage 1
                            using (DbConnection connection = new CyrivelDataEntities().Database.Connection)
                            {
                                //ignore the a_item entity as we only need to insert a_item_master table
                                DapperPlusManager.Entity<a_item_master>()
                                    .Table("a_item_master")
                                    .Identity(x => x.ItemMasterId)
                                    .Ignore(x => x.a_item_uom)
                                    .AfterAction((DapperPlusActionKind ActionType, a_item_master x) => {
                                        // After each parent row is inserted or merged, its
                                        // generated ItemMasterId is copied into its units. The
                                        // later AlsoBulkMerge of a_item_uom needs this foreign
                                        // key.
                                        if (ActionType == DapperPlusActionKind.Insert || ActionType == DapperPlusActionKind.Merge)
                                        {
                                            x.a_item_uom.ToList().ForEach(s => {
                                                s.ItemMasterId = x.ItemMasterId;
                                            });
                                        }
                                    });
                                // The bulk merge and its transaction use their own connection. The
                                // db context above is used only for the lookups and the
                                // resume-point save.
                                await connection.OpenAsync();
                                using (var transaction = connection.BeginTransaction())
                                {
                                    try
                                    {
                                        //bulk import the data into sql table using dapper.bulk library - stage 2
                                        transaction.BulkMerge(dapperItemMaster).AlsoBulkMerge(x => x.a_item_uom);

                                        transaction.Commit();
                                        await logger.LogAsync(compId, "TransactionCommit", "Valrito SKU inserted successfully");

                                        // The resume point is saved only after the item commit
                                        // succeeds, so the next run starts after the last part
                                        // written. It is saved through a separate context from the
                                        // bulk connection. If no ValritoLastPartId row exists for
                                        // the company, one is added so the next run resumes too.
                                        var lastPartIdSysParam = db.a_system_parameter.FirstOrDefault(s => s.CompanyId == compId && s.Name == nameof(SystemParameter.ValritoLastPartId));
                                        if (lastPartIdSysParam == null)
                                        {
                                            db.a_system_parameter.Add(new a_system_parameter { CompanyId = compId, Name = nameof(SystemParameter.ValritoLastPartId), Type = (int)SystemParameterType.StringType, StringValue = lastPartId.ToString() });
                                            await db.SaveChangesAsync();
                                        }
                                        if (lastPartIdSysParam != null)
                                        {
                                            lastPartIdSysParam.StringValue = lastPartId.ToString();
                                            db.Entry(lastPartIdSysParam).State = System.Data.Entity.EntityState.Modified;
                                            await db.SaveChangesAsync();
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failure while merging or saving the resume point rolls
                                        // back and is rethrown. The outer catch then returns a
                                        // failed response with the exception message.
                                        transaction.Rollback();
                                        logger.ExceptionLog(compId, "TransactionRollback", ex);
                                        throw;
                                    }
                                }
                            }
                        }
                    }

                    // Determine if there are more items to fetch
                    continueFetching = jsonResponseContent.Count >= batchSize;
                }
                while (continueFetching);

                response.Success = true;

                return response;
            }
            catch (Exception ex)
            {
                // Any exception, including a rethrown merge failure, becomes Success = false with
                // the exception text instead of propagating to the caller.
                response.Success = false;
                response.Message = ex.Message;

                Log.Error(ex, "[Outgoing] Get Parts From Monitor ERP hit exception error.");
                return response;
            }
        }

        /// <summary>
        /// Returns the cached Monitor session id for the company, or a new one from login. It logs
        /// in again when the parameter row is missing, when its DateTimeValue is more than 30
        /// minutes old, or when its StringValue is blank. It returns null only when that login
        /// fails.
        /// </summary>
        private async Task<string> GetMonitorSessionIdAsync(int compId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var monitorSessionIdSysParam = db.a_system_parameter.FirstOrDefault(s => s.CompanyId == compId && s.Name == nameof(SystemParameter.ValritoMonitorSessionId));
                if (monitorSessionIdSysParam == null)
                {
                    var sessionId = await GetMonitorSessionIdFromLoginApiAsync();
                    if (sessionId == null)
                    {
                        return null;
                    }

                    await StoreMonitorSessionId(compId, sessionId);
                    return sessionId;
                }

                // A row with no DateTimeValue skips the age check, so a non-blank id stored that
                // way is reused with no time limit.
                if (monitorSessionIdSysParam.DateTimeValue != null)
                {
                    // Age is measured against UtcNow, matching the UtcNow stamp written by
                    // StoreMonitorSessionId. An id stored 31 minutes ago is replaced, and one
                    // stored 29 minutes ago is reused.
                    if ((DateTime.UtcNow - monitorSessionIdSysParam.DateTimeValue.Value).TotalMinutes > 30)
                    {
                        var sessionId = await GetMonitorSessionIdFromLoginApiAsync();
                        if (sessionId == null)
                        {
                            return null;
                        }

                        await StoreMonitorSessionId(compId, sessionId);
                        return sessionId;
                    }
                }

                if (string.IsNullOrWhiteSpace(monitorSessionIdSysParam.StringValue))
                {
                    var sessionId = await GetMonitorSessionIdFromLoginApiAsync();
                    if (sessionId == null)
                    {
                        return null;
                    }

                    await StoreMonitorSessionId(compId, sessionId);
                    return sessionId;
                }

                // Reached only when the row exists, is not expired and holds a non-blank id.
                return monitorSessionIdSysParam.StringValue;
            }
        }

        /// <summary>
        /// Posts the configured company credentials to the auth endpoint and reads the session id
        /// from the X-Monitor-SessionId response header, not from the body. A non-success status, a
        /// missing header or any exception gives null.
        /// </summary>
        private async Task<string> GetMonitorSessionIdFromLoginApiAsync()
        {
            try
            {
                var client = _httpClientFactory.CreateClient("MonitorErpApi");
                var url = new UriBuilder()
                {
                    Scheme = MonitorErpApi.Scheme,
                    Host = MonitorErpApi.Host,
                    Port = int.Parse(MonitorErpApi.Port),
                    Path = $"{MonitorErpApi.LanguageCode}/{MonitorErpApi.CompanyNumber}/{MonitorErpApi.AuthEndpoint}"
                };

                // IsNewSessionId is sent as true on every login, since the method is called only
                // when no usable cached id exists.
                var data = new
                {
                    CompanyUserName = MonitorErpApi.Username,
                    CompanyPassword = MonitorErpApi.Password,
                    IsNewSessionId = true
                };

                var content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json");

                var response = await client.PostAsync(url.Uri, content);
                if (!response.IsSuccessStatusCode)
                {
                    return null;
                }

                return response.Headers.TryGetValues("X-Monitor-SessionId", out IEnumerable<string> values) ? values.FirstOrDefault() : null;
            }
            catch (Exception ex)
            {
                // The failure is written to the console, not to Serilog like the other methods,
                // and the caller sees only the null result.
                Console.WriteLine($"{MethodBase.GetCurrentMethod().Name}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Upserts the company's ValritoMonitorSessionId row with the new id and a UtcNow stamp.
        /// The stamp is what GetMonitorSessionIdAsync later compares against its 30-minute limit.
        /// </summary>
        private async Task StoreMonitorSessionId(int compId, string sessionId)
        {
            using (var db = new CyrivelDataEntities())
            {
                var monitorSessionIdSysParam = await db.a_system_parameter.FirstOrDefaultAsync(s => s.CompanyId == compId && s.Name == nameof(SystemParameter.ValritoMonitorSessionId));
                if (monitorSessionIdSysParam == null)
                {
                    var newSysParam = new a_system_parameter
                    {
                        CompanyId = compId,
                        Name = nameof(SystemParameter.ValritoMonitorSessionId),
                        Type = (int)SystemParameterType.StringType,
                        StringValue = sessionId,
                        DateTimeValue = DateTime.UtcNow
                    };

                    db.a_system_parameter.Add(newSysParam);
                }
                else
                {
                    monitorSessionIdSysParam.StringValue = sessionId;
                    monitorSessionIdSysParam.DateTimeValue = DateTime.UtcNow;
                    db.Entry(monitorSessionIdSysParam).State = System.Data.Entity.EntityState.Modified;
                }

                // The add and the update both save in one call through this short-lived context,
                // which is disposed when the using block ends.
                await db.SaveChangesAsync();
            }
        }
    }
}
