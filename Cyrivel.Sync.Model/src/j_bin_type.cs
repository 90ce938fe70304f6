/*
 * Plain lookup record for a bin type that j_bin refers to through BinTypeId, with optional
 * dimensions and capacity limits and a CapacityMethod string.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_bin_type
    {
        public j_bin_type()
        {
        }

        public int BinTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public Nullable<decimal> Length { get; set; }
        public Nullable<decimal> Width { get; set; }
        public Nullable<decimal> Height { get; set; }
        public Nullable<decimal> MaxSerialQty { get; set; }
        public Nullable<decimal> MaxPalletQty { get; set; }
        /// <summary>
        /// Both this and j_bin carry a CapacityMethod string; nothing here copies one to the other
        /// or restricts the allowed values.
        /// </summary>
        public string CapacityMethod { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
