/*
 * Wraps Success, Message and a list of a_item_size records. The constructor starts ItemSizes empty
 * so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemSize
    {
        public JsonIncomingItemSize()
        {
            ItemSizes = new List<a_item_size>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_size> ItemSizes { get; set; }
    }
}
