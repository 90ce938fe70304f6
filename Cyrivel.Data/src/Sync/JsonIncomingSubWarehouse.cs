/*
 * Wraps a list of a_sub_warehouse rows with a Success flag and a Message; the constructor starts
 * the list empty so it is never null at first.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingSubWarehouse
    {
        public JsonIncomingSubWarehouse()
        {
            SubWarehouses = new List<a_sub_warehouse>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_sub_warehouse> SubWarehouses { get; set; }
    }
}
