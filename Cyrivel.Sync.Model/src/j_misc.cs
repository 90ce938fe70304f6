/*
 * Holds the header of one miscellaneous document as plain get/set properties with no logic. Its
 * lifecycle flags (active, closed, cancelled, disposed, completed) are independent Booleans,
 * several paired with nullable who and when values. IsPicked and IsIssued are nullable, so unlike
 * the other flags they can also hold no value.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_misc
    {
		public j_misc()
		{
		}       
		public System.Int64 MiscId {get; set;}
		public System.Int32 WarehouseId {get; set;}
		public System.String RefNo {get; set;}
		public System.String Type {get; set;}
		public System.Nullable<System.DateTime> DocDate {get; set;}
		public System.Nullable<System.Int64> OrderId {get; set;}
		public System.Nullable<System.Int32> CustomerId {get; set;}
		public System.Nullable<System.Int32> VendorId {get; set;}
		public System.String Remark {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Boolean IsClosed {get; set;}
		public System.Boolean IsCancelled {get; set;}
		public System.Boolean IsDisposed {get; set;}
		public System.Boolean IsCompleted {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> ClosedBy {get; set;}
		public System.Nullable<System.DateTime> ClosedDate {get; set;}
		public System.Nullable<System.Int32> CancelledBy {get; set;}
		public System.Nullable<System.DateTime> CancelledDate {get; set;}
		public System.Nullable<System.Boolean> IsPicked {get; set;}
		public System.Nullable<System.Boolean> IsIssued {get; set;}
		/// <summary>
		/// Sync and post tracking each use a required flag with nullable user, date, count and
		/// last-date values; the counts are Int32? and start null, not 0, so a caller adding to
		/// them has to handle null first.
		/// </summary>
		public System.Boolean IsSynced {get; set;}
		public System.Nullable<System.Int32> SyncedBy {get; set;}
		public System.Nullable<System.DateTime> SyncedDate {get; set;}
		public System.Nullable<System.Int32> SyncedCount {get; set;}
		public System.Nullable<System.DateTime> LastSyncedDate {get; set;}
		public System.Boolean IsPosted {get; set;}
		public System.Nullable<System.Int32> PostedBy {get; set;}
		public System.Nullable<System.DateTime> PostedDate {get; set;}
		public System.Nullable<System.Int32> PostedCount {get; set;}
		public System.Nullable<System.DateTime> LastPostedDate {get; set;}
    }
}
