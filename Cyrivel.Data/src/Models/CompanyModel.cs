/*
 * Holds a company's edit form: its identity and audit fields, the working-hours start and end, and
 * a block of bool switches that turn company-wide features on or off. Labels and messages are
 * fixed English strings, not Localization keys. The constructor creates only SystemParameterList;
 * every other field keeps its default until assigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class CompanyModel
    {
        public CompanyModel()
        {
            // Starting with an empty list lets the parameters be enumerated on a new model without
            // a null check.
            this.SystemParameterList = new List<SystemParameterList>();
        }
        public List<SystemParameterList> SystemParameterList { get; set; }
        public int CustomerId { get; set; }

        /// <summary>
        /// CompanyId is an int, so Required cannot fail on an unset 0; Name below does fail when
        /// null or empty.
        /// </summary>
        [Display(Name = "Company")]
        [Required(ErrorMessage = "* Please enter Company")]
        public int CompanyId { get; set; }


        [Display(Name = "Company Name")]
        [Required(ErrorMessage = "* Please enter Company Name")]
        public string Name { get; set; }

        [Display(Name = "Active?")]
        public bool IsActive { get; set; }

        [Display(Name = "Created Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> CreatedDate { get; set; }

        [Display(Name = "Created By")]
        public Nullable<int> CreatedBy { get; set; }

        /// <summary>
        /// Hours and minutes are kept as separate ints, with StartTimeString and EndTimeString
        /// holding a text form beside them. Nothing here checks ranges, so values such as 25 or 61
        /// pass.
        /// </summary>
        public int Starthour { get; set; }
        public int Startmin { get; set; }
        public int Endhour { get; set; }

        public int Endmin { get; set; }

        public string StartTimeString { get; set; }
        public string EndTimeString { get; set; }

        [Display(Name = "Updated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> UpdatedDate { get; set; }


        [Display(Name = "Updated By")]
        public Nullable<int> UpdatedBy { get; set; }

        [Display(Name = "Deactivated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public Nullable<System.DateTime> DeactivatedDate { get; set; }

        [Display(Name = "Deactivated By")]
        public Nullable<int> DeactivatedBy { get; set; }
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }

        /// <summary>
        /// Each switch from here down is a non-nullable bool, so a switch that is never set reads
        /// as false, meaning off. A checkbox left unticked also binds as false.
        /// </summary>
        [Display(Name = "Enable Custom Field")]
        public bool enableCustomField { get; set; }
        [Display(Name = "Enable RFID")]
        public bool enableRFID { get; set; }

        [Display(Name = "Enable ST Pallet Scan")]
        public bool enableSTPalletScan { get; set; }

        [Display(Name = "Enable Debug Mode")]
        public bool enableDebugMode { get; set; }

        [Display(Name = "Enable Transfer Auto Approval")]
        public bool enableTransferAutoApproval { get; set; }

        [Display(Name = "Enable Order Stock Validation")]
        public bool enableOrderStockValidation { get; set; }

        [Display(Name = "Enable T Order Stock Validation")]
        public bool enableTOrderStockValidation { get; set; }

        [Display(Name = "Enable Direct Issue")]
        public bool enableDirectIssue { get; set; }

        [Display(Name = "Enable Direct Return")]
        public bool enableDirectReturn { get; set; }

        [Display(Name = "Enable FIFO Picking Validation")]
        public bool enableFIFOPickingValidation { get; set; }

        [Display(Name = "Enable Order Stock Block")]
        public bool enableOrderStockBlock { get; set; }

        [Display(Name = "Enable T Order Stock Block")]
        public bool enableTOrderStockBlock { get; set; }

        [Display(Name = "Enable User SKU Checking")]
        public bool enableUserSKUchecking { get; set; }

        [Display(Name = "Enable No Quantity Disposal")]
        public bool enableNoQtyDisposal { get; set; }

        [Display(Name = "Enable Space Utilization")]
        public bool enableSpaceUtilization { get; set; }

        [Display(Name = "Enable Raw Data DB Updating")]
        public bool enableRawDataDbUpdating { get; set; }

        [Display(Name = "Enable Proof Of Delivery")]
        public bool enableProofOfDelivery { get; set; }

        [Display(Name = "Enable Unit Cost")]
        public bool enableUnitCost { get; set; }
        /// <summary>
        /// The Edit switches are separate bools, so they can be true while enableUnitCost or
        /// enableUnitPrice is false; nothing in this model ties them together.
        /// </summary>
        [Display(Name = "Enable Unit Cost Edit")]
        public bool enableUnitCostEdit { get; set; }

        [Display(Name = "Enable Unit Price")]
        public bool enableUnitPrice { get; set; }

        [Display(Name = "Enable Unit Price Edit")]
        public bool enableUnitPriceEdit { get; set; }

        [Display(Name = "Enable Customer SKU")]
        public bool enableCustomerSku { get; set; }

        [Display(Name = "Enable UOM Conversion")]
        public bool enableUomConversion { get; set; }

    }
}
