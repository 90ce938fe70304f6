/*
 * Identifies an owner by a 64-bit Id, which reads zero when unset.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListOwner
    {
        public long Id { get; set; }
    }
}
