/*
 * Plain custom-field value row for a UserId and CustomFieldDetailId, with nullable string,
 * decimal, date and boolean slots that the class leaves unchecked.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Sync.Model
{
    public class j_user_ext
    {
        public int UserExtId { get; set; }

        public int UserId { get; set; }

        public int CustomFieldDetailId { get; set; }
        public string StringValue { get; set; }
        public decimal? IntValue { get; set; }
        public DateTime? DateTimeValue { get; set; }
        public bool? BitValue { get; set; }
    }
}
