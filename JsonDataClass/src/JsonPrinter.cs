/*
 * Describes one printer by numeric id, code and description.
 */
namespace JsonDataClass
{
    public class JsonPrinter
    {
        public string Code { get; set; }
        public string Description { get; set; }
        public int PrinterId { get; set; }
    }
}
