/*
 * Holds one order line as plain get/set properties; OrderId is Int64 like the key of j_order, and
 * the line carries three unit prices and quantities for the ordered, reserved, picked,
 * delivery-order-issued, issued and posted amounts.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_order_detail
    {
		public j_order_detail()
		{
		}       

		public System.Int64 OrderDetailId {get; set;}
		public System.Int64 OrderId {get; set;}
		public System.Int32 LineNo {get; set;}
		public System.Int32 ItemMasterId {get; set;}
		public System.Int32 ItemUomId {get; set;}
		/// <summary>
		/// Nullable, so a line may carry no special request reference.
		/// </summary>
		public System.Nullable<System.Int32> CustomerSpecialRequestId {get; set;}
		public System.Decimal UnitPrice {get; set;}
		public System.Decimal UnitPrice2 {get; set;}
		public System.Decimal UnitPrice3 {get; set;}
		/// <summary>
		/// All six quantities are non-nullable decimals that start at 0; nothing here checks that
		/// ReservedQty, PickedQty, IssuedDOQty, IssuedQty or PostedQty stay within Qty, so for Qty
		/// 10 a PickedQty of 12 is stored as given.
		/// </summary>
		public System.Decimal Qty {get; set;}
		public System.Decimal ReservedQty {get; set;}
		public System.Decimal PickedQty {get; set;}
		public System.Decimal IssuedDOQty {get; set;}
		public System.Decimal IssuedQty {get; set;}
		public System.Decimal PostedQty {get; set;}
		public System.String Remark {get; set;}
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
		public System.Nullable<System.Int64> IntegrationKey {get; set;}
		public System.Nullable<System.Int64> IntegrationKey2 {get; set;}

    }
}
