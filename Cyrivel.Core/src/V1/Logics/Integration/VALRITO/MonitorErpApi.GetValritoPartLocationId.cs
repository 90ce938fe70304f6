/*
 * Looks up, through the Monitor ERP HTTP API, the part-location id for one part in one warehouse.
 * It reads the warehouse's integration key from the database, gets a Monitor session id for the
 * company, builds a filtered query URL and returns the first match's Id. No session, an
 * unsuccessful status or any exception yields null.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Cyrivel.Core.V1.Logics.Integration.VALRITO
{
    public partial class MonitorErpApi
    {
        public async Task<long?> GetValritoPartLocationId(int compId, int userId, int warehouseId, long partId)
        {
            // The user name only tags the log entries.
            string monitorUserName = AclHelper.GetUserName(userId);

            LogHelper logHelper = new LogHelper();
            logHelper.Controller = "MonitorErpApi";
            logHelper.Username = monitorUserName;
            logHelper.Action = "GetValritoPartLocationId";

            try
            {
                CyrivelDataEntities cyrivelDataEntities = new CyrivelDataEntities();
                // If no warehouse matches, warehouse is null and building the filter below throws,
                // so the catch returns null.
                a_warehouse warehouse = await cyrivelDataEntities.a_warehouse.FirstOrDefaultAsync(s => s.WarehouseId == warehouseId);

                HttpClient client = _httpClientFactory.CreateClient("MonitorErpApi");

                UriBuilder uriBuilder = new UriBuilder()
                {
                    Scheme = Scheme,
                    Host = Host,
                    Port = int.Parse(Port),
                    Path = $"{LanguageCode}/{CompanyNumber}/{GetPartLocationsEndpoint}"
                };

                // Without a session id no request is sent.
                string monitorSessionId = await GetMonitorSessionIdAsync(compId);
                if (string.IsNullOrWhiteSpace(monitorSessionId))
                {
                    return null;
                }

                client.DefaultRequestHeaders.Add("X-Monitor-SessionId", monitorSessionId);

                // The filter matches on the warehouse's IntegrationKey, not its local WarehouseId,
                // and $select trims each record to its Id.
                Dictionary<string, string> queryParameters = new Dictionary<string, string>
                {
                    { "$filter", $"WarehouseId eq '{warehouse.IntegrationKey}' AND PartId eq '{partId}'" },
                    { "$select", $"Id" }
                };

                using (FormUrlEncodedContent content = new FormUrlEncodedContent(queryParameters))
                {
                    // FormUrlEncodedContent only percent-encodes the pairs into a query string,
                    // with spaces as '+'.
                    uriBuilder.Query = await content.ReadAsStringAsync();
                }

                HttpResponseMessage response = await client.GetAsync(uriBuilder.Uri);

                if (!response.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", monitorUserName)
                        .ForContext("RequestMessage", response.RequestMessage, true)
                        .ForContext("ResponseBody", response.Content.ReadAsStringAsync().Result)
                        .Error("[Outgoing] Get Part Locations From Monitor ERP, Status Code: {StatusCode}", response.StatusCode);
                    return null;
                }

                List<dynamic> jsonResponse = JsonConvert.DeserializeObject<List<dynamic>>(await response.Content.ReadAsStringAsync());

                // Stays 0 when Monitor returns an empty list, so 0 means no location was found
                // while null means the lookup failed.
                long partLocationId = 0;

                if (jsonResponse.Count > 0)
                {
                    // When several records match, only the first one's Id is used.
                    partLocationId = jsonResponse.FirstOrDefault().Id;
                }

                return partLocationId;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "[Outgoing] Get Part Locations From Monitor ERP hit exception error.");
                return null;
            }
        }
    }
}
