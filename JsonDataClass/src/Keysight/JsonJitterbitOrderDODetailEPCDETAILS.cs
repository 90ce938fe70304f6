/*
 * Gives one EPC line: the EPC code, item number, PO number, PO line, ship and release numbers,
 * vendor name and quantity. All fields except the decimal QUANTITY are strings, so leading zeros
 * survive.
 */
namespace JsonDataClass.Keysight
{
    public class JsonJitterbitOrderDODetailEPCDETAILS
    {
        public string EPC_CODE { get; set; }
        public string ITEM_NUMBER { get; set; }
        public string PO_LINE_NUM { get; set; }
        public string PO_NUMBER { get; set; }
        public string PO_SHIP_NUM { get; set; }
        public decimal QUANTITY { get; set; }
        public string RELEASE_NUM { get; set; }
        public string VENDOR_NAME { get; set; }
    }
}
