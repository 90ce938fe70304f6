/*
 * Plain data record for one queued print job. It holds optional serial, location and printer ids,
 * a created stamp, and an IsPrinted flag with a nullable PrintedDate that callers must set
 * together.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_printing_queue
    {

        public long QueueId { get; set; }
        public long? ItemSerialId { get; set; }
        public int? WarehouseId { get; set; }
        public int? ZoneId { get; set; }
        public int? BinId { get; set; }
        public DateTime CreatedDate { get; set; }
        public int CreatedBy { get; set; }
        public int? PrinterId { get; set; }
        public bool IsPrinted { get; set; }
        public DateTime? PrintedDate { get; set; }
        public j_printing_queue()
        {
        }
    }
}
