namespace JsonDataClass.PRILENOR
{
    public class JsonPutReceivingOrderOrderBody
    {
        public string RefNo { get; set; }
    }
}
