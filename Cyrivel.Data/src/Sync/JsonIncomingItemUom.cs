/*
 * Holds a Success flag, a Message text and a list of a_item_uom records in Uoms. The list starts
 * empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemUom
    {
        public JsonIncomingItemUom()
        {
            Uoms = new List<a_item_uom>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_uom> Uoms { get; set; }
    }
}
