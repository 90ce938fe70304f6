namespace JsonDataClass.PRILENOR
{
    public class JsonPostReturnOrderBody
    {
        public string RefNo { get; set; }
    }
}
