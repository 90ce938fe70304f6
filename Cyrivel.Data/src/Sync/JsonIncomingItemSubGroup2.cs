/*
 * Holds a Success flag, a Message string and a list of a_item_sub_group2 records, also named
 * ItemSubGrps. The constructor starts it empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemSubGroup2
    {
        public JsonIncomingItemSubGroup2()
        {
            ItemSubGrps = new List<a_item_sub_group2>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_sub_group2> ItemSubGrps { get; set; }
    }
}
