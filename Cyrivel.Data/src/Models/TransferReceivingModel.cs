/*
 * Backs transfer receiving screens. The model holds delivery-order entity rows in a transfer list
 * and a pending list, their flat listing rows, and detail lists for receiving lines, serials,
 * delivery-order details and packing serials. The constructor creates all eight lists, so views
 * can enumerate them without null checks. CompId and EnableInterWarehouseReceiving stay at 0 and
 * false until they are set.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;

namespace Cyrivel.Data.Models
{
    public class TransferReceivingModel
    {
        public TransferReceivingModel()
        {
            ReceivingTransferList = new List<a_delivery_order>();
            ReceivingPendingList = new List<a_delivery_order>();
            Items = new List<TransferReceivingDetails>();
            Serial_Detail = new List<Serial_Details>();
            DO_Detail = new List<DO_Details>();
            Packing_Serial_Detail = new List<Packing_Serial_Details>();
            DeliveryOrderListing2 = new List<DeliveryOrderListing2>();
            PendingOrderListing2 = new List<PendingOrderListing2>();
        }
        public List<a_delivery_order> ReceivingTransferList { get; set; }
        public List<a_delivery_order> ReceivingPendingList { get; set; }
        public List<TransferReceivingDetails> Items { get; set; }
        public List<Serial_Details> Serial_Detail { get; set; }
        public List<DO_Details> DO_Detail { get; set; }
        public List<Packing_Serial_Details> Packing_Serial_Detail { get; set; }
        public List<DeliveryOrderListing2> DeliveryOrderListing2 { get; set; }
        public List<PendingOrderListing2> PendingOrderListing2 { get; set; }

        public int CompId { get; set; }
        public bool EnableInterWarehouseReceiving { get; set; }
    }
    /// <summary>
    /// Listing row for a delivery order; M3RefNo is carried as a separate reference text next to
    /// DeliveryRefNo.
    /// </summary>
    public class DeliveryOrderListing2
    {
        public long DeliveryOrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        public string M3RefNo { get; set; }
        public string CreatedDate { get; set; }
        public string status { get; set; }
    }
    /// <summary>
    /// The same shape as DeliveryOrderListing2 plus isClosed, so a pending row can also show
    /// whether it is closed.
    /// </summary>
    public class PendingOrderListing2
    {
        public long DeliveryOrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        public string M3RefNo { get; set; }
        public string CreatedDate { get; set; }
        public string status { get; set; }
        public bool isClosed { get; set; }
    }
    /// <summary>
    /// Receiving detail with lifecycle flags and who/when fields. The dates and user ids are
    /// non-nullable, so a stage not yet reached reads DateTime.MinValue and 0 rather than null.
    /// </summary>
    public class TransferReceivingDetails
    {
        public long DeliveryOrderId { get; set; }
        public string DeliveryRefNo { get; set; }
        public bool isTransfer { get; set; }
        public bool isActive { get; set; }
        public bool isIssued { get; set; }
        public bool isReceived { get; set; }
        public bool isCancelled { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int IssuedBy { get; set; }
        public DateTime IssuedDate { get; set; }
        public int ReceivedBy { get; set; }
        public DateTime ReceivedDate { get; set; }
        public int CancelledBy { get; set; }
        public DateTime CancelledDate { get; set; }
    }
}
