/*
 * Envelope for incoming a_bin_ext rows. Success and Message report the outcome, and BinExts starts
 * as an empty list.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingBinExt
    {
        public JsonIncomingBinExt()
        {
            BinExts = new List<a_bin_ext>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_bin_ext> BinExts { get; set; }
    }
}
