
/*
 * Holds one custom field value for a packing record, keyed by an Int64 PackingId, in a string slot
 * or in nullable decimal, date and Boolean slots.
 */
namespace Cyrivel.Sync.Model
{
    public class j_packing_ext
    {
		public j_packing_ext()
		{
		}       

		public System.Int64 PackingExtId {get; set;}
		public System.Int64 PackingId {get; set;}
		public System.Int32 CustomFieldDetailId {get; set;}
		public System.String StringValue {get; set;}
		public System.Nullable<System.Decimal> IntValue {get; set;}
		public System.Nullable<System.DateTime> DateTimeValue {get; set;}
		public System.Nullable<System.Boolean> BitValue {get; set;}
    }
}
