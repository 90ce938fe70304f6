/*
 * Line of SupplierGoodsReceiveNoteSimple: unit price, discount, gross and total are int, so only
 * whole amounts fit, while ItemQuantity is a double, not the decimal used on the return-note line.
 */
namespace JsonDataClass.Ocean
{
    public class AcSupGoodsReceiveNoteDSimple
    {
        public string AcStockID { get; set; }
        public string AcStockUOMID { get; set; }
        public string AcSupGoodsReceiveNoteMID { get; set; }
        public int ItemDiscountAmount { get; set; }
        public int ItemGrossTotal { get; set; }
        public int ItemNo { get; set; }
        public double ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
        public int ItemTotalPrice { get; set; }
        public int ItemUnitPrice { get; set; }
    }
}
