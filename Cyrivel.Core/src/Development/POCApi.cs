/*
 * Sends a LeatherWare record as a JSON POST to an external endpoint and reports the outcome as a
 * GeneralRespJson instead of throwing. Posting logs the payload through LogHelper before sending.
 * It then builds the target from the named "POCApi" client's base address and the static
 * LeatherwareEndPoint path, which must be set before any call. Non-success statuses are logged to
 * both Serilog and LogHelper and returned as a failure carrying the status and body. Exceptions
 * are caught and turned into a failure holding LogHelper's message.
 */
using Cyrivel.Core.Helpers;
using Cyrivel.Core.Services;
using JsonDataClass.Development;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.Development
{
    /// <summary>
    /// Handling Third Party API Post
    /// 
    /// Currently supported:
    /// - Leatherware
    /// </summary>
    public class POCApi
    {
        private readonly IHttpClientFactory _httpClientFactory;

        /// <summary>
        /// The factory comes from the static HttpClientFactoryProvider, so that provider has to be
        /// configured before any instance is created.
        /// </summary>
        public POCApi()
        {
            _httpClientFactory = HttpClientFactoryProvider.HttpClientFactory;
        }

        /// <summary>
        /// This is shared by every instance, and it replaces the whole path of the client's base
        /// address.
        /// </summary>
        public static string LeatherwareEndPoint { get; set; }


        public async Task<GeneralRespJson> Posting(int compId, int userId, string type, LeatherWare data)
        {
            // declare log 
            string username = AclHelper.GetUserName(userId);
            LogHelper logger = new LogHelper
            {
                Controller = "POCApi",
                Username = username,
                Action = "Posting"
            };

            try
            {
                // save log 
                logger.Log(compId, "Posting", JsonConvert.SerializeObject(data));

                // send api
                var client = _httpClientFactory.CreateClient("POCApi");

                // If the named client has no base address, the UriBuilder constructor throws and
                // the catch below returns a failure.
                var uriBuilder = new UriBuilder(client.BaseAddress);
                uriBuilder.Path = LeatherwareEndPoint;

                string json = JsonConvert.SerializeObject(data);
                var strContent = new StringContent(
                    json,
                    Encoding.UTF8,
                    "application/json");

                HttpResponseMessage response = await client.PostAsync(uriBuilder.Uri, strContent);
                if (!response.IsSuccessStatusCode)
                {
                    Log.ForContext("RequestType", "Outgoing")
                        .ForContext("RequestBy", "Cyrivel")
                        .ForContext("RequestUser", username)
                        .ForContext("RequestMessage", response.RequestMessage, true)
                        .ForContext("ResponseBody", response.Content.ReadAsStringAsync().Result)
                        .Error($"[Outgoing] POC Posting, Status Code: {response.StatusCode}");

                    string message = $"Status Code: {response.StatusCode}, Response: {response.Content.ReadAsStringAsync().Result}";
                    logger.Log(compId, "Posting", message + " " + JsonConvert.SerializeObject(data));

                    // The failure message holds both the status code and the raw response body, so
                    // callers can show the remote error.
                    return new GeneralRespJson() { success = false, message = message };
                }

                string resultString = await response.Content.ReadAsStringAsync();

                // logging
                Log.ForContext("RequestType", "Outgoing")
                    .ForContext("RequestBy", "Cyrivel")
                    .ForContext("RequestUser", username)
                    .ForContext("RequestMessage", response.RequestMessage, true)
                    .ForContext("ResponseBody", resultString, true)
                    .Information("[Outgoing] POC Posting, Status Code: {StatusCode}", response.StatusCode);

                logger.Log(compId, "Posting", $"Successful POC Posting " + JsonConvert.SerializeObject(data));

                // A successful result carries no message.
                return new GeneralRespJson { success = true };
            }
            catch (Exception ex)
            {
                // capture exception
                logger.ExceptionLog(compId, "Posting", ex);
                // Any exception, including network errors and timeouts from PostAsync, ends up
                // here as success = false instead of reaching the caller.
                string message = LogHelper.GetExceptionMessage(ex);
                return new GeneralRespJson() { success = false, message = message };
            }
        }
    }
}
