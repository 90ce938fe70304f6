/*
 * Describes one serial line with its EPC number, serial, item code and id, and unit code, plus
 * order, transaction and line numbers. Qty is decimal, so fractional amounts stay exact.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListDetail
    {
        public string EpcNo { get; set; }
        public string ItemMasterCode { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemUomCode { get; set; }
        public int LineNo { get; set; }
        public string OrderNo { get; set; }
        public decimal Qty { get; set; }
        public string SerialNo { get; set; }
        public string TransactionNo { get; set; }
    }
}
