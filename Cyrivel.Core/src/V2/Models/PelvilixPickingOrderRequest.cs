using System.Collections.Generic;

namespace Cyrivel.Core.V2.Models
{
    /// <summary>
    /// A picking order as the Pelvilix picking functions take it: created with the transfer's
    /// bins and lines, removed by DoNo alone, and updated with the source and destination
    /// locations and the acting user.
    /// </summary>
    public class PelvilixPickingOrderRequest
    {
        public string CurrentWarehouse { get; set; }
        public string DoNo { get; set; }
        public string Request { get; set; }
        public string SHIP_TO_BIN_B { get; set; }
        public string SourceBin { get; set; }
        public string TargetBin { get; set; }
        public string LocationFrom { get; set; }
        public string WhTo { get; set; }
        public string LocFrom { get; set; }
        public string LocTo { get; set; }
        public string Remark { get; set; }
        public string UserId { get; set; }
        public IEnumerable<PelvilixPickingOrderDetailRequest> Details { get; set; }
    }

    /// <summary>One article line of a Pelvilix picking order.</summary>
    public class PelvilixPickingOrderDetailRequest
    {
        public string ArticleNo { get; set; }
        public decimal Qty { get; set; }
        public string ValSeries { get; set; }
    }

    /// <summary>
    /// The answer of one Pelvilix picking function: Success is the HTTP outcome, Result the
    /// function's reply text ("flag|message").
    /// </summary>
    public class PelvilixFunctionResponse
    {
        public bool Success { get; set; }
        public string Result { get; set; }
        public string Message { get; set; }
    }
}
