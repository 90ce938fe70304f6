/*
 * Holds a Success flag, a Message text and a_currency records. The constructor gives Currencies an
 * empty list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCurrency
    {
        public JsonIncomingCurrency()
        {
            Currencies = new List<a_currency>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_currency> Currencies { get; set; }
    }
}
