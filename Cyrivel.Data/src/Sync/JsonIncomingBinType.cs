/*
 * Carries a Success flag, a Message text and a_bin_type records. The constructor creates an empty
 * list so BinTypes is never null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingBinType
    {
        public JsonIncomingBinType()
        {
            BinTypes = new List<a_bin_type>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_bin_type> BinTypes { get; set; }
    }
}
