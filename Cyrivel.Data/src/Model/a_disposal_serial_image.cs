/*
 * Stores one image for a disposal serial line as a raw byte array, with active state and creator
 * and deactivation ids and times; the two a_user references pair with the two user-id columns in
 * count only.
 */
using System;

namespace Cyrivel.Data.Model
{
    public class a_disposal_serial_image
    {
        public int DisposalSerialImageId { get; set; }
        public int DisposalSerialId { get; set; }
        public byte[] Image { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        public virtual a_disposal_serial a_disposal_serial { get; set; }
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
    }
}
