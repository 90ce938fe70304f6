/*
 * Holds one line of an item transaction as plain get/set properties, with ItemTranId typed to
 * match the Int64 key of j_item_tran and ItemSerialId required while the other serial references
 * are nullable.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_tran_detail
    {
		public j_item_tran_detail()
		{
		}       

		public System.Int64 ItemTranDetailId {get; set;}
		public System.Int64 ItemTranId {get; set;}
		public System.Nullable<System.Int32> Package {get; set;}
		public System.Decimal Qty {get; set;}
		public System.Decimal Value {get; set;}
		public System.Nullable<System.Int64> ReceivingSerialId {get; set;}
		public System.Nullable<System.Int64> PickingSerialId {get; set;}
		public System.Nullable<System.Int64> PackingSerialId {get; set;}

		public System.Int64 ItemSerialId {get; set;}
		public System.Nullable<System.Int64> DeliveryOrderSerialId {get; set;}
		public System.Nullable<System.Int64> StockCountEntryId {get; set;}
		/// <summary>
		/// These four are Int32? while the other nullable serial references here are Int64?, so a
		/// value above Int32.MaxValue (2147483647) cannot be stored in them.
		/// </summary>
		public System.Nullable<System.Int32> DisposalSerialId {get; set;}
		public System.Nullable<System.Int32> WriteOffSerialId {get; set;}
		public System.Nullable<System.Int32> DiscrepancySerialId {get; set;}
		public System.Nullable<System.Int32> QcOrderSerialId {get; set;}
		public System.Nullable<System.Int64> OriginSerialId {get; set;}
		public System.Nullable<System.Int64> ParentSerialId {get; set;}
		public System.Nullable<System.Int64> AdjustmentSerialId {get; set;}
    }
}
