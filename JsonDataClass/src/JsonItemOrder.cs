/*
 * Item order header with its ids and numbers, created and delivery dates, source, destination and
 * warehouse locations, supplier, status flags, a remark and detail lines.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass
{
    public class JsonItemOrder
    {
        /// <summary>
        /// CreatedDate and DeliveryDate are non-nullable, so a value never set reads as
        /// DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public DateTime DeliveryDate { get; set; }
        public string DOrderNo { get; set; }
        public string Entity { get; set; }
        public string FromLocation { get; set; }
        /// <summary>
        /// IsClosed, IsCompleted and IsPosted are separate bools; nothing here keeps them
        /// consistent with each other.
        /// </summary>
        public bool IsClosed { get; set; }
        public bool IsCompleted { get; set; }
        public bool IsPosted { get; set; }
        public string Location { get; set; }
        public List<JsonItemOrderDetails> OrderDetails { get; set; }
        public long OrderId { get; set; }
        public string OrderNo { get; set; }
        public long ReceivingId { get; set; }
        public string Remark { get; set; }
        public string ReservationNo { get; set; }
        public string SupplierCode { get; set; }
        public string ToLocation { get; set; }
        public string WarehouseCode { get; set; }
    }
}
