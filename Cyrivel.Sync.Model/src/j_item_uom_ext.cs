/*
 * Holds one custom field value for a unit of measure in a string slot or in nullable decimal, date
 * and Boolean slots, any of which may be set.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_uom_ext
    {
		public j_item_uom_ext()
		{
		}       

		public System.Int32 ItemUomExtId {get; set;}
		public System.Int32 ItemUomId {get; set;}
		public System.Int32 CustomFieldDetailId {get; set;}
		public System.String StringValue {get; set;}
		public System.Nullable<System.Decimal> IntValue {get; set;}
		public System.Nullable<System.DateTime> DateTimeValue {get; set;}
		public System.Nullable<System.Boolean> BitValue {get; set;}
    }
}
