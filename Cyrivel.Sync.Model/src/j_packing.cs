
/*
 * Holds one packing record as plain get/set properties; TotalPackages is a required Int32 that
 * starts at 0, and deactivation is tracked by IsActive with nullable who and when values.
 */
namespace Cyrivel.Sync.Model
{
    public class j_packing
    {
		public j_packing()
		{
		}       

		public System.Int64 PackingId {get; set;}
		public System.String PackingSerial {get; set;}
		public System.Int32 TotalPackages {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
    }
}
