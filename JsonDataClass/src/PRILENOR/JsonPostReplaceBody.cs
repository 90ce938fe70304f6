/*
 * A single EPC and serial pair, not wrapped in an order list.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonPostReplaceBody
    {
        public string EPC { get; set; }
        public string Serial { get; set; }
    }
}
