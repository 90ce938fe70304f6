/*
 * Pairs a Success flag and Message text with a list of a_item_master_bin records. ItemMasterBins
 * begins as an empty list at construction rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemMasterBin
    {
        public JsonIncomingItemMasterBin()
        {
            ItemMasterBins = new List<a_item_master_bin>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_master_bin> ItemMasterBins { get; set; }
    }
}
