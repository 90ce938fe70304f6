/*
 * Holds Success, Message and a list of a_grower records. The constructor gives Growers an empty
 * list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingGrower
    {
        public JsonIncomingGrower()
        {
            Growers = new List<a_grower>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_grower> Growers { get; set; }
    }
}
