/*
 * Holds one goods receipt: header values shared by every line plus per-line values in
 * GoodsReceivingDetails, with string status fields kept beside the request values.
 */
using System.Collections.Generic;

namespace Cyrivel.Core.Models.Pelvilix
{
    /// <summary>
    /// One goods receipt posted to the ERP's AddPOReceipt endpoint, one call per detail line.
    /// The field names are the ERP's query parameter names.
    /// </summary>
    public class GoodsReceivingModel
    {
        /// <summary>
        /// CONO is a plain field preset to "100" on every instance; the other members are
        /// properties that start as null.
        /// </summary>
        public string CONO = "100";
        public string PRFL { get; set; }
        public string WHLO { get; set; }
        public string E0PA { get; set; }
        public string E065 { get; set; }
        public string SUDO { get; set; }
        public string WHSL { get; set; }
        public string SUNO { get; set; }
        public string BRE2 { get; set; }
        public string SUTY { get; set; }
        public string PUNO { get; set; }
        public string RIDN { get; set; }
        public string TOKEN_STATUS { get; set; }
        public List<GoodsReceivingDetails> GoodsReceivingDetails { get; set; }

        /// <summary>
        /// The list starts empty rather than null, so callers can Add lines at once.
        /// </summary>
        public GoodsReceivingModel()
        {
            GoodsReceivingDetails = new List<GoodsReceivingDetails>();
        }
    }

    public class GoodsReceivingDetails
    {
        public string RIDN { get; set; }
        public string RIDL { get; set; }
        public string ITNO { get; set; }
        /// <summary>
        /// QTY, like every member here, is a string; this class does no number or date formatting.
        /// </summary>
        public string QTY { get; set; }
        public string RVQA { get; set; }
        public string PACN { get; set; }
        public string GEDT { get; set; }
        public string OEND { get; set; }
        public string TRAN_STATUS { get; set; }
    }
}
