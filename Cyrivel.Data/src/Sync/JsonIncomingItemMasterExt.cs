/*
 * Wraps a Success flag, a Message string and a list of a_item_master_ext records. The constructor
 * creates ItemMasterExts empty, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemMasterExt
    {
        public JsonIncomingItemMasterExt()
        {
            ItemMasterExts = new List<a_item_master_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_master_ext> ItemMasterExts { get; set; }
    }
}
