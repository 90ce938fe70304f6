/*
 * Pairs a Success flag and Message text with a list of a_misc_detail records. MiscDetails starts
 * as an empty list at construction rather than null.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingMiscDetail
    {
        public JsonIncomingMiscDetail()
        {
            MiscDetails = new List<a_misc_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_misc_detail> MiscDetails { get; set; }
    }
}
