namespace JsonDataClass.Pelvilix
{
    public class DODNAdjustmentConfirmationModel
    {
        public string CONO { get; set; }
        public string MSGN { get; set; }
        public string PRFL { get; set; }
    }
}
