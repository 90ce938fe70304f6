/*
 * Pairs a Success flag and a Message with a list of a_zone_ext rows; the constructor creates that
 * list empty so it is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingZoneExt
    {
        public JsonIncomingZoneExt()
        {
            ZoneExts = new List<a_zone_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_zone_ext> ZoneExts { get; set; }
    }
}
