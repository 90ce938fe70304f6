/*
 * Groups a Success flag, a Message and a list of a_receiving_detail_ext rows; the constructor
 * creates the list empty, so a new instance never has null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingReceivingDetailExt
    {
        public JsonIncomingReceivingDetailExt()
        {
            ReceivingDetailExts = new List<a_receiving_detail_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_receiving_detail_ext> ReceivingDetailExts { get; set; }
    }
}
