/*
 * Returns Success with optional start and last ids, which stay null when absent.
 */
namespace JsonDataClass.Mongo
{
    public class JsonBatchRangeResponse
    {
        public int? LastId { get; set; }
        public int? StartId { get; set; }
        public bool Success { get; set; }
    }
}
