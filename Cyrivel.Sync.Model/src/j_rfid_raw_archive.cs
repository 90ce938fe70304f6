using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Same shape as j_rfid_raw. Reads keep their fields when moved here and get their own key.
    /// </summary>
    public class j_rfid_raw_archive
    {

        public j_rfid_raw_archive()
        {
        }


        public long RfidRawArchiveId { get; set; }
        public int RfidReaderId { get; set; }              //RFID device Code
        public string Epc { get; set; }
        public string EventType { get; set; }              //SCAN, ARRIVE, DEPART => Y, -, -
        public int? WarehouseId { get; set; }              //Warehouse capture at point of time
        public int? ZoneId { get; set; }                   //Zone capture at point of time
        public int? BinId { get; set; }                    //Bin capture at point of time

        /// <summary>
        /// Processed state is carried over unchanged from the raw read.
        /// </summary>
        public bool IsProcessed { get; set; }              //1 indicate True or Yes ~ process successfully

        public bool IsActive { get; set; }                 //1 => active
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }            //Deactivated By
        public DateTime? DeactivatedDate { get; set; }     //Deactivated Date

    }
}
