/*
 * One serial with its item master and unit codes and ids, a description, a detail id, and
 * DetailQty, GeneratedQty and Qty as decimals.
 */
namespace JsonDataClass.Dorvanix.V2
{
    public class JsonSerial
    {
        public string Description { get; set; }
        public long DetailId { get; set; }
        public decimal DetailQty { get; set; }
        public decimal GeneratedQty { get; set; }
        public string ItemMasterCode { get; set; }
        /// <summary>
        /// Both ids are nullable, so a serial without a linked item or unit keeps null rather than
        /// 0.
        /// </summary>
        public int? ItemMasterId { get; set; }
        public string ItemUomCode { get; set; }
        public int? ItemUomId { get; set; }
        public decimal Qty { get; set; }
        public string SerialNo { get; set; }
    }
}
