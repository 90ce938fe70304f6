using Cyrivel.Core.V2.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Calls the picking functions of the Pelvilix service: create a sub-warehouse transfer
    /// picking order, remove a picking order, update a picking order. Each function takes the
    /// request as JSON and replies with text of the form "flag|message". The base address and
    /// the three endpoints are read at start-up from Pelvilix:FunctionSettings.
    /// </summary>
    public static class PelvilixFunctionHelper
    {
        public static string BaseUri;
        public static string CreateSubWarehouseTransferPickingEndpoint;
        public static string RemovePickingOrderEndpoint;
        public static string UpdatePickingOrderEndpoint;

        public static PelvilixFunctionResponse CreatePelvilixSubWarehouseTransferPicking(PelvilixPickingOrderRequest request)
        {
            return Call(CreateSubWarehouseTransferPickingEndpoint, request);
        }

        public static PelvilixFunctionResponse RemovePelvilixPickingOrder(string doNo)
        {
            return Call(RemovePickingOrderEndpoint, new PelvilixPickingOrderRequest { DoNo = doNo });
        }

        public static PelvilixFunctionResponse UpdatePelvilixPickingOrder(PelvilixPickingOrderRequest request)
        {
            return Call(UpdatePickingOrderEndpoint, request);
        }

        /// <summary>
        /// Posts the request and keeps the reply text as Result (a JSON string reply is
        /// unquoted). Success is false when the service refuses the call; a call that cannot be
        /// made throws.
        /// </summary>
        private static PelvilixFunctionResponse Call(string endpoint, PelvilixPickingOrderRequest request)
        {
            var resp = new PelvilixFunctionResponse();

            using (var client = new HttpClient())
            {
                client.BaseAddress = new Uri(BaseUri);

                var content = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
                var response = client.PostAsync(endpoint, content).GetAwaiter().GetResult();
                string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();

                if (body.StartsWith("\""))
                {
                    body = JsonConvert.DeserializeObject<string>(body);
                }

                resp.Success = response.IsSuccessStatusCode;
                resp.Result = body ?? "";
                resp.Message = resp.Success ? null : "Pelvilix function " + endpoint + " failed (" + (int)response.StatusCode + "): " + body;
            }

            return resp;
        }
    }
}
