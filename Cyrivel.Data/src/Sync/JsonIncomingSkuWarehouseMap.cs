/*
 * Holds a Success flag, a Message and a list of a_sku_warehouse_map rows, created empty;
 * Newtonsoft reads and writes that list under the key SkuWarehouseMaps, so renaming the property
 * leaves the JSON key unchanged.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;
using Newtonsoft.Json;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSkuWarehouseMap
    {
        public JsonIncomingSkuWarehouseMap()
        {
            SkuWarehouseMap = new List<a_sku_warehouse_map>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        // GetSkuWarehouseMap sends the rows as SkuWarehouseMaps.
        [JsonProperty("SkuWarehouseMaps")]
        public List<a_sku_warehouse_map> SkuWarehouseMap { get; set; }
    }
}
