/*
 * Carries a Success flag, a Message string and a list of a_item_master_alt records. The
 * constructor starts ItemMasterAlts as an empty list, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemMasterAlt
    {
        public JsonIncomingItemMasterAlt()
        {
            ItemMasterAlts = new List<a_item_master_alt>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_master_alt> ItemMasterAlts { get; set; }
    }
}
