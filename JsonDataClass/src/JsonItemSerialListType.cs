/*
 * Holds a type id, an adjust-in flag and an optional ApprovalLevel, which is nullable.
 */
namespace JsonDataClass
{
    public class JsonItemSerialListType
    {
        public int? ApprovalLevel { get; set; }
        public bool IsAdjustIn { get; set; }
        public int TypeId { get; set; }
    }
}
