/*
 * Holds a Success flag, a Message and a list of a_warehouse_price_type_map rows, which the
 * constructor creates empty so callers can add rows without a null check.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWarehousePriceTypeMap
    {
        public JsonIncomingWarehousePriceTypeMap()
        {
            WarehousePriceTypeMaps = new List<a_warehouse_price_type_map>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_warehouse_price_type_map> WarehousePriceTypeMaps { get; set; }
    }
}
