
/*
 * Links one packing record to one picking serial through two required Int64 values, with creation
 * and deactivation audit values but no update fields.
 */
namespace Cyrivel.Sync.Model
{
    public class j_packing_serial
    {
		public j_packing_serial()
		{
		}       

		public System.Int64 PackingSerialId {get; set;}
		public System.Int64 PackingId {get; set;}
		public System.Int64 PickingSerialId {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
    }
}
