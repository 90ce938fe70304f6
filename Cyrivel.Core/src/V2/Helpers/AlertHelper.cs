using JsonDataClass;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Raises an alert for a failed outside-service call by posting its API log entry to the
    /// alert service. The base address and endpoint are read at start-up from
    /// AlertService:URISettings (BaseUri, NotifyV1Endpoint).
    /// </summary>
    public static class AlertHelper
    {
        public static string BaseUri;
        public static string NotifyV1Endpoint;

        /// <summary>
        /// Posts the entry as JSON. A refused or failed post is written to the error log and
        /// not thrown, so the caller can still log the entry itself.
        /// </summary>
        public static async Task NotifyV1(JsonAPILogRequest request)
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.BaseAddress = new Uri(BaseUri);

                    var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                    var response = await client.PostAsync(NotifyV1Endpoint, content);
                    if (!response.IsSuccessStatusCode)
                    {
                        Log.Error("Alert for {APICode} refused ({StatusCode}): {Body}", request.APICode, (int)response.StatusCode, await response.Content.ReadAsStringAsync());
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Alert for {APICode} could not be sent", request.APICode);
            }
        }
    }
}
