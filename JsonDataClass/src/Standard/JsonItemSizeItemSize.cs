/*
 * Holds one item size as code, company and description strings.
 */
namespace JsonDataClass.Standard
{
    public class JsonItemSizeItemSize
    {
        public string Code { get; set; }
        public string Company { get; set; }
        public string Description { get; set; }
    }
}
