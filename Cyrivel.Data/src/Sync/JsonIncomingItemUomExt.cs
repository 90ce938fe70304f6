/*
 * Wraps a Success flag, a Message string and a list of a_item_uom_ext records in UomExts. The
 * constructor creates that list empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemUomExt
    {
        public JsonIncomingItemUomExt()
        {
            UomExts = new List<a_item_uom_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_uom_ext> UomExts { get; set; }
    }
}
