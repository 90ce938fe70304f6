namespace Cyrivel.Core.Models.Pelvilix
{
    /// <summary>
    /// Asks the ERP for the delivery number of an order (LstDOHead / LstGetDEL): the order's
    /// reference as MGRORN, and as the from/to range F_RORN..T_RORN. ANTZDOId is the local
    /// delivery order that receives the number.
    /// </summary>
    public class GetM3DOModel
    {
        /// <summary>
        /// Company number sent with every request, fixed at "100" unless set otherwise.
        /// </summary>
        public string CONO = "100";
        public string MGRORN { get; set; }
        public string F_RORN { get; set; }
        public string T_RORN { get; set; }
        public long ANTZDOId { get; set; }
        public string TOKEN_STATUS { get; set; }
        public string TRAN_STATUS { get; set; }
        public string RETRIEVAL_STATUS { get; set; }
    }
}
