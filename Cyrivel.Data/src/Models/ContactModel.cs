/*
 * Carries name, e-mail, subject and message strings labelled with literal Display names; there are
 * no validation attributes, so null or empty values pass model validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ContactModel 
    {
        [Display(Name = "Name")]
        public string Name { get; set; }

        [Display(Name = "E-mail")]
        public string email { get; set; }

        [Display(Name = "Subject")]
        public string subject { get; set; }

        [Display(Name = "Message")]
        public string message { get; set; }
    }
}
