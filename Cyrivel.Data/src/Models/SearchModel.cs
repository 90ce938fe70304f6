/*
 * Holds what is shown for one item serial. Scalar fields describe the serial itself: SKU, status,
 * bin, batch and quantity. Pairs of flags and order fields record which documents it is tied to.
 * For each document kind, lists hold that document's lines and its event timeline, and the nested
 * classes below are the row types for those lists. Detail rows differ by kind, but every timeline
 * row shares five fields: it pairs a nullable Timestamp with separate text date, time and user
 * fields. The constructor fills every list, so a view can loop over any section even when that
 * section has no rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class SearchModel
    {
        /// <summary>
        /// Each of the 21 list properties is created empty here, so code reading a section sees
        /// Count 0 rather than null. The setters stay public, so a caller can still swap in another
        /// list or assign null later.
        /// </summary>
        public SearchModel()
        {
            Details = new List<SearchingSerialDetails>();
            ReceivingDetail = new List<ReceivingDetail>();
            ReceivingTimeline = new List<Receiving>();
            ReservationDetail = new List<ReservationDetail>();
            ReservationTimeline = new List<Reservation>();
            ReservationList = new List<ReservationDetailButton>();
            PickingList = new List<PickingDetailList>();
            PickingSerialList = new List<PickingSerialList>();
            PickingDetail = new List<PickingDetails>();
            PickingTimeline = new List<Picking>();
            DeliveryOrderDetail = new List<DeliveryOrderDetails>();
            DeliveryOrderTimeline = new List<DeliveryOrder>();
            DisposalOrderDetail = new List<DisposalOrderDetail>();
            DisposalTimeline = new List<Disposal>();
            WriteOffOrderDetail = new List<WriteOffOrderDetail>();
            WriteOffTimeline = new List<WriteOff>();
            AdjustmentOrderDetail = new List<AdjustmentOrderDetail>();
            AdjustmentTimeline = new List<Adjustment>();
            MiscOrderDetail = new List<MiscOrderDetail>();
            MiscOrderSerial = new List<MiscOrderSerial>();
            MiscTimeline = new List<Misc>();
        }

        /// <summary>
        /// Details holds the serial's movement rows, each with origin and destination warehouse,
        /// zone and bin.
        /// </summary>
        public List<SearchingSerialDetails> Details { get; set; }
        /// <summary>
        /// The receiving section uses ReceivingDetail for order lines and ReceivingTimeline for
        /// events. Of all the timeline row types, only Receiving adds OrderTranId.
        /// </summary>
        public List<ReceivingDetail> ReceivingDetail { get; set; }
        public List<Receiving> ReceivingTimeline { get; set; }
        public List<ReservationDetail> ReservationDetail { get; set; }
        public List<Reservation> ReservationTimeline { get; set; }
        /// <summary>
        /// Each ReservationDetailButton row carries a picking id, picking order and status, so this
        /// list ties the reservation section to picking orders.
        /// </summary>
        public List<ReservationDetailButton> ReservationList { get; set; }
        /// <summary>
        /// The picking section uses four lists. PickingList holds the wider PickingDetailList rows,
        /// which add an id, description and article. PickingSerialList holds serial rows,
        /// PickingDetail holds the narrower PickingDetails rows, and PickingTimeline holds events.
        /// </summary>
        public List<PickingDetailList> PickingList { get; set; }
        public List<PickingSerialList> PickingSerialList { get; set; }
        public List<PickingDetails> PickingDetail { get; set; }
        public List<Picking> PickingTimeline { get; set; }
        public List<DeliveryOrderDetails> DeliveryOrderDetail { get; set; }
        public List<DeliveryOrder> DeliveryOrderTimeline { get; set; }
        public List<DisposalOrderDetail> DisposalOrderDetail { get; set; }
        public List<Disposal> DisposalTimeline { get; set; }
        public List<WriteOffOrderDetail> WriteOffOrderDetail { get; set; }
        public List<WriteOff> WriteOffTimeline { get; set; }
        public List<AdjustmentOrderDetail> AdjustmentOrderDetail { get; set; }
        public List<Adjustment> AdjustmentTimeline { get; set; }
        /// <summary>
        /// The misc section has line rows, serial rows with quantities, and a timeline.
        /// </summary>
        public List<MiscOrderDetail> MiscOrderDetail { get; set; }
        public List<MiscOrderSerial> MiscOrderSerial { get; set; }
        public List<Misc> MiscTimeline { get; set; }

        /// <summary>
        /// Display names set the label text that MVC label helpers render; properties without one
        /// show their property name.
        /// </summary>
        [Display(Name = "Item Serial")]
        public string Serial { get; set; }
        [Display(Name = "SKU")]
        public string SKU { get; set; }
        public string Description { get; set; }
        [Display(Name = "Status")]
        public string Status { get; set; }
        public string UOM { get; set; }
        /// <summary>
        /// Qty is decimal, so fractional quantities are kept here, unlike the int quantities in the
        /// shipment order models.
        /// </summary>
        public decimal Qty { get; set; }
        public string Bin { get; set; }
        public int PrinterId { get; set; }
        public bool IsSerial { get; set; }
        public string BatchNo { get; set; }
        public string DocType { get; set; }
        public string Remarks { get; set; }
        public string RegradedSerial { get; set; }
        public string RegradedItemMasterCode { get; set; }
        public int CompId { get; set; }
        public string ReservedInfo { get; set; }
        public string EPC { get; set; }

        /// <summary>
        /// Each Is* flag pairs with the text and id fields after it. Nothing in this class keeps
        /// them in step, so setting a flag neither fills nor clears its fields.
        /// </summary>
        public bool IsReceiving { get; set; }
        public string ReceivingOrder { get; set; }
        public long ReceivingId { get; set; }

        public bool IsReservation { get; set; }

        public bool IsTransfer { get; set; }
        public string ApprovalStatus { get; set; }
        public string DestinationWarehouse { get; set; }

        public string Customer { get; set; }
        public long ReservationId { get; set; }
        public string ReservationOrder { get; set; }
        public bool IsPicking { get; set; }
        public long PickingId { get; set; }
        /// <summary>
        /// ReservationOdr is a separate property from ReservationOrder; it is grouped with the
        /// picking fields, and nothing copies one into the other.
        /// </summary>
        public string ReservationOdr { get; set; }
        public string PickingOrder { get; set; }
        public bool IsDeliveryOrder { get; set; }
        public long DeliveryId { get; set; }
        public string DeliveryOrder { get; set; }

        public bool IsDisposal { get; set; }
        /// <summary>
        /// DeliveryOrder, Disposal, WriteOff and Adjustment share their names with row classes in
        /// this namespace. Type positions such as List&lt;Disposal&gt; still resolve to the class,
        /// while member access on a SearchModel gets the string.
        /// </summary>
        public string Disposal { get; set; }
        public bool IsWriteOff { get; set; }
        public string WriteOff { get; set; }
        public bool IsAdjustment { get; set; }
        public string Adjustment { get; set; }
        public string Type { get; set; }

        /// <summary>
        /// MiscId keeps a numeric id for the misc section. CR and VR follow the flag-and-text
        /// pattern with no id of their own.
        /// </summary>
        public long MiscId { get; set; }
        public bool IsCR { get; set; }
        public string CR { get; set; }
        public bool IsVR { get; set; }
        public string VR { get; set; }
    }

    /// <summary>
    /// One movement row. Origin and destination ids are nullable, so either side may be absent, and
    /// each id has a name string beside it that is set independently.
    /// </summary>
    public class SearchingSerialDetails
    {
        [Display(Name = "Transaction Type")]
        public string TransactionType { get; set; }
        public int? OriginWarehouseId { get; set; }
        public string OriginWarehouse { get; set; }
        public int? DestinationWarehouseId { get; set; }
        public string DestinationWarehouse { get; set; }
        public int? OriginZoneId { get; set; }
        public string OriginZone { get; set; }
        public int? DestinationZoneId { get; set; }
        public string DestinationZone { get; set; }
        public int? OriginBinId { get; set; }
        public string OriginBin { get; set; }
        public int? DestinationBinId { get; set; }
        public string DestinationBin { get; set; }
        public decimal Quantity { get; set; }
        /// <summary>
        /// The transaction warehouse and user ids are non-nullable ints, so an unset row holds 0
        /// rather than null.
        /// </summary>
        public int TransactionWarehouseId { get; set; }
        public string TransactionWarehouse { get; set; }
        public int TransactionById { get; set; }
        public string TransactionBy { get; set; }
        /// <summary>
        /// TransactionDate is a non-nullable DateTime, so an unset row holds DateTime.MinValue. The
        /// date and time strings are set separately, and nothing here derives them from it.
        /// </summary>
        public DateTime TransactionDate { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string Remark { get; set; }

        public string OriginBinLocation { get; set; }
        public string DestinationBinLocation { get; set; }

        public string DestinationLocation { get; set; }
        public string OriginLocation { get; set; }

        /// <summary>
        /// These are plain reference strings to related documents. A row may carry several of them,
        /// and none is required.
        /// </summary>
        public string ReceivingOrder { get; set; }
        public string PickingOrder { get; set; }
        public string ShipmentOrder { get; set; }
        public string DeliveryOrder { get; set; }
        public string RefNo { get; set; }
        public string MergeType { get; set; }
    }
    /// <summary>
    /// The four quantities are independent decimals. No rule here keeps ReceivedQuantity or
    /// PutawayQuantity at or below Quantity.
    /// </summary>
    public class ReceivingDetail
    {
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public decimal Quantity { get; set; }
        public decimal GeneratedQuantity { get; set; }
        public decimal ReceivedQuantity { get; set; }
        public decimal PutawayQuantity { get; set; }
        public string BatchNo { get; set; }
    }
    /// <summary>
    /// Timestamp is nullable, so an event row can exist without a time; the text date and time
    /// fields do not depend on it.
    /// </summary>
    public class Receiving
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
        public long OrderTranId { get; set; }
    }
    /// <summary>
    /// A reservation line adds ReservedQuantity to the picked and issued columns that the picking
    /// and delivery line rows also use.
    /// </summary>
    public class ReservationDetail
    {
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public decimal Quantity { get; set; }
        public decimal ReservedQuantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
    }
    public class Reservation
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
    public class ReservationDetailButton
    {
        public long PickingId { get; set; }
        public string PickingOrder { get; set; }
        public string Status { get; set; }
    }
    /// <summary>
    /// These are wider picking line rows than PickingDetails. They add PickingDetailId, Description
    /// and Article to the same quantity columns.
    /// </summary>
    public class PickingDetailList
    {
        public long PickingDetailId { get; set;}
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public string Article { get; set; }
        public decimal Quantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
    }
    public class PickingSerialList
    {
        public long PickingSerialId { get; set; }
        public string Serial { get; set; }
        public string Status { get; set; }
    }
    /// <summary>
    /// PickingDetails and DeliveryOrderDetails have identical members but are distinct types, so a
    /// list of one cannot be assigned to the other's property without mapping.
    /// </summary>
    public class PickingDetails
    {
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public decimal Quantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
    }
    public class Picking
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
    public class DeliveryOrderDetails
    {
        public int LineNo { get; set; }
        public string SKU { get; set; }
        public string UOM { get; set; }
        public decimal Quantity { get; set; }
        public decimal PickedQuantity { get; set; }
        public decimal IssuedDOQuantity { get; set; }
        public decimal IssuedQuantity { get; set; }
    }
    public class DeliveryOrder
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
    /// <summary>
    /// Disposal and write-off lines share one shape: a serial, a reason text and a decimal
    /// quantity.
    /// </summary>
    public class DisposalOrderDetail
    {
        public string Serial{ get; set; }
        public string Reason{ get; set; }
        public decimal Quantity { get; set; }
    }
    public class Disposal
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
    public class WriteOffOrderDetail
    {
        public string Serial { get; set; }
        public string Reason { get; set; }
        public decimal Quantity { get; set; }
    }
    public class WriteOff
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
    /// <summary>
    /// The adjustment keeps both quantities rather than a delta. For example, OldQuantity 10 and
    /// NewQuantity 7 imply a change of -3, which is not stored.
    /// </summary>
    public class AdjustmentOrderDetail
    {
        public string Serial { get; set; }
        public string Reason { get; set; }
        public decimal OldQuantity { get; set; }
        public decimal NewQuantity { get; set; }
    }
    public class Adjustment
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
    /// <summary>
    /// PickedQuantity and IssuedQuantity are nullable here, unlike in the picking rows, so null can
    /// mean no value rather than zero.
    /// </summary>
    public class MiscOrderDetail
    {
        public long MiscDetailId { get; set; }
        public int LineNo { get; set; }
        public string ItemMaster { get; set; }
        public string ItemMasterDescription { get; set; }
        public string ItemUom { get; set; }
        public decimal Quantity { get; set; }
        public decimal? PickedQuantity { get; set; }
        public decimal? IssuedQuantity { get; set; }
    }
    /// <summary>
    /// A misc serial row carries its own decimal quantity, so one serial can stand for a fractional
    /// amount.
    /// </summary>
    public class MiscOrderSerial
    {
        public string Serial { get; set; }
        public decimal Quantity { get; set; }
    }
    public class Misc
    {
        public string Transaction { get; set; }
        public DateTime? Timestamp { get; set; }
        public string TransactionDateString { get; set; }
        public string TransactionTime{ get; set; }
        public string TransactionBy { get; set; }
    }
}
