/*
 * User info for a DSR inventory query, carrying only an address string.
 */
namespace JsonDataClass.DSR
{
    public class DSRDataUserInfoJson
    {
        public string address { get; set; }
    }
}
