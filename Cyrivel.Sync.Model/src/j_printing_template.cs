/*
 * Plain data record for one printing template per CompanyId and Code, holding template text, an
 * alternate template, EPC settings, and active and audit fields; nothing here checks that Code is
 * unique.
 */
using System;

namespace Cyrivel.Sync.Model
{
    public class j_printing_template
    {

        public j_printing_template()
        {
        }

        public int PrintingTemplateId { get; set; }
        public int CompanyId { get; set; }
        public string Code { get; set; }
        public string Template { get; set; }
        public string AlternateTemplate { get; set; }
        public string EPCPrefix { get; set; }
        public string EPCRef { get; set; }
        /// <summary>
        /// Plain int with no range check; it is 0 when unset.
        /// </summary>
        public int EPCDigit { get; set; }
        public bool IsActive { get; set; }
        public int CreatedBy { get; set; }
        public DateTime CreatedDate { get; set; }
        public int? UpdatedBy { get; set; }
        public DateTime? UpdatedDate { get; set; }
        public int? DeactivatedBy { get; set; }
        public DateTime? DeactivatedDate { get; set; }
    }
}
