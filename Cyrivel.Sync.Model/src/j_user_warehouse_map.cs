/*
 * Plain link row mapping a UserId to a WarehouseId within a CompanyId, with who created it and
 * when.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_user_warehouse_map
    {
        public int UserWarehouseMapId { get; set; }

        public int CompanyId { get; set; }
        public int UserId { get; set; }
        public int WarehouseId { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}
