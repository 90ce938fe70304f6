/*
 * Plain record for one field inside a custom field group, linked by CustomFieldId; the ext records
 * store values against its CustomFieldDetailId.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_custom_field_detail
    {
        public j_custom_field_detail()
        {
        }

        public int CustomFieldDetailId { get; set; }
        public int CustomFieldId { get; set; }
        public string FieldName { get; set; }
        public bool PreventDeactivate { get; set; }
        /// <summary>
        /// A bare int with no enum in this class, so any integer fits and nothing here checks it.
        /// </summary>
        public int FieldType { get; set; }
        public bool IsCompulsory { get; set; }
        public bool ToDisplay { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public Nullable<int> UpdatedBy { get; set; }
        public Nullable<System.DateTime> UpdatedDate { get; set; }
        public Nullable<int> DeactivatedBy { get; set; }
        public Nullable<System.DateTime> DeactivatedDate { get; set; }
    }
}
