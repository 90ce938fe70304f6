/*
 * Line of StockAdjustmentSimple; ItemQuantity is decimal here, whereas the RFID adjustment line
 * holds a double.
 */
namespace JsonDataClass.Ocean
{
    public class AcStockAdjustmentDSimple
    {
        public string AcStockAdjustmentDID { get; set; }
        public string AcStockAdjustmentMID { get; set; }
        public string AcStockID { get; set; }
        public string AcStockUOMID { get; set; }
        public int ItemNo { get; set; }
        public decimal ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
    }
}
