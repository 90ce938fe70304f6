/*
 * Wraps a list of a_unit_cost rows with a Success flag and a Message; the list starts empty so it
 * is not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingUnitCost
    {
        public JsonIncomingUnitCost()
        {
            UnitCosts = new List<a_unit_cost>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_unit_cost> UnitCosts { get; set; }
    }
}
