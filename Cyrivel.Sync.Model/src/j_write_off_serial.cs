/*
 * Plain record tying one item serial to a write-off, with a reason and a remark. Besides the
 * creation and deactivation audit pairs, it tracks completion through IsCompleted plus CompletedBy
 * and CompletedDate.
 */
using System;

namespace Cyrivel.Sync.Model
{
    /// <summary>
    /// One serial on a write-off, with its reason and when it was completed.
    /// </summary>
    public class j_write_off_serial
    {
        public j_write_off_serial()
        {
        }

        public int WriteOffSerialId { get; set; }
        public int WriteOffId { get; set; }
        /// <summary>
        /// ItemSerialId is a long while WriteOffId and WriteOffReasonId are ints.
        /// </summary>
        public long ItemSerialId { get; set; }
        public int WriteOffReasonId { get; set; }
        public string Remark { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// IsCompleted and the Completed pair are set independently, and nothing here keeps them in
        /// step.
        /// </summary>
        public bool IsCompleted { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> CompletedBy { get; set; }
        public Nullable<System.DateTime> CompletedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
