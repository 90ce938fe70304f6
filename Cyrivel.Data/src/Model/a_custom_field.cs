/*
 * Holds one custom-field definition for a company, with a Database string, a description and its
 * own EnableCustomField flag. That flag is separate from the company flag of the same name. The
 * definition starts with an empty set of a_custom_field_detail entries.
 */
using System.Collections.Generic;
using Cyrivel.Data.Model;

namespace Cyrivel.Data.Model
{
    public class a_custom_field
    {
        public a_custom_field()
        {
            this.a_custom_field_detail = new HashSet<a_custom_field_detail>();
        }
    
        public int CustomFieldId { get; set; }
        public int CompanyId { get; set; }
        public string Database { get; set; }
        public string Description { get; set; }
        public bool EnableCustomField { get; set; }
    
        public virtual a_company a_company { get; set; }
        public virtual ICollection<a_custom_field_detail> a_custom_field_detail { get; set; }
    }
}
