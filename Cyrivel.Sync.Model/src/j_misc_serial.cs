/*
 * Holds one link between a miscellaneous line and an item serial as plain get/set properties,
 * carrying the quantity for that serial plus the same audit, sync and post tracking values as
 * j_misc_detail.
 */
using System;

namespace Cyrivel.Sync.Model
{
	public class j_misc_serial
    {
		public j_misc_serial()
		{
		}       

		public System.Int64 MiscSerialId {get; set;}
		public System.Int64 MiscDetailId {get; set;}
		public System.Int64 ItemSerialId {get; set;}
		/// <summary>
		/// Decimal, so fractional amounts fit; it reads 0 when unset, and nothing here compares it
		/// with the Qty of j_item_serial.
		/// </summary>
		public System.Decimal Qty {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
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
