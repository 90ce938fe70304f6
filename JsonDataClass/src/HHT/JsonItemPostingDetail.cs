/*
 * Carries one scanned order line for posting: which order detail, item and unit of measure, how
 * many were scanned, and the serial strings captured.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.HHT
{
    public class JsonItemPostingDetail
    {
        public JsonItemPostingDetail()
        {
            OrderSerialList = new List<string>();
        }

        public UInt64 OrderDetailId { get; set; }
        public UInt64 ItemMasterId { get; set; }
        public UInt64 ItemUomId { get; set; }
        public UInt32 ScannedQty { get; set; }

        #region Serial
        public List<string> OrderSerialList { get; set; }
        #endregion
    }
}
