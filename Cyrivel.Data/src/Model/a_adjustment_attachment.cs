/*
 * Records one file attached to a stock adjustment, with its AdjustmentId, a stored path string,
 * and who added it and when.
 */
namespace Cyrivel.Data.Model
{
    public class a_adjustment_attachment
    {
        public int AdjustmentAttachmentId { get; set; }
        public long AdjustmentId { get; set; }
        public string Path { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }

        public virtual a_adjustment a_adjustment { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
