/*
 * Bundles what a receiving gantry scan view shows: documents to receive, per-document totals,
 * per-serial lines with a Scanned flag, and serials outside the order. The constructor creates all
 * four lists empty. The four counters are plain fields that nothing here derives from the lists,
 * so the code that fills the lists must set them too.
 */
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class ReceivingGantryScanModel
    {
        public ReceivingGantryScanModel()
        {
            ToReceiveList = new List<ToReceiveList>();
            OrderSummary = new List<OrderSummary>();
            OrderDetailed = new List<OrderDetailed>();
            OrderInvalid = new List<OrderInvalid>();
        }
        public List<ToReceiveList> ToReceiveList { get; set; }
        public List<OrderSummary> OrderSummary { get; set; }
        public List<OrderDetailed> OrderDetailed { get; set; }
        public List<OrderInvalid> OrderInvalid { get; set; }
        public string Type{ get; set; }
        /// <summary>
        /// The counters are int while OrderSummary and OrderDetailed quantities are decimal;
        /// summing those into these fields needs an explicit cast, which truncates toward zero, for
        /// example 12.7m becomes 12.
        /// </summary>
        public int OrderQty { get; set; }
        public int DetectedQty { get; set; }
        public int InvalidQty { get; set; }
        public int ScannedQty { get; set; }
    }
    public class ToReceiveList
    {
        public long ReceivingId { get; set; }
        public string ReceivingRefNo { get; set; }
        public string DocType { get; set; }
        public string Remark { get; set; }
        public string CreatedDate { get; set; }
        public decimal TotalQty { get; set; }
        public decimal TotalGenerateQty { get; set; }
        public decimal TotalReceivedQty { get; set; }
    }
    public class OrderSummary
    {
        public long DocId { get; set; }
        public string DocRefNo { get; set; }
        public decimal OrderQty { get; set; }
        public decimal ScannedQty { get; set; }
    }
    public class OrderDetailed
    {
        public string Type { get; set; }
        public long DocId { get; set; }
        public string DocRefNo { get; set; }
        public long DocSerialId { get; set; }
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public decimal Qty { get; set; }
        /// <summary>
        /// Scanned defaults to false, so every detailed line starts as not scanned until the caller
        /// marks it.
        /// </summary>
        public bool Scanned { get; set; }
    }
    public class OrderInvalid
    {
        public long ItemSerialId { get; set; }
        public string Serial { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Qty is int here, unlike the decimal Qty of OrderDetailed, so a quantity copied between
        /// the two needs a conversion.
        /// </summary>
        public int Qty { get; set; }
    }
}
