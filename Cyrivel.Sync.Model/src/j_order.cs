/*
 * Holds the header of one order as plain get/set properties with no logic. Workflow state is kept
 * in independent Boolean flags for approval, rejection, reservation, picking, delivery-order
 * issue, issue, closing and cancelling, most paired with nullable who and when values that start
 * null. Nothing here keeps the flags consistent with each other. Sync and post tracking follow the
 * same flag, user, date and count pattern as the line records.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_order
    {
		public j_order()
		{
		}       

		public System.Int64 OrderId {get; set;}
		public System.Int32 CompanyId {get; set;}
		public System.Int32 WarehouseId {get; set;}
		/// <summary>
		/// IsTransfer and TransferType are separate values, so a caller reading one cannot assume
		/// the other was set to match; DestinationWarehouseId is nullable and starts null.
		/// </summary>
		public System.Boolean IsTransfer {get; set;}
		public System.String TransferType {get; set;}
		public System.Boolean IsLoan {get; set;}
		public System.Boolean IsApproved {get; set;}
		public System.Boolean IsRejected {get; set;}
		public System.String RejectedRemark {get; set;}
		public System.Nullable<System.Int32> DestinationWarehouseId {get; set;}
        public System.String DocType {get; set;}
		public System.String RefNo {get; set;}
		public System.Nullable<System.Int32> CustomerId {get; set;}
		public System.Nullable<System.Int32> TargetEntityId {get; set;}
		public System.String PORefNo {get; set;}
		public System.String INVRefNo {get; set;}
		/// <summary>
		/// The delivery date is held twice, once as a nullable DateTime and once as a free string,
		/// and the class converts neither into the other.
		/// </summary>
		public System.Nullable<System.DateTime> DeliveryDate {get; set;}
		public System.String DeliveryDate2 {get; set;}
		public System.String Remark {get; set;}
		public System.String Attachment {get; set;}
		public System.String ClosingRemark {get; set;}
		public System.String BookingRemark {get; set;}
		public System.String DestRemark {get; set;}
		public System.String ShipRemark {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Boolean IsReserved {get; set;}
		public System.Boolean IsPicked {get; set;}
		public System.Boolean IsIssuedDO {get; set;}
		public System.Boolean IsIssued {get; set;}
		public System.Boolean IsClosed {get; set;}
		public System.Boolean IsCancelled {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> ApprovalBy {get; set;}
		public System.Nullable<System.DateTime> ApprovalDate {get; set;}
		public System.Nullable<System.Int32> RejectedBy {get; set;}
		public System.Nullable<System.DateTime> RejectedDate {get; set;}
		public System.Nullable<System.Int32> PickedBy {get; set;}
		public System.Nullable<System.DateTime> PickedDate {get; set;}
		public System.Nullable<System.Int32> IssuedDOBy {get; set;}
		public System.Nullable<System.DateTime> IssuedDODate {get; set;}
		public System.Nullable<System.Int32> IssuedBy {get; set;}
		public System.Nullable<System.DateTime> IssuedDate {get; set;}
		public System.Nullable<System.Int32> ClosedBy {get; set;}
		public System.Nullable<System.DateTime> ClosedDate {get; set;}
		public System.Nullable<System.Int32> CancelledBy {get; set;}
		public System.Nullable<System.DateTime> CancelledDate {get; set;}

		public System.Boolean IsSynced {get; set;}
		public System.Nullable<System.Int32> SyncedBy {get; set;}
		public System.Nullable<System.DateTime> SyncedDate {get; set;}
		/// <summary>
		/// Named SyncCount and SyncUpdatedDate here, while the detail records use SyncedCount and
		/// LastSyncedDate.
		/// </summary>
		public System.Nullable<System.Int32> SyncCount {get; set;}
		public System.Nullable<System.DateTime> SyncUpdatedDate {get; set;}
		public System.Boolean IsPosted {get; set;}
		public System.Nullable<System.Int32> PostedBy {get; set;}
		public System.Nullable<System.DateTime> PostedDate {get; set;}
		public System.Nullable<System.Int32> PostedCount {get; set;}
		public System.Nullable<System.DateTime> LastPostedDate {get; set;}

		/// <summary>
		/// Two nullable Int64 keys that start null; this class sets neither.
		/// </summary>
		public System.Nullable<System.Int64> IntegrationKey {get; set;}
		public System.Nullable<System.Int64> IntegrationKey2 {get; set;}

    }
}
