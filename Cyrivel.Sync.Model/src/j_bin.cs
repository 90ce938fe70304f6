/*
 * Plain record for a storage bin within a zone, with its bin type, optional rack, staging roles,
 * capacity figures and screen position.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_bin
    {
        public j_bin()
        {
        }

        public int BinId { get; set; }
        public int ZoneId { get; set; }
        public int BinTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Nullable<int> Sequence { get; set; }
        /// <summary>
        /// The limits are nullable, so null means no value is set, while CurrentQty and
        /// OccupiedPercentage are plain decimals defaulting to 0; this class does not compute
        /// OccupiedPercentage from CurrentQty and MaxQty.
        /// </summary>
        public Nullable<decimal> MaxQty { get; set; }
        public Nullable<decimal> MaxPalletQty { get; set; }
        public decimal CurrentQty { get; set; }
        public string CapacityMethod { get; set; }
        public decimal OccupiedPercentage { get; set; }
        public bool CapacityActivated { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        /// <summary>
        /// IsRack and RackId are separate fields; nothing here requires RackId to be set when
        /// IsRack is true.
        /// </summary>
        public bool IsRack { get; set; }
        public Nullable<int> RackId { get; set; }
        /// <summary>
        /// The three staging flags are independent, so one bin may be marked for several staging
        /// roles.
        /// </summary>
        public bool IsReceivingStaging { get; set; }
        public bool IsPickingStaging { get; set; }
        public bool IsIssuanceStaging { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public Nullable<decimal> HtmlPositionTop { get; set; }
        public Nullable<decimal> HtmlPositionLeft { get; set; }
    }
}
