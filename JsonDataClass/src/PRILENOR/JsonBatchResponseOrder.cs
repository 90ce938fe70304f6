/*
 * IsComplete flag reported for one OrderNo.
 */
namespace JsonDataClass.PRILENOR
{
    public class JsonBatchResponseOrder
    {
        public bool IsComplete { get; set; }
        public string OrderNo { get; set; }
    }
}
