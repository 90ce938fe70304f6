namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_bin_vw
    {
        /// <summary>
        /// Row of the a_bin_vw view: a bin with its zone and warehouse.
        /// </summary>
        public int BinId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int ZoneId { get; set; }
        public int WarehouseId { get; set; }
        public bool IsActive { get; set; }
    }
}
