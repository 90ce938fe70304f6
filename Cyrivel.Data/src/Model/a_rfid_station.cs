/*
 * Groups RFID readers at a site and an optional warehouse, zone or bin. It holds the operation
 * name, antenna count and power, read interval and buffer time, and collects its readers and named
 * settings. The constructor starts both collections empty.
 */
namespace Cyrivel.Data.Model
{
    using System;
    using System.Collections.Generic;
    
    public class a_rfid_station
    {
        public a_rfid_station()
        {
            this.a_rfid_reader = new HashSet<a_rfid_reader>();
            this.a_rfid_settings = new HashSet<a_rfid_settings>();
        }
    
        public int RfidStationId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Operation { get; set; }
        /// <summary>
        /// BufferTime is a double here, unlike the int BufferTime on a_rfid_reader, so a fractional
        /// value such as 1.5 can be kept at station level.
        /// </summary>
        public double BufferTime { get; set; }
        public string Site { get; set; }
        public int Antenna { get; set; }
        public int AntennaPower { get; set; }
        public int ReadInterval { get; set; }
        public string Remarks { get; set; }
        /// <summary>
        /// IsOnline is stored at station level apart from each reader's IsOnline; this class does
        /// not derive one from the other.
        /// </summary>
        public bool IsOnline { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    
        public virtual a_bin a_bin { get; set; }
        public virtual ICollection<a_rfid_reader> a_rfid_reader { get; set; }
        public virtual ICollection<a_rfid_settings> a_rfid_settings { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}
