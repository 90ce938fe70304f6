/*
 * One queued print job that may reference an item serial, a warehouse, a zone, a bin and a target
 * printer, and records when it was created and whether and when it printed.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_printing_queue
    {
        public long QueueId { get; set; }
        /// <summary>
        /// Every target id is nullable, so a row can point at any combination of them, including
        /// none.
        /// </summary>
        public Nullable<long> ItemSerialId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public int CreatedBy { get; set; }
        public Nullable<int> PrinterId { get; set; }
        public bool IsPrinted { get; set; }
        public Nullable<System.DateTime> PrintedDate { get; set; }
    
        public virtual a_bin a_bin { get; set; }
        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_printer a_printer { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}
