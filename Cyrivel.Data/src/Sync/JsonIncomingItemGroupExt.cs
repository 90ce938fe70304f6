/*
 * Holds a Success flag, a Message string and a list of a_item_group_ext records. ItemGroupExts is
 * created empty at construction, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemGroupExt
    {
        public JsonIncomingItemGroupExt()
        {
            ItemGroupExts = new List<a_item_group_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_group_ext> ItemGroupExts { get; set; }
    }
}
