/*
 * Wraps a Success flag, a Message string and a list of a_bloom_status records. The list starts
 * empty, not null, on construction.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingBloomStatus
    {
        public JsonIncomingBloomStatus()
        {
            BloomStatuses = new List<a_bloom_status>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_bloom_status> BloomStatuses { get; set; }
    }
}
