/*
 * A reason code with its readable description.
 */
namespace JsonDataClass.HHT
{
    public class JsonReason
    {
        public string ReasonCode { get; set; }
        public string Description { get; set; }
    }
}
