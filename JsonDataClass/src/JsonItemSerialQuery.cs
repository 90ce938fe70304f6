/*
 * Bundles a serial request: a warehouse and optional destination, a bin code and location type,
 * the EPC strings or serial entries to handle, and a set of independent booleans that select the
 * operation. Each boolean is its own field, so a caller may set several at once, and nothing here
 * limits that. How combined flags are read is left to the receiver.
 */
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemSerialQuery
    {
        public string BinCode { get; set; }
        public JsonItemSerialQueryDestinationLocation DestinationLocation { get; set; }
        public List<string> EpcList { get; set; }
        public bool IsDePalletize { get; set; }
        public bool IsDisposal { get; set; }
        public bool IsIssued { get; set; }
        public bool IsLoanTransit { get; set; }
        public bool IsMarkSold { get; set; }
        public bool IsPalletize { get; set; }
        public bool IsPicked { get; set; }
        public bool IsPicking { get; set; }
        public bool IsPutaway { get; set; }
        public bool IsReceived { get; set; }
        public bool IsReturn { get; set; }
        public bool IsTransfer { get; set; }
        public bool IsTransferTransit { get; set; }
        public string LocationType { get; set; }
        public List<JsonItemSerial> SerialList { get; set; }
        public JsonItemSerialQueryWarehouse Warehouse { get; set; }
    }
}
