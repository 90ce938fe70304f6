namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_item_serial_vw
    {
        /// <summary>
        /// Row of the a_item_serial_vw view: a serial with its item code.
        /// </summary>
        public long ItemSerialId { get; set; }
        public Nullable<int> ItemMasterId { get; set; }
        public string ItemCode { get; set; }
        public string Serial { get; set; }
        public int BinId { get; set; }
        public decimal Qty { get; set; }
        public bool IsActive { get; set; }
    }
}
