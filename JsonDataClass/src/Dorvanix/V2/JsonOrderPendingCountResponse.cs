/*
 * Carries a success flag, a message and separate pending inbound and outbound counts as settable
 * properties.
 */
using System.Text.Json.Serialization;

namespace JsonDataClass.Dorvanix.V2
{
    public class JsonOrderPendingCountResponse
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        /// <summary>
        /// Counts absent from the JSON keep their default of 0.
        /// </summary>
        public int PendingInboundCount { get; set; }
        public int PendingOutboundCount { get; set; }
    }
}
