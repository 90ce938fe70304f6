namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_trans_detail_vw
    {
        /// <summary>
        /// Row of the a_trans_detail_vw view joined with a_trans_header_vw: one serial line of an
        /// item transaction, with the posting and bin of its header.
        /// </summary>
        public long TransDetailId { get; set; }
        public long TransHeaderId { get; set; }
        public string TransPostingId { get; set; }
        public int ItemMasterId { get; set; }
        public Nullable<int> BinId { get; set; }
        public string ReferenceType { get; set; }
        public Nullable<long> ReferenceId { get; set; }
    }
}
