/*
 * Carries one consignment note between forms and views: the editable fields of a single note with
 * their validation and display labels, plus a list of text-only rows for showing many notes at
 * once. The constructor fills that row list, so a new model never holds a null list. Checks come
 * only from the property attributes, and nothing here compares one field against another.
 */
using Cyrivel.Data.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ConsignmentModel
    {
        public ConsignmentModel()
        {
            // Starting with an empty list lets a view loop over Records on a fresh model without a
            // null check.
            Records = new List<indexModel>();
        }
        public List<indexModel> Records { get; set; }

        [Display(Name = "Note ID")]
        public int NoteId { get; set; }

        [Display(Name = "Company")]
        public int CompanyId { get; set; }

        /// <summary>
        /// Required rejects null, empty and whitespace-only text by default, and MaxLength rejects
        /// anything over 50 characters, so a 51-character number fails while exactly 50 passes.
        /// </summary>
        [Display(Name = "Document No")]
        [Required(ErrorMessage = "* Please input Document No")]
        [MaxLength(50, ErrorMessage = "* Document No cannot be more than 50 characters.")]
        public string DocNo { get; set; }

        [Display(Name = "Remark")]
        public string Remarks { get; set; }

        [Display(Name = "Origin")]
        public int OrignLocId { get; set; }

        [Display(Name = "Destination")]
        [Required(ErrorMessage = "* Please select Destination location")]
        public int DestLocId { get; set; }

        [Display(Name = "Drop Off Point")]
        public int DropOffId { get; set; }

        /// <summary>
        /// Required on an array fails only when the array is null; an empty array still passes, so
        /// these attributes do not demand at least one ID.
        /// </summary>
        [Display(Name = "Serial ID")]
        [Required(ErrorMessage = "* Please input Serial ID")]
        public int[] ValidID { get; set; }

        [Display(Name = "Current Location")]
        public int CurrentLocId { get; set; }

        [Display(Name = "Issued Date")]
        public DateTime IssuedDate { get; set; }

        [Display(Name = "Issued By")]
        public int IssuedBy { get; set; }

        [Display(Name = "Delivered?")]
        public bool Delivered { get; set; }

        /// <summary>
        /// Delivery, loading and drop each pair a nullable date with a nullable user ID, separate
        /// from the Delivered and Assigned flags; nothing in this type ties a flag to its date.
        /// </summary>
        [Display(Name = "Delivered Date")]
        public DateTime? DeliveredDate { get; set; }

        [Display(Name = "Delivered By")]
        public int? DeliveredBy { get; set; }

        [Display(Name = "Loaded?")]
        public bool Assigned { get; set; }

        [Display(Name = "Loaded Date")]
        public DateTime? AssignedDate { get; set; }

        [Display(Name = "Loaded By")]
        public int? AssignedBy { get; set; }

        [Display(Name = "Drop Date")]
        public DateTime? DropDate { get; set; }

        [Display(Name = "Drop By")]
        public int? DropBy { get; set; }

        [Display(Name = "Type")]
        public string Type { get; set; }

        [Display(Name = "Status")]
        public int Status { get; set; }

        [Display(Name = "Cancelled?")]
        public bool IsCancelled { get; set; }

        [Display(Name = "Serial ID")]
        public string Seriald { get; set; }

        public Boolean isHQ { get; set; }
    }

    public class indexModel
    {
        /// <summary>
        /// Every row field is text, so values reach this type already formatted; Items starts empty
        /// so it can be looped over like Records.
        /// </summary>
        public indexModel()
        {
            Items = new List<string>();
        }
        public int NoteId { get; set; }
        public string DocNo { get; set; }
        public string Origin { get; set; }
        public string Destination { get; set; }
        public string DropOff { get; set; }
        public string Type { get; set; }
        public string Loaded { get; set; }
        public string Delivered { get; set; }
        public string Cancelled { get; set; }
        public string Created { get; set; }
        public List<string> Items { get; set; }
    }

}
