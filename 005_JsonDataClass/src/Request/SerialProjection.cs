namespace JsonDataClass.Request
{
    public class SerialProjection
    {
        public bool IsPallet { get; set; }
    }
}
