/*
 * Stores one named setting for an RFID station, with nullable string, decimal, date-time and
 * boolean columns so a setting can hold whichever kind of value it needs.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_rfid_settings
    {
        public int ConfigId { get; set; }
        public int RfidStationId { get; set; }
        public string ConfigName { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_rfid_station a_rfid_station { get; set; }
    }
}
