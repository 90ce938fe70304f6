/*
 * Display form of a disposal order: OrderId, RefNo, entity and warehouse codes, remark, detail
 * lines and audit fields.
 */
using System;
using System.Collections.Generic;

namespace JsonDataClass.Standard
{
    public class DisposalViewFormat
    {
        public string CancelledBy { get; set; }
        public DateTime? CancelledDate { get; set; }
        public string CreatedBy { get; set; }
        /// <summary>
        /// Unlike the string dates in the other view formats, these are DateTime: CreatedDate is
        /// always present, while the cancelled and updated dates are nullable.
        /// </summary>
        public DateTime CreatedDate { get; set; }
        public List<DisposalDetailViewFormat> Details { get; set; }
        public string EntityCode { get; set; }
        public bool IsCancelled { get; set; }
        public long OrderId { get; set; }
        public string RefNo { get; set; }
        public string Remark { get; set; }
        public string UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public string WarehouseCode { get; set; }
    }
}
