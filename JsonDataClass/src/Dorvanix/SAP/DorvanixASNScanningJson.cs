/*
 * Header for a receipt scan, holding the ASN number, receipt date, numeric warehouse id and its
 * carton lines.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixASNScanningJson
    {
        public string AsnNumber { get; set; }
        /// <summary>
        /// Starts as an empty list, so a payload without Details gives zero lines rather than null.
        /// </summary>
        public List<DorvanixASNScanningDetailJson> Details { get; set; } = new List<DorvanixASNScanningDetailJson>();
        public DateTime ReceiptDate { get; set; }
        public int WarehouseId { get; set; }
    }
}
