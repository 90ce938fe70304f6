/*
 * Holds one user account for forms and lists: identity, contact, group, warehouse and printer
 * choices, RFID tag, verification and reset state, sync times and audit fields, validated through
 * data annotation attributes with literal messages. Alongside sit display helpers: SelectLists for
 * dropdowns, code strings for list columns, entity references and view flags for unit cost, unit
 * price and user creation. SKUDetails carries the user-to-SKU mapping rows and UserLoginModel
 * reports a login attempt's outcome as separate flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Cyrivel.Data.Model;
using Cyrivel.Data;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations.Schema;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Security.Cryptography;

namespace Cyrivel.Data.Models
{
    public class UserModel 
    {
        /// <summary>
        /// Only SKU_Listing starts as an empty list; UserList, SKUList and SKUSelection stay null
        /// until a caller fills them.
        /// </summary>
        public UserModel()
        {
            this.SKU_Listing = new List<SKUDetails>();
		}

        public List<a_user> UserList { get; set; }

        public List<a_user_sku_map> SKUList { get; set; }
        public List<a_item_master> SKUSelection { get; set; }

        public List<SKUDetails> SKU_Listing { get; set; }

        #region Properties
        /* Handler for Server-side validation for HTML Data Annotations */
        [Display(Name = "User ID")]
        public int UserId { get; set; }

        [Display(Name = "Entity ID")]
        public int EntId { get; set; }

        /// <summary>
        /// MaxLength(20) means a 21-character username fails with this message.
        /// </summary>
        [Display(Name = "Username")]
        [Required(ErrorMessage = "* Please enter a username.")]
        [MaxLength(20, ErrorMessage = "* Username cannot be more than 20 characters.")]
        public string Username { get; set; }

        /// <summary>
        /// Only presence and length are checked here: up to 50 characters, and Required also
        /// rejects an empty or whitespace-only string.
        /// </summary>
        [Display(Name = "Password")]
        [Required(ErrorMessage = "* Password cannot be empty.")]
        [MaxLength(50, ErrorMessage = "* Password cannot be more than 50 characters.")]
        public string Password { get; set; }

        [Display(Name = "First Name")]
        [Required(ErrorMessage = "* Please enter first name.")]
        [MaxLength(50, ErrorMessage = "* First Name cannot be more than 50 characters.")]
        public string FirstName { get; set; }

        [Display(Name = "Last Name")]
        [Required(ErrorMessage = "* Please enter last name.")]
        [MaxLength(50, ErrorMessage = "* Last Name cannot be more than 50 characters.")]
        public string LastName { get; set; }

        [Display(Name = "Mobile Number")]
        [Required(ErrorMessage = "* Please enter mobile number.")]
        [MaxLength(20, ErrorMessage = "* Mobile Number cannot be more than 20 characters.")]
        public string MobileNo { get; set; }

        [Display(Name = "Email")]
        [Required(ErrorMessage = "* Please enter email.")]
        [MaxLength(50, ErrorMessage = "* Email cannot be more than 50 characters.")]
        public string Email { get; set; }

        /// <summary>
        /// Required never fails on this int, since it can't be null; an unset 0 passes the
        /// attribute.
        /// </summary>
        [Display(Name = "User Group")]
        [Required(ErrorMessage = "* Please select user group.")]
        public int UserGroupId { get; set; }

        [Display(Name = "Warehouse")]
        [Required(ErrorMessage = "* Please select warehouse.")]
        public int WhId { get; set; }

        /// <summary>
        /// Nullable, so having no default printer is stored as null rather than 0.
        /// </summary>
        [Display(Name = "Default Printer")]
        public int? PrinterId { get; set; }

        [Display(Name = "User Type")]
        [MaxLength(50, ErrorMessage = "* User Type cannot be more than 50 characters.")]
        public string UserType { get; set; }

        /// <summary>
        /// Limited to 24 characters; the content of the tag itself is not checked.
        /// </summary>
        [Display(Name = "User RFID Tag")]
        [MaxLength(24, ErrorMessage = "* User RFID Tag cannot be more than 24 characters.")]
        public string EpcTag { get; set; }

        [Display(Name = "Active User?")]
        public bool IsActive { get; set; }

        [Display(Name = "Created By")]
        public int CreatedBy { get; set; }

        [Display(Name = "Created Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? CreatedDate { get; set; }

        [Display(Name = "Updated By")]
        public int? UpdatedBy { get; set; }

        [Display(Name = "Updated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? UpdatedDate { get; set; }

        [Display(Name = "Deactivated By")]
        public int? DeactivatedBy { get; set; }

        [Display(Name = "Deactivated Date")]
        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? DeactivatedDate { get; set; }

        [Display(Name = "Department")]
        [MaxLength(50, ErrorMessage = "* Department cannot be more than 50 characters.")]
        public string Department { get; set; }

        /// <summary>
        /// These members carry no validation attributes, so form validation does not check them.
        /// </summary>
        public bool DivertServer { get; set; }

        public string ServerIP { get; set; }

        public bool IsVerified { get; set; }

        /// <summary>
        /// VerifyCode is an int, so a code with a leading zero can't keep that zero once stored
        /// here.
        /// </summary>
        public int VerifyCode { get; set; }

        public int ResetCount { get; set; }

        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? LastSyncBackend { get; set; }

        [DataType(DataType.Date)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
        public DateTime? LastSyncMobile { get; set; }

		/// <summary>
		/// ResetPwd, NeedReset and LastResetDate are independent members; nothing in this class
		/// keeps them consistent with each other.
		/// </summary>
		public string ResetPwd { get; set; }

		public bool NeedReset { get; set; }

		[DataType(DataType.Date)]
		[DisplayFormat(DataFormatString = "{0:dd-MM-yyyy}")]
		public DateTime? LastResetDate { get; set; }

		#endregion
		#region Data Context only
		public virtual a_entity a_entity { get; set; } //FK
        public virtual a_user_group a_user_group { get; set; } //FK
        public virtual a_warehouse a_warehouse { get; set; } //FK

        /// <summary>
        /// Separate from WhId and also required; the two are not tied together here, so whichever
        /// one a caller reads must be the one it filled.
        /// </summary>
        [Required(ErrorMessage = "Please select a warehouse")]
        [Display(Name = "Warehouse")]
        public int SelectedWarehouse { get; set; } //add-on for warehouse dropdown list

        

        //New super admin and admin function
        public SelectList EntityList { get; set; }
        public SelectList WarehouseList { get; set; }
        public SelectList UserGroupList { get; set; }
        public SelectList PrinterList { get; set; }

        //Usage: Temporary workaround for View list
        public string EntityCode { get; set; }
        public string WarehouseCode { get; set; }
        public string UserGroupCode { get; set; }
        public string PrinterCode { get; set; }

        public string UsernameCreated { get; set; }

        public string CD { get; set; }

        public string UsernameUpdated { get; set; }

        public string UD { get; set; }

        public string LRD { get; set; }

        public string UsernameDeactivated { get; set; }

        public string DD { get; set; }

        /// <summary>
        /// A single int, unlike SKUList and SKU_Listing, which carry many mappings.
        /// </summary>
        public int SKU { get; set; }

        /// <summary>
        /// Two pairs exist: AllowUnitCostView and AllowUnitPriceView carry display labels,
        /// EnableUnitCost and EnableUnitPrice do not; each flag is independent and defaults to
        /// false.
        /// </summary>
        [Display(Name = "Allow Unit Cost View?")]
        public bool AllowUnitCostView { get; set; }

        [Display(Name = "Active Unit Price View?")]
        public bool AllowUnitPriceView { get; set; }
        public bool EnableUnitCost { get; set; } //Page view restriction: ENABLE_UNIT_COST
        public bool EnableUnitPrice { get; set; } //Page view restriction: ENABLE_UNIT_PRICE
        public bool EnableCreateNewUserButton { get; set; }
        public bool EnableUploadNewUserTab { get; set; }
		#endregion
	}
	#region User SKU Mapping
	/// <summary>
	/// One user-to-SKU mapping row; ItemMasterId is a long while UserSKUMapId is an int.
	/// </summary>
	public class SKUDetails
    {
        public long ItemMasterId { get; set; }

        public string SKUCode { get; set; }

        public string SKUDescription { get; set; }

        public int UserSKUMapId { get; set; }

    }
	#endregion
	#region User Login
    /// <summary>
    /// Each flag defaults to false and User to null; the class records the outcome of a login
    /// attempt but does not enforce how the flags relate, so SuccessLogin must be set explicitly.
    /// </summary>
    public class UserLoginModel
    {
		public a_user User { get; set; }

        public Boolean SuccessLogin { get; set; }
        
        public Boolean HasUser { get; set; }

        public Boolean PasswordCorrect { get; set; }

        public Boolean TokenLocked { get; set; }

        public Boolean HasToken { get; set; }

        public string LoginMessage { get; set; }


    }
    #endregion
}
