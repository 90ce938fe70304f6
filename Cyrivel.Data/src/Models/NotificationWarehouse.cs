/*
 * Backs the notification-by-warehouse screens. NotificationV2Model carries one assignment's ids
 * plus three SelectList drop-downs and a recipient list. NotificationWarehouse is a display row
 * with names, codes and flags as text, and NotificationWarehouseRecipient lists users with an
 * optional approval level.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Cyrivel.Data.Model;
using System.Web;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Cyrivel.Data.Models
{
    public class NotificationV2Model
    {

        /// <summary>
        /// The empty constructor leaves RecipientList and the SelectLists null, so views must check
        /// them or the controller must fill them first.
        /// </summary>
        public NotificationV2Model()
        {

        }

        //primary key

        public int NotificationWarehouseId { get; set; }

        [Display(Name = "a_notification_name", ResourceType = typeof(Resources.Localization))]
        public int NotificationId { get; set; }

        [Display(Name = "a_warehouse_Code", ResourceType = typeof(Resources.Localization))]
        public int WarehouseId { get; set; }

        /// <summary>
        /// ApprovalLevel is nullable in all three classes, so null is kept distinct from level 0.
        /// </summary>
        public Nullable<int> ApprovalLevel { get; set; }

        [Display(Name = "IsActive", ResourceType = typeof(Resources.Localization))]
        public bool IsActive { get; set; }

        public SelectList NotificationList { get; set; }
        public SelectList WarehouseList { get; set; }
        public SelectList UserList { get; set; }

        /// <summary>
        /// UserId holds a single selection from UserList, while recipients travel in RecipientList.
        /// </summary>
        public int UserId { get; set; }


        public List<NotificationWarehouseRecipient> RecipientList { get; set; }



    }

    public class NotificationWarehouse
    {

        public int NotificationWarehouseId { get; set; }
        public int NotificationId { get; set; }
        public int WarehouseId { get; set; }

        public string NotificationName { get; set; }
        public string EntityCode { get; set; }
        public string WarehouseCode { get; set; }
        public Nullable<int> ApprovalLevel { get; set; }
        public string IsActive { get; set; }
        public string CreatedBy { get; set; }
        public string CreatedDate { get; set; }
    }

    public class NotificationWarehouseRecipient
    {
        public int NotificationWarehouseRecipientId { get; set; }
        public int UserId { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public int? ApprovalLevel { get; set; }
    }
}
