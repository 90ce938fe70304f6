/*
 * Display form of a bin: location codes, audit users and dates as strings, and each staging kind
 * as its own string rather than a single StagingType.
 */
namespace JsonDataClass.Standard
{
    public class BinViewFormat
    {
        public string Code { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
        public string DeactivatedBy { get; set; }
        public string DeactivatedDate { get; set; }
        public string Description { get; set; }
        public string Entity { get; set; }
        public bool IsActive { get; set; }
        /// <summary>
        /// These staging fields are strings, not bools, unlike IsActive; IsPickingStaging and
        /// IsReceivingStaging follow the same pattern.
        /// </summary>
        public string IsIssuanceStaging { get; set; }
        public string IsPickingStaging { get; set; }
        public string IsReceivingStaging { get; set; }
        public string UpdatedBy { get; set; }
        public string UpdatedDate { get; set; }
        public string Warehouse { get; set; }
        public string Zone { get; set; }
    }
}
