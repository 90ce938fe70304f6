/*
 * Plain cost record for an ItemMasterId and ItemUomId with three decimal cost figures, an optional
 * effective date range, an active flag and audit fields. The cost figures are non-nullable and
 * read 0 when unset.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_unit_cost
    {
        public int UnitCostId { get; set; }

        public string Description { get; set; }
        public int ItemMasterId { get; set; }

        public int ItemUomId { get; set; }
        public decimal UnitCost { get; set; }
        public decimal UnitCost2 { get; set; }
        public decimal UnitCost3 { get; set; }

        /// <summary>
        /// Either bound may be null; the class neither checks the range nor picks a cost by date.
        /// </summary>
        public DateTime? EffectiveDateFrom { get; set; }
        public DateTime? EffectiveDateTo { get; set; }

        public bool IsActive { get; set; }

        public int CreatedBy { get; set; }

        public DateTime CreatedDate { get; set; }

        public int? UpdatedBy { get; set; }

        public DateTime? UpdatedDate { get; set; }

        public int? DeactivatedBy { get; set; }

        public DateTime? DeactivatedDate { get; set; }
    }
}
