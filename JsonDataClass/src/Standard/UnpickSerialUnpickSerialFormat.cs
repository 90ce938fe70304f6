/*
 * Wraps one serial string as an entry of the unpick list.
 */
namespace JsonDataClass.Standard
{
    public class UnpickSerialUnpickSerialFormat
    {
        public string Serial { get; set; }
    }
}
