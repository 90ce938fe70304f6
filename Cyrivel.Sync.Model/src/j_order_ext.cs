/*
 * Holds one custom field value for an order header, using the same four typed slots as the
 * line-level record and an Int64 OrderId.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_order_ext
    {
		public j_order_ext()
		{
		}       

		public System.Int64 OrderExtId {get; set;}
		public System.Int64 OrderId {get; set;}
		public System.Int32 CustomFieldDetailId {get; set;}
		public System.String StringValue {get; set;}
		public System.Nullable<System.Decimal> IntValue {get; set;}
		public System.Nullable<System.DateTime> DateTimeValue {get; set;}
		public System.Nullable<System.Boolean> BitValue {get; set;}
    }
}
