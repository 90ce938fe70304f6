using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemMastersResponse
    {
        public List<JsonDataClass.HHT.JsonItemMaster> Items { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
