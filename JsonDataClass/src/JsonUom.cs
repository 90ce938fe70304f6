/*
 * Pairs an ItemCode with a Description string.
 */
namespace JsonDataClass
{
    public class JsonUom
    {
        public string Description { get; set; }
        public string ItemCode { get; set; }
    }
}
