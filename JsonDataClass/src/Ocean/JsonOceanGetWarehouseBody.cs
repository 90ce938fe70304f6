/*
 * Carries a Locations list of Warehouse records, null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanGetWarehouseBody
    {
        public List<Warehouse> Locations { get; set; }
    }
}
