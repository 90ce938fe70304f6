/*
 * Gives one stock receive line: the string ids AcStockID, AcStockUOMID, AcStockReceiveDID and
 * AcStockReceiveMID, an item number, a decimal quantity and a remark.
 */
namespace JsonDataClass.Obj
{
    public class AcStockReceiveDSimple
    {
        public string AcStockID { get; set; }
        public string AcStockReceiveDID { get; set; }
        public string AcStockReceiveMID { get; set; }
        public string AcStockUOMID { get; set; }
        public int ItemNo { get; set; }
        public decimal ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
    }
}
