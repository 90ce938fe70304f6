/*
 * Holds Success, Message and a list of a_misc records. The constructor gives Miscs an empty list,
 * not null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingMisc
    {
        public JsonIncomingMisc()
        {
            Miscs = new List<a_misc>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_misc> Miscs { get; set; }
    }
}
