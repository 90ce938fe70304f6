/*
 * Has the same columns and links as a_rfid_raw but under its own key, RfidRawArchiveId. There is
 * no column for RfidRawId, so an event copied here keeps its reader, Epc, location, flags and
 * audit data but not its key in the raw table. A field added to a_rfid_raw has to be added here
 * too if copies are to carry it.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_rfid_raw_archive
    {
        public long RfidRawArchiveId { get; set; }
        public int RfidReaderId { get; set; }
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
