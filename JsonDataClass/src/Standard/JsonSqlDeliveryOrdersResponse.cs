using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Returns JsonSqlDeliveryOrder entries with Success and Message; Orders has no initializer, so
    /// it may be null.
    /// </summary>
    public class JsonSqlDeliveryOrdersResponse
    {
        public string Message { get; set; }
        public List<JsonSqlDeliveryOrder> Orders { get; set; }
        public bool Success { get; set; }
    }
}
