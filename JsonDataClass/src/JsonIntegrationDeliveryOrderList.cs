/*
 * Wrapper holding a list of integration delivery orders under Orders.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIntegrationDeliveryOrderList
    {
        public List<JsonIntegrationDeliveryOrder> Orders { get; set; }
    }
}
