using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// One raw RFID read event. IsProcessed is false until the read has been handled.
    /// </summary>
    public class j_rfid_raw
    {

        public j_rfid_raw()
        {
        }


        public long RfidRawId { get; set; }
        public int RfidReaderId { get; set; }              //RFID device Code
        public string Epc { get; set; }
        public string EventType { get; set; }              //SCAN, ARRIVE, DEPART => Y, -, -
        /// <summary>
        /// The location is copied at read time, so a later move of the reader does not change past
        /// reads.
        /// </summary>
        public int? WarehouseId { get; set; }              //Warehouse capture at point of time
        public int? ZoneId { get; set; }                   //Zone capture at point of time
        public int? BinId { get; set; }                    //Bin capture at point of time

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
