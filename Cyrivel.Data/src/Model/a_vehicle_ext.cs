/*
 * Stores one custom-field value for a vehicle, keyed by the vehicle id and the custom field detail
 * id. Nullable decimal, date-time and boolean slots sit beside a string slot.
 */
namespace Cyrivel.Data.Model
{
    using System;
    
    public partial class a_vehicle_ext
    {
        public int VehicleExtId { get; set; }
        public int VehicleId { get; set; }
        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public Nullable<decimal> IntValue { get; set; }
        public Nullable<System.DateTime> DateTimeValue { get; set; }
        public Nullable<bool> BitValue { get; set; }
    
        public virtual a_custom_field_detail a_custom_field_detail { get; set; }
        public virtual a_vehicle a_vehicle { get; set; }
    }
}
