/*
 * Holds a Success flag, a Message and a list of a_unit_price rows, which the constructor creates
 * empty so a fresh instance is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUnitPrice
    {
        public JsonIncomingUnitPrice()
        {
            UnitPrices = new List<a_unit_price>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_unit_price> UnitPrices { get; set; }
    }
}
