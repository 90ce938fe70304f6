/*
 * Customer code and description, linked to a CustomerGroup code.
 */
namespace JsonDataClass.Standard
{
    public class CustomerFormat
    {
        public string Code { get; set; }
        public string CustomerGroup { get; set; }
        public string Description { get; set; }
    }
}
