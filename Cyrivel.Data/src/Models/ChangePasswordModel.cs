/*
 * Validates a password change entirely through data annotations: all three fields are required,
 * the new and confirmation values need at least five characters, and the confirmation must equal
 * the new password.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ChangePasswordModel
    {
        [Required(ErrorMessage = "* A value is required.")]
        [Display(Name = "Old Password")]
        public string OldPassword { get; set; }

        [Required(ErrorMessage = "* A value is required.")]
        [Display(Name = "New Password")]
        [MinLength(5, ErrorMessage = "* Value cannot be less than 5 characters.")]
        public string NewPassword { get; set; }

        /// <summary>
        /// Compare checks the two values for exact equality, so "abcde" against "abcdE" fails;
        /// "abcd" fails MinLength first because it has four characters.
        /// </summary>
        [Required(ErrorMessage = "* A value is required.")]
        [Display(Name = "Confirm Password")]
        [MinLength(5, ErrorMessage = "* Value cannot be less than 5 characters.")]
        [Compare("NewPassword", ErrorMessage = "* The new password and confirmation password do not match.")]
        public string ConfPassword { get; set; }
    }
}
