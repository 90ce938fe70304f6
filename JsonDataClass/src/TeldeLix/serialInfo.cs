/*
 * Holds a sku, unit, description and decimal quantity for one entry of serialInfoList.
 */
namespace JsonDataClass.TeldeLix
{
    public class serialInfo
    {
        public string Description { get; set; }
        public decimal Qty { get; set; }
        public string Sku { get; set; }
        public string Uom { get; set; }
    }
}
