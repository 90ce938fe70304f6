/*
 * Wraps a Success flag, a Message text and a list of a_item_group records. The constructor starts
 * ItemGroups as an empty list rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemGroup
    {
        public JsonIncomingItemGroup()
        {
            ItemGroups = new List<a_item_group>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_group> ItemGroups { get; set; }
    }
}
