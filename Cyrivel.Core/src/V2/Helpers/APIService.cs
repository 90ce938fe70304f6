using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Posts JSON to the realtime service. Its base address is read at start-up from
    /// RealtimeService:URISettings:BaseUri; the endpoint passed in is relative to it.
    /// </summary>
    public class APIService
    {
        public static string BaseUri;

        private readonly LogHelper Logger;

        public APIService(LogHelper logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Posts data as JSON and reads the answer as TResponse. With enableLog the request and
        /// the answer are written to the system log. A refused call (not 2xx) throws, with the
        /// service's answer in the message.
        /// </summary>
        public async Task<TResponse> PostAsync<TRequest, TResponse>(TRequest data, string endpoint, bool enableLog = false)
        {
            string json = JsonConvert.SerializeObject(data);

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(BaseUri);

                var response = await client.PostAsync(endpoint, new StringContent(json, Encoding.UTF8, "application/json"));
                string body = await response.Content.ReadAsStringAsync();

                if (enableLog)
                {
                    Logger.Log("POST " + endpoint, "Request: " + json + " | Response (" + (int)response.StatusCode + "): " + body);
                }

                if (!response.IsSuccessStatusCode)
                {
                    throw new HttpRequestException("POST " + endpoint + " failed (" + (int)response.StatusCode + "): " + body);
                }

                return JsonConvert.DeserializeObject<TResponse>(body);
            }
        }
    }
}
