/*
 * Nullable start and end quantities for one item, plus an integer Value.
 */
namespace JsonDataClass.Standard
{
    public class AverageInventoryDetail
    {
        public long? EndQty { get; set; }
        public int ItemMasterId { get; set; }
        public long? StartQty { get; set; }
        public int Value { get; set; }
    }
}
