/*
 * Holds one line of a miscellaneous document as plain get/set properties. MiscId is Int64 like the
 * key of j_misc, and LineNo orders lines only by its value. ItemMasterId and ItemUomId are
 * required Int32s that read 0 when unset.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_misc_detail
    {
		public j_misc_detail()
		{
		}       

		public System.Int64 MiscDetailId {get; set;}
		public System.Int64 MiscId {get; set;}
		public System.Int32 LineNo {get; set;}
		public System.Int32 ItemMasterId {get; set;}
		public System.Int32 ItemUomId {get; set;}
		public System.Decimal Qty {get; set;}
		public System.String Remark {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
		/// <summary>
		/// Nullable, unlike Qty, so an untouched line shows null rather than 0 for picked, issued
		/// and posted amounts; nothing here keeps them at or below Qty, so for Qty 5 a PickedQty of
		/// 7 is stored as given.
		/// </summary>
		public System.Nullable<System.Decimal> PickedQty {get; set;}
		public System.Nullable<System.Decimal> IssuedQty {get; set;}
		public System.Nullable<System.Decimal> PostedQty {get; set;}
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
