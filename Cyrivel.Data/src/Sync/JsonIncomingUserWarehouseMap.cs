/*
 * Holds a Success flag, a Message and a UserWhMaps list of a_user_warehouse_map rows, which the
 * constructor creates empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserWarehouseMap
    {
        public JsonIncomingUserWarehouseMap()
        {
            UserWhMaps = new List<a_user_warehouse_map>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_warehouse_map> UserWhMaps { get; set; }
    }
}
