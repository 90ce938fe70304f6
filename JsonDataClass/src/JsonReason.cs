/*
 * Describes a reason by id, code and description, with an AdjustIn flag.
 */
namespace JsonDataClass
{
    public class JsonReason
    {
        public bool AdjustIn { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public int ReasonId { get; set; }
    }
}
