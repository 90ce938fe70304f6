/*
 * Customer group code and description pair.
 */
namespace JsonDataClass.Standard
{
    public class CustomerGroupFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
