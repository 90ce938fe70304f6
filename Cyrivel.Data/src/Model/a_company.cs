/*
 * Holds one company record: scalar settings such as its code, name, licence fields, tag counters,
 * a daily time window and a long run of feature switches, plus audit ids and dates. It also holds
 * one collection per kind of dependent record. The constructor fills every collection with an
 * empty HashSet, so code can add children to a new instance without null checks. No member reads
 * or checks another field of the class, so any rule between its values must be kept by the code
 * that uses it.
 */
using System;
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_company
    {
        /// <summary>
        /// Each of the 43 collection properties starts as its own empty HashSet, so a new company
        /// reports Count 0 for every list instead of throwing on a null reference. A HashSet keeps
        /// a single entry when the same instance is added twice. The setters stay public, so a
        /// caller can still swap a set for another collection or for null.
        /// </summary>
        public a_company()
        {
            this.a_action = new HashSet<a_action>();
            this.a_bloom_status = new HashSet<a_bloom_status>();
            this.a_calendar = new HashSet<a_calendar>();
            this.a_company_ext = new HashSet<a_company_ext>();
            this.a_condition = new HashSet<a_condition>();
            this.a_currency = new HashSet<a_currency>();
            this.a_custom_field = new HashSet<a_custom_field>();
            this.a_customer = new HashSet<a_customer>();
            this.a_discrepancy = new HashSet<a_discrepancy>();
            this.a_dispose_reason = new HashSet<a_dispose_reason>();
            this.a_entity_group = new HashSet<a_entity_group>();
            this.a_grower = new HashSet<a_grower>();
            this.a_item_brand = new HashSet<a_item_brand>();
            this.a_item_color = new HashSet<a_item_color>();
            this.a_item_group = new HashSet<a_item_group>();
            this.a_item_master_summary = new HashSet<a_item_master_summary>();
            this.a_item_size = new HashSet<a_item_size>();
            this.a_item_sub_group = new HashSet<a_item_sub_group>();
            this.a_item_sub_group2 = new HashSet<a_item_sub_group2>();
            this.a_item_uom = new HashSet<a_item_uom>();
            this.a_misc_reason = new HashSet<a_misc_reason>();
            this.a_module = new HashSet<a_module>();
            this.a_notification = new HashSet<a_notification>();
            this.a_order = new HashSet<a_order>();
            this.a_pest_disease = new HashSet<a_pest_disease>();
            this.a_price_type = new HashSet<a_price_type>();
            this.a_printer = new HashSet<a_printer>();
            this.a_printing_template = new HashSet<a_printing_template>();
            this.a_qc_reason = new HashSet<a_qc_reason>();
            this.a_receiving = new HashSet<a_receiving>();
            this.a_region = new HashSet<a_region>();
            this.a_stat = new HashSet<a_stat>();
            this.a_stock_count = new HashSet<a_stock_count>();
            this.a_system_admin = new HashSet<a_system_admin>();
            this.a_system_layout = new HashSet<a_system_layout>();
            this.a_system_parameter = new HashSet<a_system_parameter>();
            this.a_user_group = new HashSet<a_user_group>();
            this.a_user_session = new HashSet<a_user_session>();
            this.a_user_token = new HashSet<a_user_token>();
            this.a_user_warehouse_map = new HashSet<a_user_warehouse_map>();
            this.a_vehicle = new HashSet<a_vehicle>();
            this.a_vendor = new HashSet<a_vendor>();
            this.a_write_off_reason = new HashSet<a_write_off_reason>();
        }
    
        /// <summary>
        /// A new instance starts with CompanyId 0 until a caller assigns it, so two unsaved
        /// companies cannot be told apart by this value.
        /// </summary>
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public string LicenseKey { get; set; }
        public string SystemLanguage { get; set; }
        public string ApkVersion { get; set; }
        public string Apk2Version { get; set; }
        /// <summary>
        /// RequireLicense, like every bool in the class, defaults to false. A freshly constructed
        /// company therefore has licensing, IsInternal and every Enable switch off until they are
        /// set.
        /// </summary>
        public bool RequireLicense { get; set; }
        public bool IsInternal { get; set; }
        public bool EnableTagControl { get; set; }
        /// <summary>
        /// TagCounter is an int, while the threshold and delay beside it are decimals and can hold
        /// fractions such as 0.5. The class sets no range or unit for any of the three.
        /// </summary>
        public int TagCounter { get; set; }
        public decimal TagCounterThreshold { get; set; }
        public decimal TagPrintDelay { get; set; }
        /// <summary>
        /// IsActive also defaults to false. Setting it alone leaves DeactivatedBy and
        /// DeactivatedDate unchanged, because the class links none of these fields.
        /// </summary>
        public bool IsActive { get; set; }
        /// <summary>
        /// CreatedBy and CreatedDate are non-nullable, so an instance that was never filled in
        /// carries 0 and DateTime.MinValue rather than null.
        /// </summary>
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        /// <summary>
        /// The update and deactivation pairs are nullable, so null marks a value that was never
        /// set. The created pair has no such marker.
        /// </summary>
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
        /// <summary>
        /// DbConnStr and IsSplitDb are independent fields, and the class sets no link between them.
        /// </summary>
        public string DbConnStr { get; set; }
        public bool IsSplitDb { get; set; }
        /// <summary>
        /// StartTime and EndTime default to TimeSpan.Zero. The class does not require StartTime to
        /// be earlier than EndTime, so a window that crosses midnight, such as 22:00 to 06:00, can
        /// be stored as it is.
        /// </summary>
        public TimeSpan StartTime { get; set; }
        public TimeSpan EndTime { get; set; }
        /// <summary>
        /// No flag depends on another inside this class. For example, EnableUnitCostEdit can be
        /// true while EnableUnitCost is false, and the same holds for the price pair.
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
        public bool IsPrinter2Active { get; set; }
        public bool CloudApp { get; set; }
        public bool EnableHistoryV2 { get; set; }
    
        /// <summary>
        /// The collections are typed as ICollection, so any collection type can be assigned,
        /// although the constructor supplies HashSet. They are virtual, so a derived type may
        /// override their accessors.
        /// </summary>
        public virtual ICollection<a_action> a_action { get; set; }
        public virtual ICollection<a_bloom_status> a_bloom_status { get; set; }
        public virtual ICollection<a_calendar> a_calendar { get; set; }
        public virtual ICollection<a_company_ext> a_company_ext { get; set; }
        public virtual ICollection<a_condition> a_condition { get; set; }
        public virtual ICollection<a_currency> a_currency { get; set; }
        public virtual ICollection<a_custom_field> a_custom_field { get; set; }
        public virtual ICollection<a_customer> a_customer { get; set; }
        public virtual ICollection<a_discrepancy> a_discrepancy { get; set; }
        public virtual ICollection<a_dispose_reason> a_dispose_reason { get; set; }
        public virtual ICollection<a_entity_group> a_entity_group { get; set; }
        public virtual ICollection<a_grower> a_grower { get; set; }
        public virtual ICollection<a_item_brand> a_item_brand { get; set; }
        public virtual ICollection<a_item_color> a_item_color { get; set; }
        public virtual ICollection<a_item_group> a_item_group { get; set; }
        public virtual ICollection<a_item_master_summary> a_item_master_summary { get; set; }
        public virtual ICollection<a_item_size> a_item_size { get; set; }
        public virtual ICollection<a_item_sub_group> a_item_sub_group { get; set; }
        public virtual ICollection<a_item_sub_group2> a_item_sub_group2 { get; set; }
        public virtual ICollection<a_item_uom> a_item_uom { get; set; }
        public virtual ICollection<a_misc_reason> a_misc_reason { get; set; }
        public virtual ICollection<a_module> a_module { get; set; }
        public virtual ICollection<a_notification> a_notification { get; set; }
        public virtual ICollection<a_order> a_order { get; set; }
        public virtual ICollection<a_pest_disease> a_pest_disease { get; set; }
        public virtual ICollection<a_price_type> a_price_type { get; set; }
        public virtual ICollection<a_printer> a_printer { get; set; }
        public virtual ICollection<a_printing_template> a_printing_template { get; set; }
        public virtual ICollection<a_qc_reason> a_qc_reason { get; set; }
        public virtual ICollection<a_receiving> a_receiving { get; set; }
        public virtual ICollection<a_region> a_region { get; set; }
        public virtual ICollection<a_stat> a_stat { get; set; }
        public virtual ICollection<a_stock_count> a_stock_count { get; set; }
        public virtual ICollection<a_system_admin> a_system_admin { get; set; }
        public virtual ICollection<a_system_layout> a_system_layout { get; set; }
        public virtual ICollection<a_system_parameter> a_system_parameter { get; set; }
        public virtual ICollection<a_user_group> a_user_group { get; set; }
        public virtual ICollection<a_user_session> a_user_session { get; set; }
        public virtual ICollection<a_user_token> a_user_token { get; set; }
        public virtual ICollection<a_user_warehouse_map> a_user_warehouse_map { get; set; }
        public virtual ICollection<a_vehicle> a_vehicle { get; set; }
        public virtual ICollection<a_vendor> a_vendor { get; set; }
        public virtual ICollection<a_write_off_reason> a_write_off_reason { get; set; }
    
        /// <summary>
        /// The three a_user references are separate properties. The class ties none of them to
        /// CreatedBy, UpdatedBy or DeactivatedBy, so setting a reference leaves the int ids
        /// unchanged, and the reverse also holds.
        /// </summary>
        public virtual a_user a_user { get; set; }
        public virtual a_user a_user1 { get; set; }
        public virtual a_user a_user2 { get; set; }
    }
}
