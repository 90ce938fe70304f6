/*
 * One item list entry: code, description, group, unit, and a reorder quantity that may be null.
 */
namespace JsonDataClass
{
    public class JsonItemListItemList
    {
        public string Description { get; set; }
        public string ItemCode { get; set; }
        public string ItemGroup { get; set; }
        public decimal? ReOrderQty { get; set; }
        public string UOM { get; set; }
    }
}
