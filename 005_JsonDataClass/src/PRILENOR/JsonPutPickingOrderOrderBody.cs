namespace JsonDataClass.PRILENOR
{
    public class JsonPutPickingOrderOrderBody
    {
        public string RefNo { get; set; }
    }
}
