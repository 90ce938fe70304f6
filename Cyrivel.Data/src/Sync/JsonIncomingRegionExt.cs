/*
 * Holds a Success flag, a Message and a list of a_region_ext rows; the constructor sets the list
 * empty so a fresh instance is non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingRegionExt
    {
        public JsonIncomingRegionExt()
        {
            RegionExts = new List<a_region_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_region_ext> RegionExts { get; set; }
    }
}
