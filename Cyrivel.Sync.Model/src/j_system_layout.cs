/*
 * Plain named setting per CompanyId, with Name identifying it and the value held in one of four
 * nullable typed slots that the class does not validate.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_system_layout
    {
        public int SystemLayoutId { get; set; }

        public int CompanyId { get; set; }

        public string Name { get; set; }

        public string StringValue { get; set; }

        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
    }
}
