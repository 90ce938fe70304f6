/*
 * Recipient on an order: address, contact, an int country code and a phone number as a string.
 */
namespace JsonDataClass.DSR
{
    public class DSROrderUserInfoJson
    {
        public string address { get; set; }
        public string contact { get; set; }
        public int countryCode { get; set; }
        public string phone { get; set; }
    }
}
