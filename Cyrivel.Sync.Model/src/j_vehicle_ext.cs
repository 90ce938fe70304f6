/*
 * Plain custom-field value row for a VehicleId and CustomFieldDetailId, with nullable string,
 * decimal, date and boolean slots that the class does not check.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_vehicle_ext
    {
        public int VehicleExtId { get; set; }

        public int VehicleId { get; set; }

        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
    }
}
