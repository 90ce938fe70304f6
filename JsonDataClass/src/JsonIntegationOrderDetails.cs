/*
 * One integration order line: line number, item and unit codes, an EPC code, ordered quantity,
 * remarks and a cancel flag.
 */
namespace JsonDataClass
{
    public class JsonIntegationOrderDetails
    {
        public string EpcCode { get; set; }
        public bool IsCancelled { get; set; }
        public string ItemMasterCode { get; set; }
        public string ItemUomCode { get; set; }
        public int LineNo { get; set; }
        public decimal OrderQty { get; set; }
        public string Remarks { get; set; }
    }
}
