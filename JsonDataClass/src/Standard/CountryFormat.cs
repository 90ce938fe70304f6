/*
 * Country code and description pair.
 */
namespace JsonDataClass.Standard
{
    public class CountryFormat
    {
        public string Code { get; set; }
        public string Description { get; set; }
    }
}
