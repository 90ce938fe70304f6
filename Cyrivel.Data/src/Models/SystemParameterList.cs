/*
 * A flat row for one system parameter: Type is an int beside four typed value slots (string,
 * decimal, date and bool), and the nullable slots stay null when unused.
 */
using System;
using System.Data.Entity.Validation;

namespace Cyrivel.Data.Models
{
    public class SystemParameterList
    {
        public int SystemParameterId { get; set; }
        public int CompanyId { get; set; }
        public string Name { get; set; }
        public int Type { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? dateTimeValue { get; set; }
        public bool? bitValue { get; set; }
    }
}
