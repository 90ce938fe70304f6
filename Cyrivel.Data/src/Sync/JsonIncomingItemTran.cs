/*
 * Carries Success, Message and a list of a_item_tran records. The constructor gives ItemTrans an
 * empty list so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingItemTran
    {
        public JsonIncomingItemTran()
        {
            ItemTrans = new List<a_item_tran>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_item_tran> ItemTrans { get; set; }
    }
}
