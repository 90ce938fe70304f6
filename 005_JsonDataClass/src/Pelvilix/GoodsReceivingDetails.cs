namespace JsonDataClass.Pelvilix
{
    public class GoodsReceivingDetails
    {
        public string GEDT { get; set; }
        public string ITNO { get; set; }
        public string OEND { get; set; }
        public string PACN { get; set; }
        public string QTY { get; set; }
        public string RIDL { get; set; }
        public string RIDN { get; set; }
        public string TRAN_STATUS { get; set; }
    }
}
