/*
 * Wraps a list of IssuanceOrderFormat entries, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class JsonIssuance
    {
        public List<IssuanceOrderFormat> IssuanceOrders { get; set; }
    }
}
