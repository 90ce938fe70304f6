/*
 * Logs one anti-theft RFID read with the EPC, the reader, whether an alarm fired, a remark and the
 * time it was created. The warehouse, item serial and reader links are all nullable, so a read can
 * be logged when any of them is unknown.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_anti_theft_log
    {
        public long AntiTheftLogId { get; set; }
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<long> ItemSerialId { get; set; }
        public string Epc { get; set; }
        public Nullable<int> RfidReaderId { get; set; }
        public string ReaderIdentifier { get; set; }
        public bool IsAlarmTriggered { get; set; }
        public string Remark { get; set; }
        public System.DateTime CreatedDate { get; set; }

        public virtual a_item_serial a_item_serial { get; set; }
        public virtual a_rfid_reader a_rfid_reader { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
