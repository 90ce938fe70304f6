/*
 * Two response shapes for dashboard pending counts, an order-level summary and a finer per-detail
 * split, each carrying the same success flag, HTTP status and message.
 */
using System.Net;

namespace JsonDataClass.HHT
{
    /// <summary>
    /// JSON data class for order pending count dashboard
    /// </summary>
    public class JsonOrderPendingCountResponse
    {
        /// <summary>
        /// Success and StatusCode are set independently and nothing here keeps them in agreement,
        /// so a reader should check both.
        /// </summary>
        public bool Success { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Message { get; set; }
        public int PendingReceivingCount { get; set; }
        public int PendingPutawayCount { get; set; }
        public int PendingPickingCount { get; set; }
        public int PendingIssuanceCount { get; set; }
        public int PendingPairingCount { get; set; }
    }

    /// <summary>
    /// JSON data class for order detials pending count dashboard
    /// </summary>
    public class JsonOrderDetailPendingCountResponse
    {
        public bool Success { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Each count is a plain int that stays 0 when not set, so a real 0 cannot be told apart
        /// from an absent value.
        /// </summary>
        public int PendingGenerateReceivingCount { get; set; }
        public int PendingPairingReceivingCount { get; set; }
        public int PendingTransferReceivingCount { get; set; }
        public int PendingOrderPutawayCount { get; set; }
        public int PendingNormalPickingCount { get; set; }
        public int PendingTransferPickingCount { get; set; }
        public int PendingNormalIssuanceCount { get; set; }
        public int PendingTransferIssuanceCount { get; set; }
    }
}
