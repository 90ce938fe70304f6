/*
 * Data shapes for RFID reader setup and vehicle routes. A reader record owns a list of per-antenna
 * configuration rows. RouteModel carries DataAnnotations rules that model validation checks
 * against posted values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Web;

namespace Cyrivel.Data.Models
{
    public class RfidReaderModel
    {
        public RfidReaderModel()
        {
            // Config starts as an empty list, so a reader with no antenna rows can be enumerated
            // or added to without a null check. The public setter can still replace it or set it
            // to null.
            this.Config = new List<RfidReaderCfgModel>();
        }

        public int RfidReaderId { get; set; }
        public string ReaderName { get; set; }
        public string Description { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public int Buffer { get; set; }

        public List<RfidReaderCfgModel> Config { get; set; }
    }

    public class RfidReaderCfgModel
    {
        public int RfidReaderCfgId { get; set; }
        public int AntNo { get; set; }
        public double RSSI { get; set; }
        public int Mode { get; set; }
        public int SeenCount { get; set; }
        public int Power { get; set; }
        public int TagHoldSec { get; set; }
    }

    public class RouteModel
    {
        public int RouteId { get; set; }

        [Display(Name = "Vehicle")]
        [Required(ErrorMessage = "* Please select Vehicle.")]
        public int VehicleId { get; set; }

        [Display(Name = "Remark")]
        public string Remarks { get; set; }

        [Display(Name = "From Date")]
        [Required(ErrorMessage = "* Please input From Date.")]
        public DateTime FromDate { get; set; }

        [Display(Name = "To Date")]
        [Required(ErrorMessage = "* Please input To Code.")]
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Required fails only when the array is null. An empty array passes this attribute.
        /// </summary>
        [Display(Name = "Location")]
        [Required(ErrorMessage = "* Please input Location.")]
        public int[] ValidID { get; set; }
    }

}
