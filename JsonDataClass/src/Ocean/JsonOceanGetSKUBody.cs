/*
 * Carries a Stocks list of Sku records, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanGetSKUBody
    {
        public List<Sku> Stocks { get; set; }
    }
}
