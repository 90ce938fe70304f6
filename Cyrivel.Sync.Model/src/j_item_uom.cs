/*
 * Holds one unit of measure for an item as plain get/set properties, with flags that mark it as
 * the base unit or as the default for inbound, outbound or display use.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_uom
    {
		public j_item_uom()
		{
		}       

		public System.Int32 ItemUomId {get; set;}
		public System.Int32 CompanyId {get; set;}
		public System.Int32 ItemMasterId {get; set;}
		public System.String Code {get; set;}
		public System.String Description {get; set;}
		/// <summary>
		/// Four independent flags; nothing in the class limits how many units of one item carry any
		/// of them.
		/// </summary>
		public System.Boolean IsBase {get; set;}
		public System.Boolean IsDefaultInbound {get; set;}
		public System.Boolean IsDefaultOutbound {get; set;}
		public System.Boolean IsDefaultDisplay {get; set;}
		/// <summary>
		/// Required decimal that reads 0 when unset; no conversion in this class uses it.
		/// </summary>
		public System.Decimal Multiplier {get; set;}
		public System.Nullable<System.Decimal> Length {get; set;}
		public System.Nullable<System.Decimal> Width {get; set;}
		public System.Nullable<System.Decimal> Height {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
		public System.Nullable<System.Int64> IntegrationKey {get; set;}
    }
}
