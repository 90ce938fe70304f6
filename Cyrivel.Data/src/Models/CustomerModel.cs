/*
 * Holds a customer for create, edit and listing screens: validated, localized fields for company,
 * code and description, audit dates and users, group and address lines, plus a CustomField object
 * and lists of a_customer objects and text-only customer rows. The constructor creates the
 * CustomField and both lists, so none of them is null on a new model. Each customer row also
 * creates its own CustomField, so every row can be read the same way as the model.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Resources;

namespace Cyrivel.Data.Models
{
    public class CustomerModel
    {
        public CustomerModel()
        {
            CustomField = new CustomField();
            Customer = new List<a_customer>();
            CustomerListing = new List<customer>();
        }

        public CustomField CustomField { get; set; }
        public List<customer> CustomerListing { get; set; }
        public List<a_customer> Customer { get; set; }

        public int CustomerId { get; set; }

        [Display(Name = "a_company_Name", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_company_Name_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }

        /// <summary>
        /// Code and Description are each required and capped at 100 characters; by default Required
        /// also rejects empty or whitespace-only text, so a code made only of spaces fails.
        /// </summary>
        [Display(Name = "a_customer_Code", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_customer_Code_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_customer_Code_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Code { get; set; }

        [Display(Name = "a_customer_Description", ResourceType = typeof(Resources.Localization))]
        [Required(ErrorMessageResourceName = "a_customer_Description_E1", ErrorMessageResourceType = typeof(Resources.Localization))]
        [MaxLength(100, ErrorMessageResourceName = "a_customer_Description_E2", ErrorMessageResourceType = typeof(Resources.Localization))]
        public string Description { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        /// <summary>
        /// The dd-MM-yyyy format affects display only, since ApplyFormatInEditMode is not set; edit
        /// fields use the default date rendering.
        /// </summary>
        [Display(Name = "CreatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }

        /// <summary>
        /// Like the other audit IDs this is nullable, so a record can be shown with no creating
        /// user.
        /// </summary>
        [Display(Name = "CreatedBy", ResourceType = typeof(Resources.Localization))]

        public int? CreatedBy { get; set; }

        [Display(Name = "UpdatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = "UpdatedBy", ResourceType = typeof(Resources.Localization))]
        public int? UpdatedBy { get; set; }

        [Display(Name = "DeactivatedDate", ResourceType = typeof(Resources.Localization))]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "DeactivatedBy", ResourceType = typeof(Resources.Localization))]
        public int? DeactivatedBy { get; set; }

        //For display
        public string CD { get; set; }
        public string usernameCreated { get; set; }
        public string UD { get; set; }
        public string usernameUpdated { get; set; }
        public string DD { get; set; }
        public string usernameDeactivated { get; set; }
        /// <summary>
        /// The group is held twice, CustomerGroupId as the editable value and CustomerGroup as
        /// text; nothing here keeps the two in step.
        /// </summary>
        [Display(Name = "Customer Group")]
        public int CustomerGroupId { get; set; }
        public string CustomerGroup { get; set; }
        /// <summary>
        /// The three address lines carry only display labels, with no Required or length limits, so
        /// any of them may be null or of any length.
        /// </summary>
        [Display(Name = "Address Line 1")]
        public string AddressLine1 { get; set; }
        [Display(Name = "Address Line 2")]
        public string AddressLine2 { get; set; }
        [Display(Name = "Address Line 3")]
        public string AddressLine3 { get; set; }

        public virtual a_company a_company { get; set; }
    }

    public class customer
    {
        public customer()
        {
            // Each row creates its own CustomField, so rows never share one instance and a view
            // can read it without a null check.
            CustomField = new CustomField();
        }
        public int CustomerId { get; set; }
        public string Code { get; set; }
        public string CustomerGroup { get; set; }
        public string Description { get; set; }
        public string Company { get; set; }
        /// <summary>
        /// IsActive is a string here, unlike the bool on CustomerModel, so the row carries display
        /// text.
        /// </summary>
        public string IsActive { get; set; }
        public CustomField CustomField { get; set; }

    }
}
