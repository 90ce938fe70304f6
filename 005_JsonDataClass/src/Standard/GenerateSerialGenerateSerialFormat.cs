namespace JsonDataClass.Standard
{
    public class GenerateSerialGenerateSerialFormat
    {
        public string Serial { get; set; }
    }
}
