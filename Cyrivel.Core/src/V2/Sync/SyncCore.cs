using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Cyrivel.Core.V2.Helpers;
using Cyrivel.Core.V2.Models;
using Newtonsoft.Json;

namespace Cyrivel.Sync.V2.Logics
{
    /// <summary>
    /// Passes stock changes on to the sync engine (its address is the SyncCoreUrl setting), one
    /// POST of JSON per call to {url}/{area}/{action}. A refused or failed call is logged and
    /// raised to the caller.
    /// </summary>
    public static class SyncCore
    {
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };

        private static async Task PostAsync(int compId, string area, string action, object body)
        {
            var logger = new LogHelper { Controller = "SyncCore", Action = action, CompId = compId };
            string baseUrl = ConfigurationManager.AppSettings[Constants.SyncCoreUrl];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                logger.Log("SyncCore", "No SyncCoreUrl setting: " + area + "/" + action + " not passed on");
                throw new InvalidOperationException("The SyncCoreUrl setting is missing");
            }

            string url = baseUrl.TrimEnd('/') + "/" + area + "/" + action;
            using (var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json"))
            using (var response = await Client.PostAsync(url, content).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    logger.Log("SyncCore", $"{area}/{action} refused by {url}: {(int)response.StatusCode} {answer}");
                    throw new HttpRequestException($"Sync {area}/{action} refused: {(int)response.StatusCode}");
                }
            }
        }

        public static class Inventory
        {
            /// <summary>Sends the serials of an item in the given locations (Inventory/ItemSerialList).</summary>
            public static Task ItemSerialList(WMSItemSerialListInfo info)
            {
                return PostAsync(info.CompanyId, "Inventory", "ItemSerialList", info);
            }
        }
    }
}
