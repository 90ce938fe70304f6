/*
 * Item group code and description pair.
 */
namespace JsonDataClass.Standard
{
    public class ItemGroupFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
