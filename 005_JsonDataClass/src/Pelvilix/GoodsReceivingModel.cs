using System.Collections.Generic;

namespace JsonDataClass.Pelvilix
{
    public class GoodsReceivingModel
    {
        public string BRE2 { get; set; }
        public string CONO { get; set; }
        public string E065 { get; set; }
        public string E0PA { get; set; }
        public List<GoodsReceivingDetails> GoodsReceivingDetails { get; set; }
        public string PRFL { get; set; }
        public string SUDO { get; set; }
        public string SUNO { get; set; }
        public string SUTY { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string WHLO { get; set; }
        public string WHSL { get; set; }
    }
}
