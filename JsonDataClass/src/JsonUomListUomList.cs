/*
 * Gives an item code's UOM together with its description.
 */
namespace JsonDataClass
{
    public class JsonUomListUomList
    {
        public string Description { get; set; }
        public string ItemCode { get; set; }
        public string UOM { get; set; }
    }
}
