/*
 * Holds a Success flag, a Message and a list of a_zone rows, which the constructor starts empty
 * rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingZone
    {
        public JsonIncomingZone()
        {
            Zones = new List<a_zone>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_zone> Zones { get; set; }
    }
}
