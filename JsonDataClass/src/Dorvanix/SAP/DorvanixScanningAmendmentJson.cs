/*
 * Amendment header with order number, document type, warehouse id, ScannedDate and ScanTs, plus
 * its lines.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Dorvanix.SAP
{
    public class DorvanixScanningAmendmentJson
    {
        /// <summary>
        /// Starts empty, so lines can be added right after construction without a null check.
        /// </summary>
        public List<DorvanixScanningAmendmentDetailJson> Details { get; set; } = new List<DorvanixScanningAmendmentDetailJson>();
        public string DocType { get; set; }
        public string OrderNumber { get; set; }
        public DateTime ScannedDate { get; set; }
        public DateTime ScanTs { get; set; }
        public int WarehouseId { get; set; }
    }
}
