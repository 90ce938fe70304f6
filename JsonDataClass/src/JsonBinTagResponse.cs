/*
 * Bin tag reply: the bin code, whether it holds a pallet, a message and a success flag.
 */
namespace JsonDataClass
{
    public class JsonBinTagResponse
    {
        public string BinCode { get; set; }
        public bool HasPallet { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
