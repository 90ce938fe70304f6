/*
 * Carries a success flag, a message and eight pending counts (five receiving categories and three
 * outbound categories) as settable properties for JSON mapping.
 */
using System.Text.Json.Serialization;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonOrderDetailPendingCountResponse
    {
        /// <summary>
        /// No attribute renames any property, so each JSON key follows its property name under the
        /// serializer's naming policy.
        /// </summary>
        public bool Success { get; set; }
        public string Message { get; set; }
        public int PendingFactoryReceivingCount { get; set; }
        public int PendingReturnReceivingCount { get; set; }
        public int PendingOutletDoReceivingCount { get; set; }
        public int PendingOutletPoReceivingCount { get; set; }
        public int PendingOutletGiReceivingCount { get; set; }
        public int PendingTransferOutboundCount { get; set; }
        public int PendingEcommOutboundCount { get; set; }
        public int PendingRpoOutboundCount { get; set; }
    }
}
