/*
 * Line of SupplierGoodsReturnNoteSimple with the same fields as the goods-receive line, but
 * ItemQuantity is decimal, so 1.1 is held exactly rather than as a binary double.
 */
namespace JsonDataClass.Ocean
{
    public class AcSupGoodsReturnNoteDSimple
    {
        public string AcStockID { get; set; }
        public string AcStockUOMID { get; set; }
        public string AcSupGoodsReturnNoteMID { get; set; }
        public int ItemDiscountAmount { get; set; }
        public int ItemGrossTotal { get; set; }
        public int ItemNo { get; set; }
        public decimal ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
        public int ItemTotalPrice { get; set; }
        public int ItemUnitPrice { get; set; }
    }
}
