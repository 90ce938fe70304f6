using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    /// <summary>
    /// Pairs a Success flag and Message with a TransferDeliveryOrderViewFormat list that starts
    /// empty rather than null.
    /// </summary>
    public class JsonTransferDeliveryOrderListing
    {
        public string Message { get; set; }
        public bool Success { get; set; }
        public List<TransferDeliveryOrderViewFormat> TransferDeliveryOrderListing { get; set; } = new List<TransferDeliveryOrderViewFormat>();
    }
}
