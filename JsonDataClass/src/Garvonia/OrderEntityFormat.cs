namespace JsonDataClass.Garvonia
{
    /// <summary>
    /// Only name is kept; other fields of the entities object are dropped on read.
    /// </summary>
    public class OrderEntityFormat
    {
        public string name { get; set; }
    }
}
