/*
 * Holds a Success flag, a Message and a list of a_receiving_detail rows, which starts as an empty
 * list so readers need no null check.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingReceivingDetail
    {
        public JsonIncomingReceivingDetail()
        {
            ReceivingDetails = new List<a_receiving_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_receiving_detail> ReceivingDetails { get; set; }
    }
}
