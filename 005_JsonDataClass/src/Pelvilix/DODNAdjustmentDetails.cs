namespace JsonDataClass.Pelvilix
{
    public class DODNAdjustmentDetails
    {
        public string ALQT { get; set; }
        public string DLQT { get; set; }
        public string ITNO { get; set; }
        public string MSGN_SENT { get; set; }
        public string MSGN_STATUS { get; set; }
        public string TRAN_STATUS { get; set; }
        public string TRTP { get; set; }
    }
}
