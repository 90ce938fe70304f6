/*
 * Holds one dated count row for a company, with a Type string and an optional warehouse, zone and
 * bin. Each id has a matching virtual reference, so code holding the row can reach the related
 * record.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_stat
    {
        public long StatId { get; set; }
        public int CompanyId { get; set; }
        public System.DateTime Date { get; set; }
        public string Type { get; set; }
        /// <summary>
        /// All three location ids may be null independently, so code reading them must check
        /// HasValue first.
        /// </summary>
        public Nullable<int> WarehouseId { get; set; }
        public Nullable<int> ZoneId { get; set; }
        public Nullable<int> BinId { get; set; }
        public int Count { get; set; }
        public bool IsActive { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
    
        public virtual a_bin a_bin { get; set; }
        public virtual a_company a_company { get; set; }
        public virtual a_warehouse a_warehouse { get; set; }
        public virtual a_zone a_zone { get; set; }
    }
}
