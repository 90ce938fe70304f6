/*
 * Pairs a user with a company and an email address; only UserId carries a validation attribute.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class EmailMapModel
    {

        [Required(ErrorMessage = "* A value is required.")]
        public int UserId { get; set; }
        public int CompanyId { get; set; }
        public string CompanyName { get; set; }
        public string UserName { get; set; }
        public string EmailAddress { get; set; }

    }
}
