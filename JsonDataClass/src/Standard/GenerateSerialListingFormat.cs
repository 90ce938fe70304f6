/*
 * Wraps one Serial string for the GenerateSerialFormat list.
 */
namespace JsonDataClass.Standard
{
    public class GenerateSerialListingFormat
    {
        public string Serial { get; set; }
    }
}
