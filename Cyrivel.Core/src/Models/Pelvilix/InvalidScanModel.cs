using System;
using System.Collections.Generic;

namespace Cyrivel.Core.Models.Pelvilix
{
    /// <summary>
    /// The wrong items scanned against one receiving (OrderId is its ReceivingId), one line per
    /// SKU, as EmailHelper.SendInvalidScanEmail mails them.
    /// </summary>
    public class InvalidScanModel
    {
        public long OrderId { get; set; }
        public List<InvalidItem> Listing { get; set; }
    }

    public class InvalidItem
    {
        public string SKU { get; set; }
        public string Description { get; set; }
        public int Qty { get; set; }
        public DateTime ScannedDate { get; set; }
    }
}
