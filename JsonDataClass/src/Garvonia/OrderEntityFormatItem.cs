namespace JsonDataClass.Garvonia
{
    /// <summary>
    /// A separate type from OrderEntityFormat despite the same shape; only name binds.
    /// </summary>
    public class OrderEntityFormatItem
    {
        public string name { get; set; }
    }
}
