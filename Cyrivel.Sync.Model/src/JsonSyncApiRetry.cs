using System.Collections.Generic;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Wraps the api retry rows sent to an edge site, and the list starts empty rather than null.
    /// </summary>
    public class JsonSyncApiRetry
    {
        public JsonSyncApiRetry()
        {
            ApiRetries = new List<j_api_retry>();
        }

        public bool Success { get; set; }
        public string Message { get; set; }
        public List<j_api_retry> ApiRetries { get; set; }
    }
}
