/*
 * Captures one raw tag event from an RFID reader: the Epc string, the event type, and an optional
 * warehouse, zone and bin. A new instance starts with IsProcessed and IsActive both false, since
 * bool fields default to false, and CreatedDate at DateTime.MinValue until set.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_rfid_raw
    {
        public long RfidRawId { get; set; }
        public int RfidReaderId { get; set; }
        /// <summary>
        /// Epc and EventType are free strings; nothing here limits their length or content.
        /// </summary>
        public string Epc { get; set; }
        public string EventType { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        public bool IsProcessed { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_bin a_bin { get; set; }
        public virtual a_rfid_reader a_rfid_reader { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}
