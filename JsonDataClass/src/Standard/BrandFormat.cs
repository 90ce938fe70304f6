/*
 * Brand code and description pair.
 */
namespace JsonDataClass.Standard
{
    public class BrandFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
