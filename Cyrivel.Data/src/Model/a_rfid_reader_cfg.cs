/*
 * Sets up one antenna of a reader, identified by AntNo, with an optional bin and its RSSI, mode,
 * power, seen count and tag hold time. It also keeps its own online, offline-date and notification
 * state, apart from the reader's.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_rfid_reader_cfg
    {
        public int RfidReaderCfgId { get; set; }
        public int RfidReaderId { get; set; }
        public Nullable<int> BinId { get; set; }
        public int AntNo { get; set; }
        public string AntName { get; set; }
        /// <summary>
        /// RSSI is a double while the other tuning values are ints; Mode is an int whose allowed
        /// values are not listed in this class.
        /// </summary>
        public double RSSI { get; set; }
        public int Mode { get; set; }
        public int SeenCount { get; set; }
        public int Power { get; set; }
        public int TagHoldSecond { get; set; }
        public bool IsOnline { get; set; }
        public Nullable<System.DateTime> OfflineDate { get; set; }
        public bool IsNotified { get; set; }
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
    }
}
