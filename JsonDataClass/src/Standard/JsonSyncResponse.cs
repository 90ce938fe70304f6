using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns JsonSyncItemMaster rows as ItemLists with Success and Message; the list may be null.
    /// </summary>
    public class JsonSyncResponse
    {
        public List<JsonSyncItemMaster> ItemLists { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
