/*
 * One adjustment type: id, description and a PlusMinus string whose values are not checked here.
 */
namespace JsonDataClass.Ocean
{
    public class AdjustmentType
    {
        public string AcStockAdjustmentTypeDesc { get; set; }
        public string AcStockAdjustmentTypeID { get; set; }
        public string PlusMinus { get; set; }
    }
}
