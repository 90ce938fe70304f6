/*
 * Pairs a Success flag and Message text with a list of a_item_sub_group records in ItemSubGrps.
 * The constructor creates that list empty, not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemSubGroup
    {
        public JsonIncomingItemSubGroup()
        {
            ItemSubGrps = new List<a_item_sub_group>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_sub_group> ItemSubGrps { get; set; }
    }
}
