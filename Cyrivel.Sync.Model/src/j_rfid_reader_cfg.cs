using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Settings for each antenna of a reader. One row per antenna number.
    /// </summary>
    public class j_rfid_reader_cfg
    {

        public int RfidReaderCfgId { get; set; }
        public int RfidReaderId { get; set; }
        public int? BinId { get; set; }                    //Bin id to change - capture at point of time
        public int AntNo { get; set; }                     //1, 2, 3, 4 (based on max ant)
        public string AntName { get; set; }
        /// <summary>
        /// RSSI is a double while Power is an int. The read filter and output power can be set per
        /// antenna.
        /// </summary>
        public double RSSI { get; set; }
        public int Power { get; set; }
        public bool IsActive { get; set; }                 //1 => active
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }            //Deactivated By
        public DateTime? DeactivatedDate { get; set; }     //Deactivated Date
        public j_rfid_reader_cfg()
        {
        }
    }
}
