/*
 * One dispose reason, identified only by its code.
 */
namespace JsonDataClass.HHT
{
    public class JsonDisposeReason
    {
        public string DisposeReasonCode { get; set; }
    }
}
