/*
 * Defines a bin type that bins point to by BinTypeId. It holds optional dimensions and limits for
 * serial quantity, pallets, weight and volume, plus a capacity method string. It carries an active
 * flag and create, update and deactivate audit fields, and it reaches its bins through the a_bin
 * collection.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_bin_type
    {
        /// <summary>
        /// The bin collection starts empty so bins can be added without a null check.
        /// </summary>
        public a_bin_type()
        {
            this.a_bin = new System.Collections.Generic.HashSet<a_bin>();
        }
        public int BinTypeId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// Every dimension and limit is nullable, so a type may leave any of them unset.
        /// </summary>
        public Nullable<decimal> Length { get; set; }
        public Nullable<decimal> Width { get; set; }
        public Nullable<decimal> Height { get; set; }
        public Nullable<decimal> MaxSerialQty { get; set; }
        public Nullable<decimal> MaxPalletQty { get; set; }
        public Nullable<decimal> MaxWeight { get; set; }
        public Nullable<decimal> MaxVolume { get; set; }
        /// <summary>
        /// The type's CapacityMethod is stored apart from a_bin.CapacityMethod, and nothing here
        /// keeps the two equal.
        /// </summary>
        public string CapacityMethod { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        public virtual System.Collections.Generic.ICollection<a_bin> a_bin { get; set; }
        /// <summary>
        /// The suffixes on these three a_user properties do not show which ...By field each one
        /// follows.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
