/*
 * Detail line held in StockTransitSimple.DocumentDetails; ItemQuantity is decimal, so a fractional
 * quantity such as 2.5 is kept exactly.
 */
namespace JsonDataClass.Obj
{
    public class AcStockTransitDSimple
    {
        public string AcStockID { get; set; }
        public string AcStockTransitDID { get; set; }
        public string AcStockTransitMID { get; set; }
        public string AcStockUOMID { get; set; }
        public int ItemNo { get; set; }
        public decimal ItemQuantity { get; set; }
        public string ItemRemark1 { get; set; }
    }
}
