/*
 * Holds the StockAdjustmentTypes list of AdjustmentType entries; null until assigned.
 */
using System.Collections.Generic;

namespace JsonDataClass.Ocean
{
    public class JsonOceanGetAdjustmentTypeBody
    {
        public List<AdjustmentType> StockAdjustmentTypes { get; set; }
    }
}
