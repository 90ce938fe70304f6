/*
 * Pairs a Success flag and a Message with a list of a_qc_serial_result rows; the constructor sets
 * that list empty rather than leaving it null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingQcSerialResult
    {
        public JsonIncomingQcSerialResult()
        {
            QcSerialResults = new List<a_qc_serial_result>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_qc_serial_result> QcSerialResults { get; set; }
    }
}
