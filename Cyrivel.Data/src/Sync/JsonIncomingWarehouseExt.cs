/*
 * Carries a Success flag, a Message and a list of a_warehouse_ext rows; the constructor starts the
 * list empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWarehouseExt
    {
        public JsonIncomingWarehouseExt()
        {
            WarehouseExts = new List<a_warehouse_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_warehouse_ext> WarehouseExts { get; set; }
    }
}
