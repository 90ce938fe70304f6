/*
 * Holds a Success flag, a Message text and a list of a_item_master_history records. The
 * constructor starts ItemMasterHistories as an empty list, so a new instance does not hold null
 * there.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemMasterHistory
    {
        public JsonIncomingItemMasterHistory()
        {
            ItemMasterHistories = new List<a_item_master_history>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_master_history> ItemMasterHistories { get; set; }
    }
}
