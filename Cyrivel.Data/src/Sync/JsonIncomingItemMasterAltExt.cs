/*
 * Holds Success, Message and a list of a_item_master_alt_ext records. The constructor gives
 * ItemMasterAltExts an empty list, so a new instance never starts with it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemMasterAltExt
    {
        public JsonIncomingItemMasterAltExt()
        {
            ItemMasterAltExts = new List<a_item_master_alt_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_master_alt_ext> ItemMasterAltExts { get; set; }
    }
}
