namespace JsonDataClass.Pelvilix
{
    public class GetM3DOModel
    {
        public long ANTZDOId { get; set; }
        public string F_RORN { get; set; }
        public string MGRORN { get; set; }
        public string RETRIEVAL_STATUS { get; set; }
        public string T_RORN { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string TRAN_STATUS { get; set; }
    }
}
