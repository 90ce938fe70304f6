/*
 * Envelope for incoming a_bin rows. Success and Message report the outcome, and Bins starts as an
 * empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingBin
    {
        public JsonIncomingBin()
        {
            Bins = new List<a_bin>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_bin> Bins { get; set; }
    }
}
