/*
 * Plain record of one transfer type with code, description, an active flag and the created,
 * updated and deactivated audit pairs, holding no logic.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Kind of transfer; the key is the TransferType value itself.
    /// </summary>
    public class j_transfer_type
    {
        public j_transfer_type()
        {
        }

        public int TransferType { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// IsActive and the Deactivated pair are separate fields, so setting one does not set the
        /// other.
        /// </summary>
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
