/*
 * Flat data holder for a serial image row; each member is a plain auto-property with no checks.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Image taken for one adjusted serial.
    /// </summary>
    public class j_adjustment_serial_image
    {
        public j_adjustment_serial_image()
        {
        }

        public long AdjustmentSerialImageId { get; set; }
        public long AdjustmentSerialId { get; set; }
        /// <summary>
        /// Raw image bytes, held as given; null or empty arrays are not rejected.
        /// </summary>
        public byte[] Image { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
