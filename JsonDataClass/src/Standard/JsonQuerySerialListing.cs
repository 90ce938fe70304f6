/*
 * Holds one identifier string, the element type of the JsonQuerySerial request list.
 */
namespace JsonDataClass.Standard
{
    public class JsonQuerySerialListing
    {
        public string identifier { get; set; }
    }
}
