/*
 * Holds a Success flag, a Message and a list of a_qc_reason rows, which the constructor creates
 * empty so it starts non-null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingQcReason
    {
        public JsonIncomingQcReason()
        {
            QcReasons = new List<a_qc_reason>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_qc_reason> QcReasons { get; set; }
    }
}
