/*
 * Wraps a Success flag, a Message string and a list of a_discrepancy_detail records. The
 * constructor starts DiscrepancyDetails as an empty list, so it is not null initially.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Sync
{
    public class JsonIncomingDiscrepancyDetail
    {
        public JsonIncomingDiscrepancyDetail()
        {
            DiscrepancyDetails = new List<a_discrepancy_detail>();
        }
        public Boolean Success { get; set; }
        public string Message { get; set; }
        public List<a_discrepancy_detail> DiscrepancyDetails { get; set; }
    }
}
