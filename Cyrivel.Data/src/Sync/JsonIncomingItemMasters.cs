/*
 * Carries Success, Message and a list of a_item_master records. The constructor gives ItemMasters
 * an empty list, so it is not null when first created.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemMasters
    {
        public JsonIncomingItemMasters()
        {
            ItemMasters = new List<a_item_master>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_master> ItemMasters { get; set; }
    }
}
