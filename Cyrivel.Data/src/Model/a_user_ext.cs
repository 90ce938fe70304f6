/*
 * Stores one custom-field value for a user, keyed by the user id and the custom field detail id.
 * Separate nullable slots hold a string, decimal, date-time or boolean value.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_user_ext
    {
        public int UserExtId { get; set; }
        public int UserId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_user a_user { get; set; }
    }
}
