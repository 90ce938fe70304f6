/*
 * Holds a second-level sub-group record as plain get/set properties; its ItemSubGroupId has the
 * same Int32 type as the key of j_item_sub_group, but the class keeps no reference to it and runs
 * no check, and unset numbers read as 0.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_item_sub_group2
    {
		public j_item_sub_group2()
		{
		}       

		public System.Int32 ItemSubGroup2Id {get; set;}
		public System.Int32 CompanyId {get; set;}
		public System.Int32 ItemSubGroupId {get; set;}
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
