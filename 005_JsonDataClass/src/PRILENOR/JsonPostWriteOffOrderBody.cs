namespace JsonDataClass.PRILENOR
{
    public class JsonPostWriteOffOrderBody
    {
        public string RefNo { get; set; }
    }
}
