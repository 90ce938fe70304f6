/*
 * Holds one module entry as plain get/set properties, where ParentModuleId and DisplayOrder are
 * nullable and start null. Unlike j_item_size and similar records, CreatedBy and CreatedDate are
 * nullable here, so a new instance has no creation values at all.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_module
    {
		public j_module()
		{
		}       

		public System.Int32 ModuleId {get; set;}
		public System.Int32 CompanyId {get; set;}
		public System.String Name {get; set;}
		public System.String Controller {get; set;}
		public System.Nullable<System.Int32> DisplayOrder {get; set;}
		public System.Nullable<System.Int32> ParentModuleId {get; set;}
		public System.String IconCSS {get; set;}
		public System.Boolean IsHHT {get; set;}
		public System.Boolean IsActive {get; set;}
		public System.Nullable<System.Int32> CreatedBy {get; set;}
		public System.Nullable<System.DateTime> CreatedDate {get; set;}
		public System.Nullable<System.Int32> UpdatedBy {get; set;}
		public System.Nullable<System.DateTime> UpdatedDate {get; set;}
		public System.Nullable<System.Int32> DeactivatedBy {get; set;}
		public System.Nullable<System.DateTime> DeactivatedDate {get; set;}
    }
}
