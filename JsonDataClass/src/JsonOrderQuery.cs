/*
 * Bundles an order request: a warehouse, bin, vendor and serial number, grouping fields, and a run
 * of independent booleans that select the step. Orders can be given through OrderList, OrderNo and
 * Orders, and detail lines through DetailList and Details. These are separate fields, and nothing
 * here keeps the list and string forms in step or stops several flags from being set together.
 * Keeping them consistent falls to whoever builds and reads the query.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonOrderQuery
    {
        public string BinCode { get; set; }
        public List<JsonItemOrderDetails> DetailList { get; set; }
        public string Details { get; set; }
        public string DocType { get; set; }
        public string Group { get; set; }
        public GroupType GroupType { get; set; }
        public bool IsDeliver { get; set; }
        public bool IsIssuance { get; set; }
        public bool IsIssued { get; set; }
        public bool IsLoanTransit { get; set; }
        public bool IsMergeSplit { get; set; }
        public bool IsNewAttempt { get; set; }
        public bool IsPacked { get; set; }
        public bool IsPallet { get; set; }
        public bool IsPicked { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsReceived { get; set; }
        public bool IsReceiving { get; set; }
        public bool IsSplit { get; set; }
        public bool IsTransfer { get; set; }
        public bool IsUnpair { get; set; }
        public bool IsUnpick { get; set; }
        public List<string> OrderList { get; set; }
        public string OrderNo { get; set; }
        public string Orders { get; set; }
        public string SerialNo { get; set; }
        public string Vendor { get; set; }
        public JsonOrderQueryWarehouse Warehouse { get; set; }
    }
}
