namespace JsonDataClass.Standard
{
    /// <summary>
    /// One type record with an int id, code, description, an int approval level, and the flags
    /// IsActive and IsAdjustIn.
    /// </summary>
    public class JsonType
    {
        public int ApprovalLevel { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public bool IsActive { get; set; }
        public bool IsAdjustIn { get; set; }
        public int TypeId { get; set; }
    }
}
