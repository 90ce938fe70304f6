/*
 * Holds a Success flag, a Message and a list of a_user_sku_map rows, which the constructor creates
 * empty so it begins non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUserSkuMap
    {
        public JsonIncomingUserSkuMap()
        {
            UserSkuMaps = new List<a_user_sku_map>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_user_sku_map> UserSkuMaps { get; set; }
    }
}
