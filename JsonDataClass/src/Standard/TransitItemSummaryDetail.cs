/*
 * Describes a decimal quantity of an item and batch, linked to an original warehouse and a
 * destination warehouse.
 */
namespace JsonDataClass.Standard
{
    public class TransitItemSummaryDetail
    {
        public string BatchNo { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string DestinationWarehouse { get; set; }
        public int ItemMasterId { get; set; }
        public string OriginalWarehouse { get; set; }
        public decimal Qty { get; set; }
    }
}
