/*
 * Plain record for a disposal serial image row; its keys are int, while the adjustment serial
 * image row uses long keys.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// Image taken for one disposed serial.
    /// </summary>
    public class j_disposal_serial_image
    {
        public j_disposal_serial_image()
        {
        }

        public int DisposalSerialImageId { get; set; }
        public int DisposalSerialId { get; set; }
        /// <summary>
        /// Image bytes as given; may be null or empty.
        /// </summary>
        public byte[] Image { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
