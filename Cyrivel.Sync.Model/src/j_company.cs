/*
 * Plain record for a company and its settings: identity, licence data, tag counter values, a
 * working time window, a database connection string with a split-database flag, and a long run of
 * feature switches.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_company
    {
        public j_company()
        {
        }

        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string LicenseKey { get; set; }
        public string SystemLanguage { get; set; }
        public string ApkVersion { get; set; }
        public bool RequireLicense { get; set; }
        public bool IsInternal { get; set; }
        public bool EnableTagControl { get; set; }
        /// <summary>
        /// TagCounter is an int while TagCounterThreshold and TagPrintDelay are decimals, so any
        /// comparison of the counter with the threshold promotes the int to decimal.
        /// </summary>
        public int TagCounter { get; set; }
        public decimal TagCounterThreshold { get; set; }
        public decimal TagPrintDelay { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// Stored as a plain string next to IsSplitDb; no check is made that it is set when
        /// IsSplitDb is true.
        /// </summary>
        public string DbConnStr { get; set; }
        public bool IsSplitDb { get; set; }
        /// <summary>
        /// StartTime and EndTime are TimeSpan values, both zero by default; nothing requires
        /// StartTime to come before EndTime, so a window such as 22:00 to 06:00 crossing midnight
        /// is storable as is.
        /// </summary>
        public System.TimeSpan StartTime { get; set; }
        public System.TimeSpan EndTime { get; set; }
        /// <summary>
        /// Each Enable flag is a plain bool defaulting to false; pairs such as EnableUnitCost and
        /// EnableUnitCostEdit are independent, so an edit flag may be true while its base flag is
        /// false.
        /// </summary>
        public bool EnableCustomField { get; set; }
        public bool EnableRFID { get; set; }
        public bool EnableSTPalletScan { get; set; }
        public bool EnableDebugMode { get; set; }
        public bool EnableTransferAutoApproval { get; set; }
        public bool EnableOrderStockValidation { get; set; }
        public bool EnableTOrderStockValidation { get; set; }
        public bool EnableOrderStockBlock { get; set; }
        public bool EnableTOrderStockBlock { get; set; }
        public bool EnableDirectIssue { get; set; }
        public bool EnableDirectReturn { get; set; }
        public bool EnableFIFOPickingValidation { get; set; }
        public bool EnableUserSKUChecking { get; set; }
        public bool EnableNoQtyDisposal { get; set; }
        public bool EnableSpaceUtilization { get; set; }
        public bool EnableRawDataDbUpdating { get; set; }
        public bool EnableProofOfDelivery { get; set; }
        public bool EnableUnitCost { get; set; }
        public bool EnableUnitCostEdit { get; set; }
        public bool EnableUnitPrice { get; set; }
        public bool EnableUnitPriceEdit { get; set; }
        public bool EnableIntegration { get; set; }
        public bool EnableCustomerSku { get; set; }
        public bool EnableUOMConversion { get; set; }
        public bool EnableWarehouseSku { get; set; }
    }
}
