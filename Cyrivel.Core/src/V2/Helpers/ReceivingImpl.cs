/*
 * Each instance posts one company's receiving documents for one module over its own HttpClient.
 * The instance must be disposed to release that client. ProcessReceiving reads the service address
 * from the settings on every call. It raises an error when that address is missing or the service
 * answers with a failure status.
 */
using Cyrivel.Data.Model;
using Newtonsoft.Json;
using System;
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Cyrivel.Core.V2.Helpers
{
    /// <summary>
    /// Passes receiving documents of a company on to the inter-company service (its address is
    /// the InterCompanyUrl setting): one POST of the document as JSON to {url}/{module}/{CompanyCode}.
    /// A refused or failed call is logged and raised to the caller.
    /// </summary>
    public class ReceivingImpl : IDisposable
    {
        private readonly a_company _company;
        private readonly string _module;
        /// <summary>
        /// This client is shared by all calls of the instance and gives up after one minute.
        /// </summary>
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };

        public ReceivingImpl(a_company company, string module)
        {
            _company = company;
            _module = module;
        }

        public async Task ProcessReceiving(object document)
        {
            var logger = new LogHelper { Controller = "ReceivingImpl", Action = "ProcessReceiving", CompId = _company.CompanyId };
            string baseUrl = ConfigurationManager.AppSettings[Constants.InterCompanyUrl];
            if (string.IsNullOrWhiteSpace(baseUrl))
            {
                logger.Log("InterCompany", "No InterCompanyUrl setting: receiving not passed on");
                throw new InvalidOperationException("The InterCompanyUrl setting is missing");
            }

            // A trailing slash on the base is dropped. When the company has no Code, its CompanyId
            // is used. For module "grn" and code "A B", the URL is the base, then /grn/A%20B.
            string url = baseUrl.TrimEnd('/') + "/" + _module + "/" + Uri.EscapeDataString(_company.Code ?? _company.CompanyId.ToString());
            string body = JsonConvert.SerializeObject(document);
            using (var content = new StringContent(body, Encoding.UTF8, "application/json"))
            using (var response = await _client.PostAsync(url, content).ConfigureAwait(false))
            {
                // A success status ends the call without reading the reply.
                if (!response.IsSuccessStatusCode)
                {
                    string answer = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    logger.Log("InterCompany", $"Receiving refused by {url}: {(int)response.StatusCode} {answer}");
                    throw new HttpRequestException($"Inter-company receiving refused: {(int)response.StatusCode}");
                }
            }
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
