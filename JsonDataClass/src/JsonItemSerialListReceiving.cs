/*
 * Records who received the items, the receiving bin id and the receiving number.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListReceiving
    {
        public string CyrivelReceivingNumber { get; set; }
        public string ReceivedBy { get; set; }
        public int ReceivingBinId { get; set; }
    }
}
