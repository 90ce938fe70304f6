/*
 * Pairs a success flag and a message with a list of a_item_info2 records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemInfo2
    {
        public JsonIncomingItemInfo2()
        {
            // The property keeps the name ItemInfos but holds a_item_info2 items; it starts as an
            // empty list.
            ItemInfos = new List<a_item_info2>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_info2> ItemInfos { get; set; }
    }
}
