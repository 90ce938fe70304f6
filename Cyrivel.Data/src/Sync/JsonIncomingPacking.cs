/*
 * Carries a Success flag, a Message text and a list of a_packing records. The constructor starts
 * Packings empty rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingPacking
    {
        public JsonIncomingPacking()
        {
            Packings = new List<a_packing>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_packing> Packings { get; set; }
    }
}
