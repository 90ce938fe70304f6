/*
 * Holds a Success flag, a Message text and a list of a_discrepancy_ext records. DiscrepancyExts is
 * created empty at construction rather than left null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDiscrepancyExt
    {
        public JsonIncomingDiscrepancyExt()
        {
            DiscrepancyExts = new List<a_discrepancy_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_discrepancy_ext> DiscrepancyExts { get; set; }
    }
}
