/*
 * Holds the detail lines and serials of one miscellaneous document for display, with both lists
 * starting empty. Detail lines carry ordered and received quantities as decimals, and serials
 * carry a quantity in UomCode and another in BaseUom.
 */
using System.Collections.Generic;
using System.Web;


namespace Cyrivel.Data.Models
{
    public class MiscellaneousModel
    {
        /// <summary>
        /// These are public fields rather than properties, which binders and serializers that work
        /// on properties, such as System.Text.Json by default, skip.
        /// </summary>
        public List<MiscellaneousDetails> detailsList = new List<MiscellaneousDetails>();
        public List<MiscellaneousSerials> serialsList = new List<MiscellaneousSerials>();

        public MiscellaneousModel()
        {
            this.detailsList = new List<MiscellaneousDetails>();
            this.serialsList = new List<MiscellaneousSerials>();

        }

    }

    public class MiscellaneousDetails
    {
        public long MiscDetailId { get; set; }
        public int ItemMasterId { get; set; }
        public string Code { get; set; }   
        public string Description { get; set; }
        public string UomCode { get; set; }
        public decimal Qty { get; set; }
        public decimal ReceviedQty { get; set; }
        public string ReceivedDate { get; set; }
        public bool IsCancelled { get; set; }
    }


    public class MiscellaneousSerials
    {
        public string Serial { get; set; }
        public string SkuCode { get; set; }
        public string Description { get; set; }
        public string BinCode { get; set; }
        public string UomCode { get; set; }
        public decimal Qty { get; set; }

        public string BaseUom { get; set; }
        /// <summary>
        /// BaseQty sits beside Qty with no conversion here, so both must be set.
        /// </summary>
        public decimal BaseQty { get; set; }
        public string CreatedDate { get; set; }
        public string IsReceived { get; set; }


    }

}
