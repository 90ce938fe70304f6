namespace JsonDataClass.PRILENOR
{
    public class JsonPostDisposalOrderBody
    {
        public string RefNo { get; set; }
    }
}
