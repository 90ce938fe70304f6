/*
 * Declares a type with no data; neither of its constructors stores anything.
 */
namespace JsonDataClass
{
    public class JsonSoHeader
    {
        public JsonSoHeader()
        {
        }

        public JsonSoHeader(JsonSoHeader source)
        {
        }
    }
}
