/*
 * Holds the header of one item transaction as plain get/set properties; origin and destination
 * warehouse, zone and bin are all nullable, so either side of a movement can be left empty, while
 * TransactionWarehouseId is a required Int32.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_tran
    {
		public j_item_tran()
		{
		}       

		/// <summary>
		/// Int64 key; j_item_tran_detail carries a value of the same type in its own ItemTranId.
		/// </summary>
		public System.Int64 ItemTranId {get; set;}
		public System.String TransactionId {get; set;}
		public System.String TranType {get; set;}
		public System.Boolean IsInventoryTransaction {get; set;}
		public System.Int32 ItemMasterId {get; set;}
		public System.Nullable<System.Int32> OriginWarehouseId {get; set;}
		public System.Nullable<System.Int32> DestinationWarehouseId {get; set;}
		public System.Nullable<System.Int32> OriginZoneId {get; set;}
		public System.Nullable<System.Int32> DestinationZoneId {get; set;}
		public System.Nullable<System.Int32> OriginBinId {get; set;}
		public System.Nullable<System.Int32> DestinationBinId {get; set;}
		public System.Nullable<System.Int32> TotalPackages {get; set;}
		public System.Decimal TotalQty {get; set;}
		public System.Decimal TotalValue {get; set;}
		public System.Int32 TransactionWarehouseId {get; set;}
		public System.Int32 TransactionBy {get; set;}
		public System.DateTime TransactionDate {get; set;}
		public System.String Remark {get; set;}
    }
}
