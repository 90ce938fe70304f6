/*
 * Carries a Success flag and a Message beside a list of a_receiving_ext rows, which the
 * constructor starts empty so it is not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingReceivingExt
    {
        public JsonIncomingReceivingExt()
        {
            ReceivingExts = new List<a_receiving_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_receiving_ext> ReceivingExts { get; set; }
    }
}
