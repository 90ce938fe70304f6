/*
 * Two classes with identical members describe one serial-numbered line: serial and item master
 * references, code, description, decimal quantities shown without decimals, regrade targets, batch
 * number and a spare string.
 */
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    public class Serial_Details
    {

        public long? SerialID { get; set; }
        public int itemMasterID { get; set; }

        public string SerialNo { get; set; }
        public string Code { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// N0 shows the decimal with group separators and no fraction digits, so 2.4 appears as 2;
        /// ApplyFormatInEditMode makes edit fields show the same rounded text.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal ReceivedQty { get; set; }
        public string RegradedSerial { get; set; }
        public string RegradedItemMasterCode { get; set; }
        public string BatchNo { get; set; }
        public string ReservedString { get; set; }
    }
	
	/// <summary>
	/// Same members as Serial_Details but a distinct type, so neither converts to the other and a
	/// change to one must be repeated in the other by hand.
	/// </summary>
	public class Packing_Serial_Details
    {

        public long? SerialID { get; set; }
        public int itemMasterID { get; set; }

        public string SerialNo { get; set; }
        public string Code { get; set; }

        public string Description { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }

        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal ReceivedQty { get; set; }
        public string RegradedSerial { get; set; }
        public string RegradedItemMasterCode { get; set; }
        public string BatchNo { get; set; }
        public string ReservedString { get; set; }
    }
}
