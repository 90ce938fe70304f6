namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_receiving_detail_vw
    {
        /// <summary>
        /// Row of the a_receiving_detail_vw view: a receiving line with its item code, the
        /// header's references and a status (LOCATED once put away in full, else INCOMPLETE).
        /// </summary>
        public long ReceivingDetailId { get; set; }
        public long ReceivingId { get; set; }
        public int ItemMasterId { get; set; }
        public string ItemCode { get; set; }
        public string ReferenceList { get; set; }
        public string Tag { get; set; }
        public Nullable<int> ReferenceId { get; set; }
        public string Status { get; set; }
    }
}
