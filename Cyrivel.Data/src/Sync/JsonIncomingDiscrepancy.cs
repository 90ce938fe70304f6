/*
 * Holds Success, Message and a list of a_discrepancy records. The constructor gives Discrepancies
 * an empty list rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDiscrepancy
    {
        public JsonIncomingDiscrepancy()
        {
            Discrepancies = new List<a_discrepancy>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_discrepancy> Discrepancies { get; set; }
    }
}
