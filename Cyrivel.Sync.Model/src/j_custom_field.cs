/*
 * Plain record naming a custom field group per company and Database string, with an on/off switch;
 * j_custom_field_detail rows hang off it by CustomFieldId.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Sync.Model
{
    public class j_custom_field
    {
        public j_custom_field()
        {
        }

        public int CustomFieldId { get; set; }
        public int CompanyId { get; set; }
        public string Database { get; set; }
        public string Description { get; set; }
        public bool EnableCustomField { get; set; }
    }
}
