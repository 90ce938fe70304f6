using System.Collections.Generic;
using Cyrivel.Data.Model;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Web;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// Holds the rows for the invalid scan listing.
    /// </summary>
    public class InvalidScanModel
    {
        public InvalidScanModel()
        {
            this.InvalidScanList = new List<InvalidScan>();
        }

        public List<InvalidScan> InvalidScanList { get; set; }
    }

    /// <summary>
    /// One rejected scan; the raw scanned data is kept next to the serial and SKU taken from it.
    /// </summary>
    public class InvalidScan
    {
        public long InvalidScanId { get; set; }
        public string TranId { get; set; }
        public string TranType { get; set; }
        public string ScanData { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string WarehouseCode { get; set; }

        /// <summary>
        /// Receiving and picking references are separate fields, one for each source.
        /// </summary>
        public string ReceivingRefNo { get; set; }
        public string PickingRefNo { get; set; }

        public string IsNotified { get; set; }

        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }

    }
}
