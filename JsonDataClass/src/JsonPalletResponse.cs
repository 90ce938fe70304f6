/*
 * Returns Success, a Message, and a pallet's serial with its attached items.
 */
namespace JsonDataClass
{
    public class JsonPalletResponse
    {
        public string Message { get; set; }
        public JsonPalletItems PalletItems { get; set; }
        public bool Success { get; set; }
    }
}
