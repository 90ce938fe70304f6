/*
 * Groups the data for a discrepancy screen: a header with item, packaging and quantity fields,
 * plus four lists of discrepancy records, per-line details, per-serial entries and receiving
 * serials. The constructor creates every list empty, so callers can add or enumerate without null
 * checks until a property is reassigned. The detail and serial rows use decimal quantities, while
 * the header counts are ints.
 */
using Cyrivel.Data.Model;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Cyrivel.Data.Models
{
    public class DiscrepancyModel
    {
        public DiscrepancyModel()
        {
            DiscrepancyList = new List<a_discrepancy>();
            Items = new List<DiscrepancyDetails>();
            SerialItems = new List<DiscrepancySerial>();
            this.DiscrepancyReceivingSerialList = new List<DiscrepancyReceivingSerialList>();
        }

        public List<a_discrepancy> DiscrepancyList { get; set; }
        public List<DiscrepancyDetails> Items { get; set; }
        public List<DiscrepancySerial> SerialItems { get; set; }
        public List<DiscrepancyReceivingSerialList> DiscrepancyReceivingSerialList { get; set; }


        public string DiscrepancyRefNo { get; set; }
        public long DiscrepancyID { get; set; }
        public int itemSerialId { get; set; }
        public string RCode { get; set; }
        public string Description { get; set; }
        public string Packaging { get; set; }
        public int QPB { get; set; }
        public int SupplierId { get; set; }
        public int MasterId { get; set; }

        public int StockTakeId { get; set; }


        public string Uom { get; set; }
        public string Unit { get; set; }
        public int TotalQty { get; set; }
        public int CountedQty { get; set; }
        /// <summary>
        /// Variance is stored as given; this class does not compute it from TotalQty and
        /// CountedQty.
        /// </summary>
        public int Variance { get; set; }

        public int SafetyLevel { get; set; }
    }



    /// <summary>
    /// One line of a discrepancy, holding DiscrepancyID beside DeliveryDetailsID, with the
    /// discrepant, received and put-away quantities as decimals.
    /// </summary>
    public class DiscrepancyDetails
    {
        public long DiscrepancyID { get; set; }
        public long DeliveryDetailsID { get; set; }
        public long DiscrepancyDetailsID { get; set; }
        public decimal discrepancyQty { get; set; }
        public decimal receivedQty { get; set; }
        public decimal putawayQty { get; set; }
        public string remark { get; set; }
        public int itemMasterID { get; set; }
        public string itemMasterCode { get; set; }


    }

    public class DiscrepancySerial
    {
        public long DiscrepancySerialID { get; set; }
        public long DeliverySerialID { get; set; }
        public string serial { get; set; }
        public decimal qty { get; set; }
        public int package { get; set; }
        public string received { get; set; }
        public string putaway { get; set; }


    }
    public class DiscrepancyReceivingSerialList
    {
        public long itemSerialId { get; set; }
        public string Serial { get; set; }
        public int? ItemMasterId { get; set; }
        public string SKU { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// N0 shows the quantity with group separators and no decimal places, so 1234.4 displays as
        /// 1,234 in en-US, and edit fields use the same format.
        /// </summary>
        [DisplayFormat(DataFormatString = "{0:N0}", ApplyFormatInEditMode = true)]
        public decimal Qty { get; set; }
    }


}
