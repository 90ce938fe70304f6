/*
 * Queued API call described as strings, with a name, path and method, the payload in Data, and the
 * user id.
 */
namespace JsonDataClass.HHT
{
    public class JsonQueueApiPosting
    {
        public string Data { get; set; }
        public string PostingMethod { get; set; }
        public string PostingName { get; set; }
        public string PostingPath { get; set; }
        public int UserId { get; set; }
    }
}
