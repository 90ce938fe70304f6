/*
 * Groups a success flag and a message with a list of item transaction detail records.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemTranDetail
    {
        public JsonIncomingItemTranDetail()
        {
            // A new instance holds an empty list, so callers can append to it without a null
            // check.
            ItemTranDetails = new List<a_item_tran_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_tran_detail> ItemTranDetails { get; set; }
    }
}
