/*
 * Describes one delivered line. It holds order, picking and picking-serial ids, reference numbers,
 * customer and address, the item's sku, unit, description and quantity, who delivered it and when,
 * and the transporter.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.TeldeLix
{
    public class ApsWrapDoc
    {
        public string Address { get; set; }
        public string Customer { get; set; }
        public DateTime DeliveredDate { get; set; }
        public string DeliveryRefNo { get; set; }
        public string Description { get; set; }
        public long OrderId { get; set; }
        public long PickingId { get; set; }
        public decimal Qty { get; set; }
        public string Refno { get; set; }
        /// <summary>
        /// Holds the per-serial item entries, typed by the lowercase serialInfo class; the list
        /// starts null.
        /// </summary>
        public List<serialInfo> serialInfoList { get; set; }
        public string Sku { get; set; }
        public string TransporterName { get; set; }
        public string Uom { get; set; }
        public string DeliveredBy { get; set; }
        public long PickingSerialId { get; set; }
    }
}
