/*
 * Form model for a POS terminal record. Name, description and IP address are required text with
 * length caps, while the active flag and port number are plain values with no checks.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class PosTerminalModel
    {
        [Display(Name = "Terminal ID")]
        public int TerminalId { get; set; }

        [Display(Name = "Terminal Name")]
        [Required(ErrorMessage = "* Please enter terminal name.")]
        [MaxLength(45, ErrorMessage = "* Terminal Name cannot be more than 45 characters.")]
        public string TerminalName { get; set; }

        [Display(Name = "Terminal Description")]
        [Required(ErrorMessage = "* Please enter terminal description.")]
        [MaxLength(500, ErrorMessage = "* Terminal description cannot be more than 500 characters.")]
        public string TerminalDesc { get; set; }

        /// <summary>
        /// 45 characters is enough for the longest textual IPv6 form, an IPv4-mapped address.
        /// </summary>
        [Display(Name = "IP Address")]
        [Required(ErrorMessage = "* Please enter terminal ip address.")]
        [MaxLength(45, ErrorMessage = "* Terminal ip address cannot be more than 45 characters.")]
        public string IpAddress { get; set; }

        [Display(Name = "Is Active?")]
        public bool IsActive { get; set; }

        [Display(Name = "Port No")]
        public int PortNo { get; set; }
    }
}
