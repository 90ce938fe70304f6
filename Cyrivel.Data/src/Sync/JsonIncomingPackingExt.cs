/*
 * Holds a Success flag, a Message string and a list of a_packing_ext records. PackingExts is
 * created empty at construction, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPackingExt
    {
        public JsonIncomingPackingExt()
        {
            PackingExts = new List<a_packing_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_packing_ext> PackingExts { get; set; }
    }
}
