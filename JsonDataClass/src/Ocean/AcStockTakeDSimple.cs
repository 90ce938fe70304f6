/*
 * Line of StockTakeSimple whose ItemQuantityNew is an int, so counted quantities must be whole
 * numbers, e.g. 3 but not 2.5.
 */
namespace JsonDataClass.Ocean
{
    public class AcStockTakeDSimple
    {
        public string AcStockID { get; set; }
        public string AcStockTakeDID { get; set; }
        public string AcStockTakeMID { get; set; }
        public string AcStockUOMID { get; set; }
        public int ItemNo { get; set; }
        public int ItemQuantityNew { get; set; }
        public string ItemRemark1 { get; set; }
    }
}
