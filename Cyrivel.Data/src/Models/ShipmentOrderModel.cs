/*
 * Shapes a shipment order for entry and display. The header holds vendor, delivery address and
 * contact text, along with status, picker and requirement time. Two line lists hold the ordered
 * lines and the picked serials. Flat fields at the end hold one line's values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Cyrivel.Data.Models
{
    /// <summary>
    /// One ordered line. Quantity is an int, so fractional amounts cannot be held, unlike the
    /// decimal quantities in the search models.
    /// </summary>
    public class ShipmentOrderDetailModel
    {
        public ShipmentOrderDetailModel() { }

        public long ShipmentId { get; set; }
        public long ShipmentOrderDtlId { get; set; }
        public string DeliveryOrder { get; set; }
        public int ItemNo { get; set; }
        public long StockId { get; set; }
        public string MMNumber { get; set; }
        public string Description { get; set; }
        public string Plant { get; set; }
        public long UomId { get; set; }
        public string UOM { get; set; }
        public int Quantity { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// One picked unit, keyed by ItemSerial. It carries the same descriptive columns as an ordered
    /// line but no numeric ids.
    /// </summary>
    public class ShipmentOrderDetailPickedModel
    {
        public ShipmentOrderDetailPickedModel() { }

        public string ItemSerial { get; set; }
        public string DeliveryOrder { get; set; }
        public int ItemNo { get; set; }
        public string MMNumber { get; set; }
        public string Description { get; set; }
        public string UOM { get; set; }
        public int Quantity { get; set; }
        public string Status { get; set; }
    }

    public class ShipmentOrderModel
    {
        /// <summary>
        /// Both line lists start empty, so a new order can be rendered or added to before any line
        /// exists.
        /// </summary>
        public ShipmentOrderModel()
        {
            ShipmentOrderDetails = new List<ShipmentOrderDetailModel>();
            PickedDetails = new List<ShipmentOrderDetailPickedModel>();
        }

        public long TargetShipmentId { get; set; }
        public long ShipmentId { get; set; }
        public int LocationId { get; set; }
        public string ShipmentNo { get; set; }
        public DateTime CreatedAt { get; set; }

        [Required(ErrorMessage = "* Please select the Vendor.")]
        public long VendorId { get; set; }
        public string Vendor { get; set; }
        public string VendorDeliveryAddress1 { get; set; }
        public string VendorDeliveryAddress2 { get; set; }
        public string VendorDeliveryAddress3 { get; set; }
        public string VendorDeliveryAddress4 { get; set; }
        public string VendorSiteInfo { get; set; }
        public string VendorContactNo1 { get; set; }
        public string VendorContactNo2 { get; set; }

        public string Status { get; set; }
        public string PickerId { get; set; }
        public string PickerName { get; set; }

        public string Region { get; set; }
        /// <summary>
        /// The display format renders two-digit day and month, a four-digit year and a 24-hour
        /// clock with seconds. RequirementDateTimeText is a separate string that nothing here keeps
        /// in step.
        /// </summary>
        [DataType(DataType.DateTime)]
        [DisplayFormat(DataFormatString = "{0:dd-MM-yyyy HH:mm:ss}")]
        public DateTime? RequirementDateTime { get; set; }
        public string RequirementDateTimeText { get; set; }



        public List<ShipmentOrderDetailModel> ShipmentOrderDetails { get; set; }
        public List<ShipmentOrderDetailPickedModel> PickedDetails { get; set; }


        public long ShipmentDtlId { get; set; }
        public string DeliveryNo { get; set; }

        /// <summary>
        /// The Numeric attribute from the DataAnnotationsExtensions library reports this message
        /// when the posted value is not numeric.
        /// </summary>
        [DataAnnotationsExtensions.Numeric(ErrorMessage = "* Value must be a number.")]
        public int ItemNo { get; set; }
        /// <summary>
        /// StockId and UomId are int here but long in ShipmentOrderDetailModel. Copying them from
        /// this model into a detail line widens implicitly, but the reverse needs an explicit cast.
        /// </summary>
        public int StockId { get; set; }
        public int UomId { get; set; }

        [DataAnnotationsExtensions.Numeric(ErrorMessage = "* Value must be a number.")]
        public int Quantity { get; set; }
    }
}
