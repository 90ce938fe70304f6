/*
 * Pairs Success and Message with a list of a_country records. Countries starts as an empty list
 * when an instance is created.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingCountry
    {
        public JsonIncomingCountry()
        {
            Countries = new List<a_country>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_country> Countries { get; set; }
    }
}
