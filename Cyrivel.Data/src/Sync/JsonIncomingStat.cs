/*
 * Wraps a list of a_stat rows with a Success flag and a Message; the constructor creates the list
 * empty so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingStat
    {
        public JsonIncomingStat()
        {
            Stats = new List<a_stat>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_stat> Stats { get; set; }
    }
}
