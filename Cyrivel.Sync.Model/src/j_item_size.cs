/*
 * Holds one size code record as public get/set auto-properties with no behaviour; its audit values
 * split into a required CreatedBy and CreatedDate and nullable Updated and Deactivated pairs that
 * stay null until set.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_size
    {
		public j_item_size()
		{
		}       

		public System.Int32 ItemSizeId {get; set;}
		public System.Int32 CompanyId {get; set;}
		public System.String Code {get; set;}
		public System.String Description {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Int32 CreatedBy {get; set;}
		public System.DateTime CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
    }
}
