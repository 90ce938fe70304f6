/*
 * Plain record tying a ConfigName to an RfidStationId, with one nullable slot per value type; the
 * class does not fill or check any of these slots.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_rfid_settings
    {
        public int ConfigId { get; set; }

        public int RfidStationId { get; set; }
        public string ConfigName { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
    }
}
