/*
 * Describes one I/O line on a reader by IoNo and IoName, with its type, action, active-high
 * polarity, an enable flag, a motion-sensor flag and an AntNo.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public class a_rfid_reader_gpio
    {
        public int IoId { get; set; }
        public int RfidReaderId { get; set; }
        public int IoNo { get; set; }
        public string IoName { get; set; }
        public bool IsMotionSensor { get; set; }
        public int AntNo { get; set; }
        public string Type { get; set; }
        public bool ActiveHigh { get; set; }
        public string Action { get; set; }
        public bool Enable { get; set; }
    
        public virtual a_rfid_reader a_rfid_reader { get; set; }
    }
}
