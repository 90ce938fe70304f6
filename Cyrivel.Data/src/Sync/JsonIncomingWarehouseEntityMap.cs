/*
 * Pairs a Success flag and a Message with a list of a_warehouse_entity_map rows; the constructor
 * creates that list empty, so a fresh instance is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWarehouseEntityMap
    {
        public JsonIncomingWarehouseEntityMap()
        {
            WarehouseEntityMaps = new List<a_warehouse_entity_map>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_warehouse_entity_map> WarehouseEntityMaps { get; set; }
    }
}
