/*
 * Pairs a Success flag and Message string with a list of a_price_type records. The constructor
 * gives PriceTypes an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPriceType
    {
        public JsonIncomingPriceType()
        {
            PriceTypes = new List<a_price_type>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_price_type> PriceTypes { get; set; }
    }
}
