/*
 * Holds a Success flag, a Message and a list of a_warehouse rows, which the constructor sets empty
 * so it is not null at first.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingWarehouse
    {
        public JsonIncomingWarehouse()
        {
            Warehouses = new List<a_warehouse>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_warehouse> Warehouses { get; set; }
    }
}
