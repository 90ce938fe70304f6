/*
 * Reply holding one item master record, a message and a success flag.
 */
namespace JsonDataClass
{
    public class JsonItemMasterResponse
    {
        public JsonItemMaster Item { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
