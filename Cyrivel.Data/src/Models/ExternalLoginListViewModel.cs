/*
 * View model that carries only the return URL for a list of external login options.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class ExternalLoginListViewModel
    {
        public string ReturnUrl { get; set; }
    }
}
