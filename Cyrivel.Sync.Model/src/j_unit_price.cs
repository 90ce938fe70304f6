/*
 * Plain price record for an item and unit, with three decimal prices, an optional effective date
 * range, an active flag and audit fields.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_unit_price
    {
        public int UnitPriceId { get; set; }

        public string Description { get; set; }
        public int ItemMasterId { get; set; }
        public int ItemUomId { get; set; }

        /// <summary>
        /// CurrencyId and PriceTypeId are nullable, so a price row can be stored without either of
        /// them.
        /// </summary>
        public int? CurrencyId { get; set; }

        public int? PriceTypeId { get; set; }
        public decimal UnitPrice { get; set; }
        public decimal UnitPrice2 { get; set; }
        public decimal UnitPrice3 { get; set; }
        /// <summary>
        /// The effective dates are independent nullable bounds with no ordering check here.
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
