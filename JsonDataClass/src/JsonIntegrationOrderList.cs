/*
 * Wrapper holding a list of integration orders under Orders.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonIntegrationOrderList
    {
        public List<JsonIntegrationOrder> Orders { get; set; }
    }
}
