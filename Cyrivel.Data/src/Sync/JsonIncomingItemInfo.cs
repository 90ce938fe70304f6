/*
 * Holds a success flag, a message and a list of item info records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemInfo
    {
        public JsonIncomingItemInfo()
        {
            // The list starts empty, so a new instance can be looped over safely.
            ItemInfos = new List<a_item_info>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_info> ItemInfos { get; set; }
    }
}
