/*
 * Holds one custom field value for an order line, keyed by an Int64 OrderDetailId, in a string
 * slot or in nullable decimal, date and Boolean slots.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_order_detail_ext
    {
		public j_order_detail_ext()
		{
		}       

		public System.Int64 OrderDetailExtId {get; set;}
		public System.Int64 OrderDetailId {get; set;}
		public System.Int32 CustomFieldDetailId {get; set;}
		public System.String StringValue {get; set;}
		public System.Nullable<System.Decimal> IntValue {get; set;}
		public System.Nullable<System.DateTime> DateTimeValue {get; set;}
		public System.Nullable<System.Boolean> BitValue {get; set;}
    }
}
