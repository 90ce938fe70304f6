/*
 * Plain record of an int Count for a CompanyId, Date and Type, optionally narrowed by warehouse,
 * zone and bin ids. The location ids are nullable, so any of those levels can be left null
 * independently.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_stat
    {
        public long StatId { get; set; }

        public int CompanyId { get; set; }
        public DateTime Date { get; set; }
        public string Type { get; set; }
        public int? WarehouseId { get; set; }
        public int? ZoneId { get; set; }
        public int? BinId { get; set; }
        public int Count { get; set; }

        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }

        public DateTime? UpdatedDate { get; set; }
    }
}
