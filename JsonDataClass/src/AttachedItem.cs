/*
 * One serial attached under a parent serial, with pallet serial, item master, brand, remark and
 * quantity.
 */
namespace JsonDataClass
{
    public class AttachedItem
    {
        public string PalletSerial { get; set; }
        public string Serial { get; set; }
        public long SerialId { get; set; }
        public string SerialNo { get; set; }
        public int? ItemMasterId { get; set; }
        public string ItemMasterCode { get; set; }
        public string Brand { get; set; }
        public string Remark { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// ParentSerialId is a non-nullable long, so an unset parent reads as 0.
        /// </summary>
        public long ParentSerialId { get; set; }
    }
}
