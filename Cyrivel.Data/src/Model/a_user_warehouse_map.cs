/*
 * Maps a user to a warehouse within a company. It keeps creation audit fields and virtual
 * references to the company, the warehouse and two user records.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_warehouse_map
    {
        public int UserWarehouseMapId { get; set; }
        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
    }
}
