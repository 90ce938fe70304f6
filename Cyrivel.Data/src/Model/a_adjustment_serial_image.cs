/*
 * Stores one picture for an adjustment line as raw bytes, linked by AdjustmentSerialId. It records
 * deactivation through IsActive together with DeactivatedBy and DeactivatedDate.
 */
namespace Cyrivel.Data.Model
{
    using System;

    public class a_adjustment_serial_image
    {
        public long AdjustmentSerialImageId { get; set; }
        public long AdjustmentSerialId { get; set; }
        /// <summary>
        /// The picture content is kept as a byte array on the object itself.
        /// </summary>
        public byte[] Image { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        public virtual a_adjustment_serial a_adjustment_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
