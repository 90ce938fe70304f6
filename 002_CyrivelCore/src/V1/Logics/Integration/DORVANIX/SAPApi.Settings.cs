using System.Net.Http;

namespace Cyrivel.Core.V1.Logics.Integration.DORVANIX
{
    /// <summary>
    /// The client and endpoint settings of SAPApi, as SAPApi.cs declares them. SAPApi.cs itself stays
    /// out of the build (it is written against another version of the model), so the members the
    /// start-up and the other pieces need are declared here.
    /// </summary>
    public partial class SAPApi
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// Endpoint paths are static, so they are shared by every instance and must be set before
        /// any lookup runs. They are combined with the HttpClient base address.
        /// </summary>
        public static string GetItemMasterEndpoint { get; set; }
        public static string GetMCEndpoint { get; set; }
        public static string GetAHEndpoint { get; set; }

        public SAPApi(
            HttpClient httpClient
        )
        {
            _httpClient = httpClient;
        }
    }
}
